// Stand-in for the shop server's printer device API under /api/v1/devices/ (pairing, job leases, results,
// printer reports), and the plainest way to queue a print job: POST /dev/jobs {"printerKey", "payload"}.
'use strict';
const fs = require('node:fs');
const crypto = require('node:crypto');
const store = require('./store');

const isSecret = (value) => typeof value === 'string' && /^[A-Za-z0-9_-]{43}$/.test(value);
const outcomes = { SPOOLED: 'SPOOLED', NOT_PRINTED: 'FAILED', UNCERTAIN: 'UNCERTAIN' };
const codes = ['OK', 'PRINTER_OFFLINE', 'PAPER_OUT', 'SPOOLER_UNAVAILABLE', 'RENDER_FAILED', 'AGENT_CRASH', 'UNKNOWN'];

class Refusal extends Error {
  constructor(status, code) { super(code); this.status = status; this.code = code; }
}

// The pairing secret a proof is checked with: the server PC's own pairing file, or a joined PC's agent secret.
function pairingSecret(data, pcId) {
  if (pcId === undefined) {
    const file = process.env.PRINTER_PAIRING_FILE;
    if (!file || !fs.existsSync(file)) throw new Refusal(503, 'PAIRING_UNAVAILABLE');
    return JSON.parse(fs.readFileSync(file, 'utf8')).secret;
  }
  const pc = data.pcs.find((entry) => entry.id === pcId && !entry.removed);
  if (!pc || !pc.agentSecret) throw new Refusal(403, 'PC_NOT_JOINED');
  return pc.agentSecret;
}

function pair(body) {
  return store.change((data) => {
    const { protocolVersion, credential, name, issuedAt, proof, pcId } = body;
    if (protocolVersion !== 1) throw new Refusal(426, 'PROTOCOL_UNSUPPORTED');
    if (!isSecret(credential) || typeof name !== 'string' || name.length < 1 || name.length > 120
      || !Number.isSafeInteger(issuedAt) || typeof proof !== 'string') throw new Refusal(400, 'INVALID_REQUEST');
    if (Math.abs(Date.now() - issuedAt) > 5 * 60_000) throw new Refusal(403, 'PAIRING_EXPIRED');
    const secret = pairingSecret(data, pcId);
    if (!store.same(proof, store.hmac(secret, `velranor-local-pair-v1\n${credential}\n${issuedAt}\n${name}`)))
      throw new Refusal(403, 'PAIRING_REFUSED');
    let device = data.devices.find((entry) => entry.secretHash === store.hash(credential));
    const replayed = device !== undefined;
    if (!device) {
      device = { id: 'dev-' + crypto.randomUUID(), secretHash: store.hash(credential), name, pcId: pcId ?? null, printers: [], sequence: 0 };
      data.devices.push(device);
    }
    return {
      deviceId: device.id, restaurantId: 'shop', locationId: 'main', protocolVersion: 1, replayed,
      nodeProof: store.hmac(secret, `velranor-local-pair-node-v1\n${device.id}\n${credential}`),
    };
  });
}

function device(data, headers) {
  const match = /^Bearer ([A-Za-z0-9_-]{1,100})\.([A-Za-z0-9_-]{43})$/.exec(headers.authorization ?? '');
  const found = match && data.devices.find((entry) => entry.id === match[1]);
  if (!found || !store.same(found.secretHash, store.hash(match[2]))) throw new Refusal(401, 'UNAUTHENTICATED');
  if (headers['x-velranor-protocol'] !== '1') throw new Refusal(426, 'PROTOCOL_UNSUPPORTED');
  return found;
}

// Ends leases whose time ran out: unreceived ones go back to the queue, received ones are uncertain.
function expire(data, now) {
  for (const job of data.jobs) {
    const attempt = job.attempts.at(-1);
    if (job.status === 'QUEUED' && Date.parse(job.expiresAt) <= now) job.status = 'EXPIRED';
    if (!attempt || attempt.finishedAt || Date.parse(attempt.leaseUntil) > now) continue;
    attempt.finishedAt = new Date(now).toISOString();
    if (attempt.receivedAt) {
      Object.assign(attempt, { outcome: 'UNCERTAIN', code: 'UNKNOWN' });
      job.status = 'UNCERTAIN';
    } else {
      attempt.outcome = 'LEASE_EXPIRED';
      job.status = Date.parse(job.expiresAt) > now ? 'QUEUED' : 'EXPIRED';
    }
  }
}

function lease(job, attempt) {
  return {
    protocolVersion: 1, jobId: job.id, leaseToken: attempt.token, leaseUntil: attempt.leaseUntil,
    printerKey: job.printerKey, payload: job.payload, expiresAt: job.expiresAt, leaseMs: attempt.leaseMs,
  };
}

function observation(job, attempt) {
  return {
    jobId: job.id, status: job.status, leaseToken: attempt.token, leaseUntil: attempt.leaseUntil,
    receivedAt: attempt.receivedAt ?? null, finishedAt: attempt.finishedAt ?? null,
    outcome: attempt.outcome ?? null, code: attempt.code ?? null,
    leaseMs: Math.max(0, Date.parse(attempt.leaseUntil) - Date.now()),
  };
}

function attemptOf(data, dev, jobId, token) {
  const job = data.jobs.find((entry) => entry.id === jobId && entry.deviceId === dev.id);
  const attempt = job?.attempts.find((entry) => entry.token === token);
  if (!attempt) throw new Refusal(404, 'ATTEMPT_NOT_FOUND');
  return { job, attempt };
}

async function queue(body) {
  const { printerKey, payload } = body;
  if (typeof printerKey !== 'string' || printerKey.length === 0 || payload === null || typeof payload !== 'object')
    throw new Refusal(400, 'INVALID_REQUEST');
  const now = Date.now();
  const drawer = payload.kind === 'DRAWER';
  const expiresAt = new Date(now + (drawer ? 30_000 : 3_600_000)).toISOString();
  if (drawer) Object.assign(payload, { requestedAt: new Date(now).toISOString(), expiresAt });
  const job = { id: 'job-' + crypto.randomUUID(), printerKey, payload, expiresAt, status: 'QUEUED', deviceId: null, attempts: [] };
  await store.change((data) => data.jobs.push(job));
  return job;
}

// Answers one device API call; path is what follows /api/v1/devices/.
function handle(method, path, headers, body) {
  if (method === 'POST' && (path === 'local-pair' || path === 'pc-pair')) {
    if ((path === 'pc-pair') !== (typeof body.pcId === 'string')) throw new Refusal(400, 'INVALID_REQUEST');
    return pair(body);
  }
  if (method === 'GET' && path === 'pc-pair/time') return { issuedAt: Date.now() };
  return store.change((data) => {
    const dev = device(data, headers);
    const now = Date.now();
    expire(data, now);
    let match;
    if (method === 'POST' && path === 'printers') {
      const { sequence, complete, printers } = body;
      if (!Number.isSafeInteger(sequence) || typeof complete !== 'boolean' || !Array.isArray(printers))
        throw new Refusal(400, 'INVALID_REQUEST');
      const accepted = sequence > dev.sequence;
      if (accepted) Object.assign(dev, { sequence, printers: printers.map((entry) => ({ name: entry.name, state: entry.state })) });
      return { accepted, sequence: dev.sequence };
    }
    if (method === 'POST' && path === 'jobs/claim') {
      const job = data.jobs.find((entry) => entry.status === 'QUEUED' && dev.printers.some((printer) => printer.name === entry.printerKey));
      if (!job) return { job: null, pollAfterMs: 5_000 };
      const leaseMs = Math.min(job.payload.kind === 'DRAWER' ? 30_000 : 60_000, Date.parse(job.expiresAt) - now);
      const attempt = { token: 'lease-' + crypto.randomUUID(), leaseMs, leaseUntil: new Date(now + leaseMs).toISOString() };
      Object.assign(job, { status: 'LEASED', deviceId: dev.id });
      job.attempts.push(attempt);
      return { job: lease(job, attempt), pollAfterMs: 2_000 };
    }
    if ((match = /^jobs\/([^/]+)\/receive$/.exec(path)) && method === 'POST') {
      const { job, attempt } = attemptOf(data, dev, decodeURIComponent(match[1]), body.leaseToken);
      if (attempt.finishedAt || attempt.receivedAt) return { status: job.status, maySpool: false };
      attempt.receivedAt = new Date(now).toISOString();
      job.status = 'RECEIVED';
      return { status: 'RECEIVED', maySpool: true };
    }
    if ((match = /^jobs\/([^/]+)\/result$/.exec(path)) && method === 'POST') {
      const { job, attempt } = attemptOf(data, dev, decodeURIComponent(match[1]), body.leaseToken);
      const { outcome, code } = body;
      if (!(outcome in outcomes) || !codes.includes(code) || (outcome === 'SPOOLED') !== (code === 'OK'))
        throw new Refusal(400, 'INVALID_RESULT');
      if (attempt.finishedAt) {
        if (attempt.outcome === outcome && attempt.code === code) return { status: job.status, replayed: true };
        throw new Refusal(409, 'ATTEMPT_FINISHED');
      }
      if (!attempt.receivedAt) throw new Refusal(409, 'NOT_RECEIVED');
      Object.assign(attempt, { finishedAt: new Date(now).toISOString(), outcome, code });
      job.status = outcomes[outcome];
      return { status: job.status, replayed: false };
    }
    if ((match = /^jobs\/([^/]+)\/attempts\/([^/]+)$/.exec(path)) && method === 'GET') {
      const { job, attempt } = attemptOf(data, dev, decodeURIComponent(match[1]), decodeURIComponent(match[2]));
      return observation(job, attempt);
    }
    throw new Refusal(404, 'NOT_FOUND');
  });
}

module.exports = { Refusal, handle, queue };
