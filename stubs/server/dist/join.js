// Stand-in for the shop server's side of a cashier PC joining the shop: the finder's answer on the network
// (FINDER_PORT, 47802), the join asks a PC makes (POST /api/v1/pcs/join), the owner's decision on a waiting PC
// (GET /dev/pcs, POST /dev/pcs/{id}/allow or /refuse), and the shop's creation and sign-in, which check the
// owners' passwords (POST /api/v1/setup, POST /api/v1/auth/login).
'use strict';
const dgram = require('node:dgram');
const crypto = require('node:crypto');
const store = require('./store');
const { Refusal } = require('./devices');

const origin = 'https://pos.internal:47800';
const maxWaiting = 5;

// Answers every finder question with the shop's name and the pin of the key the API serves.
function answerFinder(port, keyPin) {
  const socket = dgram.createSocket({ type: 'udp4', reuseAddr: true });
  socket.on('message', async (message, from) => {
    let asked;
    try { asked = JSON.parse(message.toString('utf8')); } catch { return; }
    if (asked?.find !== 'BeldeTo') return;
    const name = (await store.read()).shop?.name ?? 'BeldeTo';
    socket.send(JSON.stringify({ name, pin: keyPin }), from.port, from.address);
  });
  socket.bind(port, '0.0.0.0');
  return socket;
}

function allowed(data, request, keyPin) {
  const pc = data.pcs.find((entry) => entry.id === request.pcId);
  return { status: 'ALLOWED', pcId: pc.id, origin, keyPin, agentSecret: pc.agentSecret };
}

// One ask of a PC: the same PC is known by its credential's hash, a new nonce is a new ask.
function ask(body, address, keyPin) {
  return store.change((data) => {
    if (body.protocol !== 1) throw new Refusal(426, 'DEVICE_PROTOCOL_UNSUPPORTED');
    const { name, nonce, credentialHash, previousHash } = body;
    if (typeof name !== 'string' || typeof nonce !== 'string' || typeof credentialHash !== 'string')
      throw new Refusal(400, 'INVALID_REQUEST');
    if (data.owners.length === 0) throw new Refusal(409, 'SHOP_NOT_SET_UP');
    let request = data.joins.find((entry) => entry.credentialHash === credentialHash);
    if (request?.state === 'ALLOWED') return allowed(data, request, keyPin);
    if (request?.state === 'REFUSED' && request.nonce === nonce) return { status: 'REFUSED' };
    if (!request) {
      if (data.joins.filter((entry) => entry.state === 'WAITING').length >= maxWaiting) throw new Refusal(429, 'JOIN_BUSY');
      request = { id: 'join-' + crypto.randomUUID().slice(0, 8), credentialHash, previousHash: previousHash ?? null };
      data.joins.push(request);
    }
    Object.assign(request, { name: name.slice(0, 120), nonce, address, state: 'WAITING', askedAt: new Date().toISOString() });
    return { status: 'WAITING', address };
  });
}

// The owner's answer to a waiting PC. An allowed PC that joined before with the credential it offers keeps its ID.
function decide(id, allow) {
  return store.change((data) => {
    const request = data.joins.find((entry) => entry.id === id && entry.state === 'WAITING');
    if (!request) throw new Refusal(404, 'JOIN_NOT_FOUND');
    request.state = allow ? 'ALLOWED' : 'REFUSED';
    if (!allow) return request;
    let pc = request.previousHash && data.pcs.find((entry) => entry.credentialHash === request.previousHash && !entry.removed);
    if (!pc) {
      pc = { id: 'pc-' + crypto.randomUUID().slice(0, 8) };
      data.pcs.push(pc);
    }
    Object.assign(pc, { name: request.name, credentialHash: request.credentialHash, agentSecret: store.secret(), lastSeenAt: new Date().toISOString() });
    request.pcId = pc.id;
    return request;
  });
}

function setup(body) {
  return store.change((data) => {
    const { businessName, username, name, password } = body;
    if (data.owners.length > 0) throw new Refusal(409, 'ALREADY_SET_UP');
    if (typeof businessName !== 'string' || typeof username !== 'string' || !username || !store.passwordAllowed(password))
      throw new Refusal(400, 'INVALID_REQUEST');
    data.shop = { name: businessName };
    data.owners.push({ username, name: typeof name === 'string' ? name : username, password: store.passwordHash(password) });
    return { shop: data.shop.name, owner: username };
  });
}

async function login(body) {
  const owner = (await store.read()).owners.find((entry) => entry.username === body.username);
  if (!owner || typeof body.password !== 'string' || !store.passwordMatches(body.password, owner.password))
    throw new Refusal(401, 'INVALID_CREDENTIALS');
  return { username: owner.username, name: owner.name };
}

// Answers one call of this part, or returns undefined for a path it does not serve.
function handle(method, path, body, address, keyPin) {
  let match;
  if (method === 'POST' && path === '/api/v1/pcs/join') {
    if (!keyPin) throw new Refusal(503, 'NO_KEY');
    return ask(body, address, keyPin);
  }
  if (method === 'POST' && path === '/api/v1/setup') return setup(body);
  if (method === 'POST' && path === '/api/v1/auth/login') return login(body);
  if (method === 'GET' && path === '/dev/pcs') return store.read().then((data) => data.joins);
  if (method === 'POST' && (match = /^\/dev\/pcs\/([^/]+)\/(allow|refuse)$/.exec(path))) return decide(match[1], match[2] === 'allow');
  return undefined;
}

module.exports = { answerFinder, handle };
