import { test } from 'node:test';
import assert from 'node:assert/strict';
import { spawn, execFileSync } from 'node:child_process';
import { cpSync, existsSync, mkdtempSync } from 'node:fs';
import { tmpdir } from 'node:os';
import { join } from 'node:path';

const source = new URL('../src/', import.meta.url).pathname;
let nextPort = 18801;

// Starts the real server.mjs from folder and resolves once it listens.
function start(folder = source, env = { CARD_DRAW_TEST: 'node-tests' }, port = nextPort++) {
  const child = spawn('node', ['server.mjs'], { cwd: folder, env: { ...process.env, ...env, CARD_DRAW_PORT: String(port) } });
  const url = `http://127.0.0.1:${port}`;
  return new Promise((resolve, reject) => {
    child.stdout.once('data', () => resolve({ url, stop: () => new Promise(done => { child.once('exit', done); child.kill(); }) }));
    child.once('exit', code => reject(new Error(`server exited with ${code}`)));
  });
}

async function call(url, method, body) {
  const response = await fetch(url, { method, body: body && JSON.stringify(body) });
  return { status: response.status, ...await response.json() };
}

const twoCards = { cards: [{ name: '하트', chance: 99 }, { name: '별', chance: 1 }] };

function chromium(url) {
  return execFileSync('chromium', ['--headless', '--no-sandbox', '--disable-gpu', '--no-first-run', '--disable-background-networking',
    '--disable-component-update', '--disable-sync', `--user-data-dir=${mkdtempSync(join(tmpdir(), 'chromium-'))}`,
    '--virtual-time-budget=5000', '--dump-dom', url], { encoding: 'utf8', stdio: ['ignore', 'pipe', 'ignore'] });
}

test('health answers the marker and version, and a taken port stops a second server', async () => {
  const server = await start();
  const text = await (await fetch(`${server.url}/api/health`)).text();
  assert.match(text, /telvitia/);
  assert.match(text, /"version":"1.1.2"/);
  await assert.rejects(start(source, undefined, Number(server.url.split(':')[2])), /exited with 1/);
  assert.equal((await fetch(`${server.url}/server.mjs`)).status, 404);
  await server.stop();
});

test('saving refuses an empty name or a probability that is not positive and keeps the old cards', async () => {
  const server = await start();
  await call(`${server.url}/api/cards`, 'PUT', twoCards);
  const refused = await call(`${server.url}/api/cards`, 'PUT', { cards: [{ name: ' ', chance: 50 }] });
  assert.equal(refused.status, 400);
  assert.equal(refused.error, '카드 이름을 입력해 주세요.');
  assert.equal((await call(`${server.url}/api/cards`, 'PUT', { cards: [{ name: '달', chance: 0 }] })).status, 400);
  assert.equal((await call(`${server.url}/api/cards`, 'PUT', { cards: [] })).status, 400);
  assert.deepEqual((await call(`${server.url}/api/cards`, 'GET')).cards, twoCards.cards);
  await server.stop();
});

test('draws follow the probabilities with rising numbers, and no cards means no draw', async () => {
  const server = await start();
  assert.equal((await call(`${server.url}/api/draw`, 'POST')).status, 400);
  await call(`${server.url}/api/cards`, 'PUT', twoCards);
  let hearts = 0;
  for (let i = 1; i <= 300; i++) {
    const { draw } = await call(`${server.url}/api/draw`, 'POST');
    assert.equal(draw.number, i);
    if (draw.name === '하트') hearts++;
  }
  assert.ok(hearts >= 285 && hearts < 300, `하트 ${hearts} of 300`);
  await server.stop();
});

test('saved cards survive a restart, and a test run writes nothing', async () => {
  const folder = mkdtempSync(join(tmpdir(), 'card-draw-'));
  cpSync(join(source, 'server.mjs'), join(folder, 'server.mjs'));
  let server = await start(folder);
  await call(`${server.url}/api/cards`, 'PUT', twoCards);
  await server.stop();
  assert.equal(existsSync(join(folder, 'cards.json')), false);
  server = await start(folder, { CARD_DRAW_TEST: '' });
  await call(`${server.url}/api/cards`, 'PUT', twoCards);
  await server.stop();
  server = await start(folder, { CARD_DRAW_TEST: '' });
  assert.deepEqual((await call(`${server.url}/api/cards`, 'GET')).cards, twoCards.cards);
  await server.stop();
});

test('the admin page lists the saved cards with their probabilities', async () => {
  const server = await start();
  await call(`${server.url}/api/cards`, 'PUT', twoCards);
  const page = chromium(`${server.url}/admin.html`);
  assert.match(page, /value="하트".*value="99".*value="별".*value="1"/s);
  await server.stop();
});

test('the broadcast page shows the drawn card', async () => {
  const server = await start();
  await call(`${server.url}/api/cards`, 'PUT', { cards: [{ name: '행운의 별', chance: 5 }] });
  await call(`${server.url}/api/draw`, 'POST');
  assert.match(chromium(`${server.url}/broadcast.html?v=1.1.2`), /id="name">행운의 별</);
  await server.stop();
});
