/*
 * Launches a local web service run by a bundled node.exe behind a small fixed-size window, and
 * stops that service when the window closes. Main uses a named mutex so only one window runs per
 * mode, then shows CardWindow. Once the window is shown, it probes the service's health endpoint
 * and reuses an instance that is already running. Otherwise it gets a hash-verified node.exe
 * through PrepareRuntime and starts server.mjs, passing the port in an environment variable. The
 * two buttons stay disabled until a health probe succeeds, and a --test argument switches to a
 * separate mutex name and port.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // A "--test" anywhere among the arguments selects test mode, which changes the mutex name,
        // the port and the child's environment, so a test run can coexist with a normal one.
        var test = Array.IndexOf(args, "--test") >= 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool first;
        // The mutex is requested as owned; first comes back false when another process already
        // holds the same name, so a second launch in the same mode shows a notice and exits. The
        // Local\ prefix scopes the name to the current session.
        using (var once = new Mutex(true, test ? "Local\\JALLALOR.CardDraw.Test" : "Local\\JALLALOR.CardDraw", out first))
        {
            if (!first)
            {
                MessageBox.Show("기존 카드뽑기 실행창을 먼저 닫고 새 프로그램을 실행해 주세요.", "소이픽 카드뽑기", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Running the message loop inside the using keeps the mutex held until the window
            // closes.
            Application.Run(new CardWindow(test));
        }
    }
}

sealed class CardWindow : Form
{
    /// <summary>
    /// Folder of the executable; server.mjs must sit here, and it also becomes the child's working
    /// directory.
    /// </summary>
    readonly string root;
    readonly int port;
    readonly bool test;
    /// <summary>
    /// Set only when this window starts the server itself; it stays null when an already running
    /// instance is reused.
    /// </summary>
    Process service;
    bool started;
    Label status;
    ProgressBar progress;
    Button admin, copy;
    /// <summary>
    /// Expected SHA-256 of the extracted node.exe, written as lowercase hex to match what Hash
    /// returns.
    /// </summary>
    const string RuntimeHash = "3602f2bb1a10f2cbab4c36886218a33c1ab3db87290e73b033c46c77147d0237";
    const string RuntimeVersion = "24.19.0";
    /// <summary>
    /// The parts are downloaded in this order and concatenated into one gzip stream, so their order
    /// matters.
    /// </summary>
    static readonly string[] RuntimeParts = { "https://jallalor.example/downloads/jallalor-card-runtime-v24-19/runtime-1.bin",
        "https://jallalor.example/downloads/jallalor-card-runtime-v24-19/runtime-2.bin" };
    string Origin { get { return "http://127.0.0.1:" + port; } }

    public CardWindow(bool isTest)
    {
        root = AppDomain.CurrentDomain.BaseDirectory;
        test = isTest;
        port = test ? 18795 : 18797;
        Text = "소이픽 · 카드뽑기 1.1.2";
        ClientSize = new Size(520, 300);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(29, 23, 34);
        ForeColor = Color.FromArgb(255, 232, 246);
        Font = new Font("맑은 고딕", 10);

        var eyebrow = new Label { Text = "JALLALOR  ♡  LUCKY CARD", Left = 30, Top = 24, Width = 460, Height = 25,
            ForeColor = Color.FromArgb(244, 171, 211), Font = new Font("맑은 고딕", 12, FontStyle.Bold) };
        var title = new Label { Text = "두근두근 카드뽑기", Left = 28, Top = 60, Width = 470, Height = 40,
            Font = new Font("맑은 고딕", 21, FontStyle.Bold) };
        status = new Label { Text = "카드뽑기를 준비하고 있어요…", Left = 30, Top = 116, Width = 460, Height = 45 };
        progress = new ProgressBar { Left = 30, Top = 164, Width = 460, Height = 5, Style = ProgressBarStyle.Marquee };
        admin = Button("관리자 열기", 30, 190, 220);
        admin.Click += (s, e) => OpenAdmin();
        copy = Button("송출 주소 복사", 270, 190, 220);
        copy.Click += (s, e) => { Clipboard.SetText(Origin + "/broadcast.html?v=1.1.2"); status.Text = "송출 주소를 복사했어요. 프리즘 브라우저 소스에 붙여넣어 주세요."; };
        var warn = new Label { Text = "프리즘 브라우저 소스 · 1080 × 1280\n이 창을 닫으면 카드뽑기가 종료돼요.", Left = 30, Top = 243,
            Width = 460, Height = 47, ForeColor = Color.FromArgb(181, 160, 183), Font = new Font("맑은 고딕", 9) };
        Controls.AddRange(new Control[] { eyebrow, title, status, progress, admin, copy, warn });
        // Start runs only after the window is first displayed, so the status label and marquee are
        // visible during any download.
        Shown += async (s, e) => await Start();
        // Only a process this window started is killed, so a reused instance keeps running.
        // Exceptions from Kill, such as the process exiting in the meantime, are ignored.
        FormClosed += (s, e) => { if (service != null) { try { if (!service.HasExited) service.Kill(); } catch { } service.Dispose(); } };
    }

    Button Button(string text, int x, int y, int width)
    {
        // Buttons are created disabled; Start enables them only after a successful health probe.
        return new Button { Text = text, Left = x, Top = y, Width = width, Height = 43, Enabled = false,
            FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(75, 44, 70), ForeColor = Color.FromArgb(255, 225, 242) };
    }
    void Status(string text)
    {
        // PrepareRuntime calls this from a pool thread, so BeginInvoke posts the label update to
        // the UI thread without blocking the download.
        if (IsDisposed) return;
        if (InvokeRequired) BeginInvoke((Action)(() => { status.Text = text; }));
        else status.Text = text;
    }

    static string Hash(string file)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    bool Healthy()
    {
        try
        {
            var request = WebRequest.Create(Origin + "/api/health");
            // The short timeout keeps each probe under about 0.7 s, and a null proxy keeps
            // loopback requests away from any system proxy.
            request.Timeout = 700; request.Proxy = null;
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                var value = reader.ReadToEnd();
                // A response that carries the marker but a different version means another release
                // already serves this port. That is raised as InvalidOperationException and
                // rethrown below, so Start shows the message instead of treating the port as free.
                if (value.Contains("telvitia") && !value.Contains("\"version\":\"1.1.2\""))
                    throw new InvalidOperationException("기존 카드뽑기 실행창을 먼저 닫고 새 프로그램을 실행해 주세요.");
                return value.Contains("telvitia");
            }
        }
        catch (WebException) { return false; }
        catch (InvalidOperationException) { throw; }
        catch { return false; }
    }

    void OpenAdmin() { try { Process.Start(Origin + "/admin.html"); } catch { status.Text = "브라우저에서 " + Origin + "/admin.html 을 열어주세요."; } }

    async Task Start()
    {
        try
        {
            if (!File.Exists(Path.Combine(root, "server.mjs"))) throw new Exception("압축을 모두 풀고 폴더 안의 실행 파일을 켜주세요.");
            // A healthy service that is already running is reused without starting a process, and
            // the admin page is opened directly.
            if (await Task.Run(() => Healthy()))
            {
                started = true; status.Text = "카드뽑기가 이미 실행 중이에요."; admin.Enabled = copy.Enabled = true; progress.Visible = false; OpenAdmin(); return;
            }
            var node = await Task.Run(() => PrepareRuntime());
            var info = new ProcessStartInfo(node, "\"" + Path.Combine(root, "server.mjs") + "\"")
            { WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true };
            info.EnvironmentVariables["CARD_DRAW_PORT"] = port.ToString();
            // These inherited variables are removed so the child never sees values from the
            // launcher's own environment; test mode then sets a fresh unique value.
            info.EnvironmentVariables.Remove("CARD_DRAW_RESTORE");
            info.EnvironmentVariables.Remove("CARD_DRAW_TEST");
            if (test) info.EnvironmentVariables["CARD_DRAW_TEST"] = "launcher-" + Guid.NewGuid().ToString("N");
            service = Process.Start(info);
            // Up to 40 probes, each followed by a 200 ms wait, give the server at least about 8 s
            // to come up, and longer when probes time out. A child that has already exited ends
            // the wait early.
            for (var i = 0; i < 40; i++)
            {
                if (await Task.Run(() => Healthy())) { started = true; break; }
                if (service.HasExited) throw new Exception("카드뽑기를 실행하지 못했어요. 이미 열려 있는 카드뽑기 프로그램을 확인해 주세요.");
                await Task.Delay(200);
            }
            if (!started) throw new Exception("카드뽑기 연결을 확인하지 못했어요. 잠시 후 다시 실행해 주세요.");
            status.Text = "준비됐어요! 관리자에서 카드와 확률을 설정해 주세요.";
            admin.Enabled = copy.Enabled = true; progress.Visible = false;
            if (!test) OpenAdmin(); else Text += " · 실행 검증";
        }
        catch (Exception x) { progress.Visible = false; status.Text = x.Message; }
    }

    string PrepareRuntime()
    {
        // Forces TLS 1.2 for the downloads; this setting applies to the whole process.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        // The cache folder is keyed by RuntimeVersion, so a different runtime lands in its own
        // folder.
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLALOR", "CardDraw", "runtime", RuntimeVersion);
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, "node.exe");
        // A cached file is reused only when its hash matches, so a corrupt or partial file falls
        // through to a fresh download.
        if (File.Exists(target) && Hash(target) == RuntimeHash) return target;
        Status("처음 실행에 필요한 파일을 준비하고 있어요. 잠시만 기다려 주세요…");
        // Random temporary names keep the leftovers of an interrupted earlier run from colliding
        // with this one.
        var name = Guid.NewGuid().ToString("N");
        var part = Path.Combine(directory, name + ".gz");
        var extracted = Path.Combine(directory, name + ".exe");
        try
        {
            using (var output = File.Create(part))
            {
                for (var i = 0; i < RuntimeParts.Length; i++)
                {
                    Status("처음 실행 준비 중 · " + (i + 1) + " / " + RuntimeParts.Length);
                    byte[] bytes = null;
                    // Each part gets three tries with a 1 s pause between them, and only a
                    // WebException triggers a retry. After the third failure the method aborts
                    // with a message for the user. A whole part is buffered in memory before it is
                    // written.
                    for (var attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            var request = (HttpWebRequest)WebRequest.Create(RuntimeParts[i]);
                            request.Timeout = 300000; request.ReadWriteTimeout = 300000; request.Proxy = null;
                            request.UserAgent = "Mozilla/5.0 TelviTia/1.1.2";
                            using (var response = request.GetResponse())
                            using (var stream = response.GetResponseStream())
                            using (var memory = new MemoryStream())
                            {
                                stream.CopyTo(memory);
                                bytes = memory.ToArray();
                            }
                            break;
                        }
                        catch (WebException)
                        {
                            if (attempt == 2) throw new Exception("준비 파일을 받지 못했어요. 인터넷 연결을 확인한 뒤 다시 실행해 주세요.");
                            Status("준비 파일 연결을 다시 시도하고 있어요…"); Thread.Sleep(1000);
                        }
                    }
                    output.Write(bytes, 0, bytes.Length);
                }
            }
            using (var source = File.OpenRead(part))
            using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            using (var destination = File.Create(extracted))
                gzip.CopyTo(destination);
            // The hash is checked before the extracted file replaces target, so a bad download
            // never overwrites the cached path.
            if (Hash(extracted) != RuntimeHash) throw new Exception("실행 파일 확인에 실패했어요. 다시 실행해 주세요.");
            if (File.Exists(target)) File.Delete(target);
            File.Move(extracted, target);
            return target;
        }
        finally
        {
            // This cleanup runs on both success and failure; after the move, extracted no longer
            // exists, and File.Delete on a missing file does nothing.
            try { File.Delete(part); } catch { }
            try { File.Delete(extracted); } catch { }
        }
    }
}
