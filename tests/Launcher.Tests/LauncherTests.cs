/*
 * Drives the real CardWindow through three start-up outcomes: reusing a server that answers on
 * port 18795, refusing when another program holds that port, and failing a first-run download.
 * Every window is built on one shared UI thread. Reads and clicks are marshalled to that thread
 * with Invoke, and private controls are reached by reflection. Each test polls the status label
 * until it reaches an expected prefix. The tests share the port, the current directory and the
 * environment variables.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Each test runs the real CardWindow in --test mode (port 18795) under Xvfb.
public class LauncherTests
{
    /// <summary>
    /// The node server is started with this folder as its working folder, so server.mjs must sit
    /// beside the test assembly.
    /// </summary>
    static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

    // Mono's WinForms serves one UI thread well, so every window of the run is shown on this one.
    static readonly Control Ui = StartUi();

    static Control StartUi()
    {
        Control ui = null;
        var ready = new ManualResetEventSlim();
        // The control's handle is created before ready is set, because Invoke needs a handle.
        // IsBackground keeps the message loop from holding the test process open.
        var thread = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Blocks until ui is assigned, so callers never see null.
        ready.Wait();
        return ui;
    }

    static CardWindow Show()
    {
        var shown = new ManualResetEventSlim();
        // The window is built on the UI thread, so the window and its controls belong to that
        // thread.
        var window = (CardWindow)Ui.Invoke((Func<CardWindow>)(() =>
        {
            var created = new CardWindow(true);
            // Subscribing before Show keeps the Shown event from being missed.
            created.Shown += (s, e) => shown.Set();
            created.Show();
            return created;
        }));
        Assert.True(shown.Wait(20000));
        return window;
    }

    /// <summary>
    /// Labels, buttons and the clipboard must be touched on their owning thread, so every read goes
    /// through this method.
    /// </summary>
    static T On<T>(CardWindow window, Func<T> read) { return (T)window.Invoke(read); }

    static T Field<T>(CardWindow window, string name)
    {
        // A misspelled name makes GetField return null, and GetValue then throws.
        return (T)typeof(CardWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    // Waits up to 30 s for the status to start with the text.
    static void Until(CardWindow window, string status)
    {
        // Polls 300 times at 100 ms intervals. The assertion after the loop reports the last text
        // seen.
        for (var i = 0; i < 300 && !On(window, () => Field<Label>(window, "status").Text).StartsWith(status); i++) Thread.Sleep(100);
        Assert.StartsWith(status, On(window, () => Field<Label>(window, "status").Text));
    }

    static bool Enabled(CardWindow window, string button) { return On(window, () => Field<Button>(window, button).Enabled); }

    static string Temporary()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets a fresh, unique
        // folder.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    static bool Answers()
    {
        // Only a WebException counts as not yet answering. Any other exception escapes.
        try { using (new WebClient().OpenRead("http://127.0.0.1:18795/api/health")) return true; }
        catch (WebException) { return false; }
    }

    [Fact]
    public void ReusesRunningServerAndCopiesBroadcastAddress()
    {
        var info = new ProcessStartInfo("node", "server.mjs") { WorkingDirectory = Folder, UseShellExecute = false };
        info.EnvironmentVariables["CARD_DRAW_PORT"] = "18795";
        info.EnvironmentVariables["CARD_DRAW_TEST"] = "launcher-tests";
        // Mono opens a URL as a path below the working folder: this script stands in for the browser.
        Environment.CurrentDirectory = Temporary();
        // The script is written at the path Mono resolves the admin URL to. Its .opened marker
        // proves the window tried to open that page.
        var browser = Path.GetFullPath("http://127.0.0.1:18795/admin.html");
        Directory.CreateDirectory(Path.GetDirectoryName(browser));
        File.WriteAllText(browser, "#!/bin/sh\ntouch \"$0.opened\"\n");
        Process.Start("chmod", "+x \"" + browser + "\"").WaitForExit();
        using (var server = Process.Start(info))
        {
            try
            {
                // Waits up to 10 s with no assertion, so a server that never starts shows up later
                // as a status mismatch.
                for (var i = 0; i < 100 && !Answers(); i++) Thread.Sleep(100);
                var window = Show();
                Until(window, "카드뽑기가 이미 실행 중이에요.");
                Assert.True(Enabled(window, "admin") && Enabled(window, "copy"));
                Assert.True(File.Exists(browser + ".opened"));
                // The 0 only gives On a result type.
                On(window, () => { Field<Button>(window, "copy").PerformClick(); return 0; });
                Assert.Equal("http://127.0.0.1:18795/broadcast.html?v=1.1.2", On(window, () => Clipboard.GetText()));
                Until(window, "송출 주소를 복사했어요.");
                window.Invoke((Action)window.Close);
            }
            finally { server.Kill(); server.WaitForExit(); }
        }
    }

    [Fact]
    public void StopsWhenAnotherVersionHoldsThePort()
    {
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add("http://127.0.0.1:18795/");
            listener.Start();
            // Only the first request gets an answer, and the reply names another app and version.
            listener.GetContextAsync().ContinueWith(context =>
            {
                var body = Encoding.UTF8.GetBytes("{\"app\":\"telvitia\",\"version\":\"1.0.0\"}");
                context.Result.Response.OutputStream.Write(body, 0, body.Length);
                context.Result.Response.Close();
            });
            var window = Show();
            Until(window, "기존 카드뽑기 실행창을 먼저 닫고 새 프로그램을 실행해 주세요.");
            Assert.False(Enabled(window, "admin") || Enabled(window, "copy"));
            window.Invoke((Action)window.Close);
        }
    }

    [Fact]
    public void FailedFirstRunDownloadLeavesNoPartialFile()
    {
        var data = Temporary();
        // Process-wide, so it also affects any test that runs afterwards. The empty folder forces
        // a first-run download.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        var window = Show();
        Until(window, "준비 파일을 받지 못했어요.");
        Assert.False(Enabled(window, "admin") || Enabled(window, "copy"));
        // GetFiles throws if the version folder does not exist, so the folder must be present and
        // empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(data, "JALLALOR", "CardDraw", "runtime", "24.19.0")));
        window.Invoke((Action)window.Close);
    }
}
