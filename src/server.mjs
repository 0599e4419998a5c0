// Card-draw server: the launcher starts it beside its exe and waits for /api/health.
import { createServer } from 'node:http';
import { readFileSync, writeFileSync, existsSync } from 'node:fs';

const port = Number(process.env.CARD_DRAW_PORT || 18797);
// A test run (CARD_DRAW_TEST set) keeps its cards in memory only.
const store = process.env.CARD_DRAW_TEST ? null : new URL('cards.json', import.meta.url);
const pages = { '/admin.html': 'public/admin.html', '/broadcast.html': 'public/broadcast.html' };
let cards = store && existsSync(store) ? JSON.parse(readFileSync(store, 'utf8')) : [];
let draw = null;

function check(list) {
  if (!Array.isArray(list) || list.length === 0) return '카드를 한 장 이상 넣어 주세요.';
  for (const card of list) {
    if (typeof card?.name !== 'string' || !card.name.trim()) return '카드 이름을 입력해 주세요.';
    if (!Number.isFinite(card.chance) || card.chance <= 0) return '확률은 0보다 큰 숫자로 입력해 주세요.';
  }
}

// Each card's chance of coming up is its probability over the sum of all of them.
function pick() {
  let roll = Math.random() * cards.reduce((sum, card) => sum + card.chance, 0);
  return cards.find(card => (roll -= card.chance) < 0) ?? cards.at(-1);
}

async function handle(request) {
  const path = new URL(request.url, 'http://localhost').pathname;
  const route = `${request.method} ${path}`;
  if (route === 'GET /api/health') return [200, { app: 'telvitia', version: '1.1.2' }];
  if (route === 'GET /api/cards') return [200, { cards, draw }];
  if (route === 'PUT /api/cards') {
    let text = '', list = null;
    for await (const chunk of request) text += chunk;
    try { list = JSON.parse(text).cards; } catch { }
    const error = check(list);
    if (error) return [400, { error }];
    cards = list.map(card => ({ name: card.name.trim(), chance: card.chance }));
    if (store) writeFileSync(store, JSON.stringify(cards, null, 2));
    return [200, { cards, draw }];
  }
  if (route === 'POST /api/draw') {
    if (!cards.length) return [400, { error: '저장된 카드가 없어요. 먼저 카드를 저장해 주세요.' }];
    draw = { number: (draw?.number ?? 0) + 1, name: pick().name };
    return [200, { cards, draw }];
  }
  if (request.method === 'GET' && pages[path]) return [200, readFileSync(new URL(pages[path], import.meta.url))];
  return [404, { error: '찾을 수 없어요.' }];
}

createServer(async (request, response) => {
  const [status, body] = await handle(request);
  const page = Buffer.isBuffer(body);
  response.writeHead(status, { 'Content-Type': page ? 'text/html; charset=utf-8' : 'application/json; charset=utf-8', 'Cache-Control': 'no-store' });
  response.end(page ? body : JSON.stringify(body));
}).listen(port, '127.0.0.1', () => console.log(`카드뽑기 서버: http://127.0.0.1:${port}/admin.html`));
