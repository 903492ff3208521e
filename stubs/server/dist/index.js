// Stand-in for the shop server (a Node.js program in the real product). It answers only what BeldeTo's own code
// calls: the app's documents (tiny pages), /health, one export, the printer device API, and a PC's join (join.js,
// which also answers the finder once there is a key). HTTPS with
// TLS_KEY_FILE and TLS_CERT_FILE, else HTTP; on HOST (127.0.0.1) and PORT (NodeNames.ApiPort, 47800). Its data is in
// store.js. Run by the node service, whose pipe is its input, it stops when that input closes.
'use strict';
const http = require('node:http');
const https = require('node:https');
const fs = require('node:fs');
const store = require('./store');
const crypto = require('node:crypto');
const devices = require('./devices');
const join = require('./join');

const pages = {
  '/': ['BeldeTo', 'Welcome to your shop.'],
  '/login': ['Sign in', 'Sign in to your shop with your username and password. <a href="/owner/orders">Orders</a> <a href="/owner/settings">Settings</a>'],
  '/setup': ['Create your business', 'Name your business and choose the owner\'s username and password.'],
  '/owner': ['Owner', 'Your shop today.'],
  '/owner/settings': ['Settings', 'This PC and its updates. <a data-message="join-again">Join a shop again</a> <a data-message="install-update">Install the update</a>'],
  '/owner/orders': ['Orders', 'Every order of the shop. <a href="/api/v1/exports/orders.csv">Export orders (CSV)</a>'],
};

function page(path) {
  const [title, text] = pages[path] ?? [path.slice(1), 'This page of the shop.'];
  return `<!doctype html><html><head><meta charset="utf-8"><title>${title}</title></head>` +
    `<body><h1>${title}</h1><p>${text}</p></body></html>\n`;
}

function send(response, status, body, type = 'application/json', headers = {}) {
  response.writeHead(status, { 'Content-Type': type, 'Cache-Control': 'no-store', ...headers });
  response.end(typeof body === 'string' ? body : JSON.stringify(body));
}

async function readBody(request) {
  let text = '';
  for await (const chunk of request) {
    text += chunk;
    if (text.length > 1024 * 1024) throw new devices.Refusal(413, 'TOO_LARGE');
  }
  try { return text.length === 0 ? {} : JSON.parse(text); } catch { throw new devices.Refusal(400, 'INVALID_JSON'); }
}

async function exportOrders() {
  const rows = (await store.read()).jobs.map((job) => [job.id, job.printerKey, job.payload.kind ?? '', job.status].join(','));
  return ['job,printer,kind,status', ...rows].join('\r\n') + '\r\n';
}

async function route(request, response) {
  const url = new URL(request.url, 'http://localhost');
  const path = url.pathname;
  const body = request.method === 'POST' ? await readBody(request) : {};
  if (path === '/health') return send(response, 200, { status: 'ok' });
  if (path.startsWith('/api/v1/devices/'))
    return send(response, 200, await devices.handle(request.method, path.slice('/api/v1/devices/'.length), request.headers, body));
  const joined = await join.handle(request.method, path, body, request.socket.remoteAddress.replace(/^::ffff:/, ''), keyPin);
  if (joined !== undefined) return send(response, 200, joined);
  if (path === '/dev/jobs' && request.method === 'POST') return send(response, 201, await devices.queue(body));
  if (path === '/dev/jobs') return send(response, 200, (await store.read()).jobs.map(({ id, printerKey, status, attempts }) =>
    ({ id, printerKey, status, outcome: attempts.at(-1)?.outcome ?? null, code: attempts.at(-1)?.code ?? null })));
  if (path === '/api/v1/exports/orders.csv')
    return send(response, 200, await exportOrders(), 'text/csv', { 'Content-Disposition': 'attachment; filename="orders.csv"' });
  if (request.method === 'GET' && (pages[path.replace(/\/$/, '') || '/'] || /^\/(login|account)\/[A-Za-z0-9-]{1,80}$/.test(path)))
    return send(response, 200, page(path.replace(/\/$/, '') || '/'), 'text/html; charset=utf-8');
  throw new devices.Refusal(404, 'NOT_FOUND');
}

function serve(request, response) {
  route(request, response).catch((error) => {
    if (!(error instanceof devices.Refusal)) console.error(error);
    const refusal = error instanceof devices.Refusal ? error : new devices.Refusal(500, 'INTERNAL');
    send(response, refusal.status, { error: { code: refusal.code } });
  });
}

const tls = process.env.TLS_KEY_FILE && process.env.TLS_CERT_FILE
  ? { key: fs.readFileSync(process.env.TLS_KEY_FILE), cert: fs.readFileSync(process.env.TLS_CERT_FILE) } : null;
// The pin of the served key: the base64 SHA-256 of its SubjectPublicKeyInfo, as the PCs pin it.
const keyPin = tls && crypto.createHash('sha256')
  .update(new crypto.X509Certificate(tls.cert).publicKey.export({ type: 'spki', format: 'der' })).digest('base64');
const server = tls ? https.createServer(tls, serve) : http.createServer(serve);
const port = Number(process.env.PORT || 47800);
const host = process.env.HOST || '127.0.0.1';
server.listen(port, host, () => console.log(`Shop server stand-in on ${tls ? 'https' : 'http'}://${host}:${port}/ (store ${store.url ? 'in PostgreSQL' : store.file})`));
if (keyPin) join.answerFinder(Number(process.env.FINDER_PORT || 47802), keyPin);
if (fs.fstatSync(0).isFIFO()) process.stdin.on('end', () => process.exit(0)).resume();
