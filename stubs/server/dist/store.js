// Stand-in for the shop server's data store, shared by the API (index.js), the admin entry (nodeAdmin.js) and the
// node initializer (nodeInit.js). With DATABASE_URL, as the node service runs them, the shop is one JSON document in
// the shop_store table of that PostgreSQL database (made by the first migration) and each migration's record is a row
// of _migrations. Without it, everything is one JSON file (SHOP_STORE, by default stubs/server/shop.json). Each call
// reads the store whole, and a change writes it whole.
'use strict';
const fs = require('node:fs');
const path = require('node:path');
const crypto = require('node:crypto');

const url = process.env.DATABASE_URL;
const file = process.env.SHOP_STORE || path.join(__dirname, '..', 'shop.json');

const shaped = (data) => ({ shop: null, owners: [], pcs: [], joins: [], devices: [], jobs: [], migrations: [], ...data });

// One connection for one piece of work, in one transaction.
async function database(work) {
  const { Client } = require('pg');
  const client = new Client({ connectionString: url });
  await client.connect();
  try {
    await client.query('BEGIN');
    const result = await work(client);
    await client.query('COMMIT');
    return result;
  } catch (error) {
    await client.query('ROLLBACK').catch(() => {});
    throw error;
  } finally {
    await client.end();
  }
}

// The store as one transaction sees it, with what saving it needs: whether the shop's table is made yet, and the
// migration records as they were read, so that only a change to them writes them.
async function load(client, lock) {
  await client.query('CREATE TABLE IF NOT EXISTS _migrations (name text PRIMARY KEY, entry jsonb NOT NULL)');
  const migrations = (await client.query('SELECT entry FROM _migrations ORDER BY name')).rows.map((row) => row.entry);
  const made = (await client.query("SELECT to_regclass('shop_store') AS made")).rows[0].made !== null;
  const shop = made && (await client.query(`SELECT data FROM shop_store WHERE id = 1${lock ? ' FOR UPDATE' : ''}`)).rows[0];
  return { data: shaped({ ...shop?.data, migrations }), made, recorded: JSON.stringify(migrations) };
}

async function save(client, { data: { migrations, ...data }, made, recorded }) {
  if (JSON.stringify(migrations) !== recorded) {
    for (const entry of migrations)
      await client.query('INSERT INTO _migrations VALUES ($1, $2) ON CONFLICT (name) DO UPDATE SET entry = $2', [entry.name, entry]);
  }
  if (made) await client.query('INSERT INTO shop_store VALUES (1, $1) ON CONFLICT (id) DO UPDATE SET data = $1', [data]);
}

async function read() {
  if (url) return database(async (client) => (await load(client, false)).data);
  return shaped(fs.existsSync(file) ? JSON.parse(fs.readFileSync(file, 'utf8')) : {});
}

function write(data) {
  const temporary = file + '.' + process.pid + '.tmp';
  fs.writeFileSync(temporary, JSON.stringify(data, null, 2));
  fs.renameSync(temporary, file);
}

// Runs one change against the store and saves it; a change that throws saves nothing.
async function change(action) {
  if (url) {
    return database(async (client) => {
      const loaded = await load(client, true);
      const result = action(loaded.data);
      await save(client, loaded);
      return result;
    });
  }
  const data = await read();
  const result = action(data);
  write(data);
  return result;
}

// Runs a migration's SQL against the database.
const apply = (sql) => database((client) => client.query(sql));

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

module.exports = { url, file, read, change, apply, secret, hash, hmac, same, passwordHash, passwordMatches, passwordAllowed };
