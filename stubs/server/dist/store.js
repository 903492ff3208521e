// Stand-in for the shop server's data store (the real server keeps it in PostgreSQL): one JSON file, read
// whole and written whole by each call, shared by the API (index.js) and the admin entry (nodeAdmin.js).
'use strict';
const fs = require('node:fs');
const path = require('node:path');
const crypto = require('node:crypto');

const file = process.env.SHOP_STORE || path.join(__dirname, '..', 'shop.json');

function read() {
  const data = fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : {};
  return { shop: null, owners: [], pcs: [], joins: [], devices: [], jobs: [], migrations: [], ...data };
}

function write(data) {
  const temporary = file + '.' + process.pid + '.tmp';
  fs.writeFileSync(temporary, JSON.stringify(data, null, 2));
  fs.renameSync(temporary, file);
}

// Runs one change against the store and saves it.
function change(action) {
  const data = read();
  const result = action(data);
  write(data);
  return result;
}

const secret = () => crypto.randomBytes(32).toString('base64url');
const hash = (value) => crypto.createHash('sha256').update(value).digest('base64url');
const hmac = (key, message) => crypto.createHmac('sha256', key).update(message).digest('base64url');
// Two texts compared in constant time.
const same = (a, b) => a.length === b.length && crypto.timingSafeEqual(Buffer.from(a), Buffer.from(b));

// An owner's password as the server checks it: scrypt with a salt of its own.
function passwordHash(password, salt = crypto.randomBytes(16).toString('base64url')) {
  return salt + '$' + crypto.scryptSync(password, salt, 32).toString('base64url');
}

function passwordMatches(password, stored) {
  return same(passwordHash(password, stored.split('$')[0]), stored);
}

// What the owner may choose: at least four characters and at most 72 UTF-8 bytes, on one line.
const passwordAllowed = (password) => typeof password === 'string' && [...password].length >= 4
  && Buffer.byteLength(password) <= 72 && !/[\r\n]/.test(password);

module.exports = { file, read, write, change, secret, hash, hmac, same, passwordHash, passwordMatches, passwordAllowed };
