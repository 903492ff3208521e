// Stand-in for the shop server's node initializer. Setup runs it with NODE_ACTION=init: it writes node.env
// (NODE_ENV_FILE) with the DATABASE_URL it is given and what the API needs, and a new TLS key and certificate for
// pos.internal (TLS_KEY_FILE, TLS_CERT_FILE), made by openssl. The node service runs it with node.env before it starts
// the API: it applies the migrations of migrations/ that the database has not recorded as applied, and stops as Prisma
// does at a failed one (P3009 for one that failed before, P3018 for one that fails now), naming it.
'use strict';
const fs = require('node:fs');
const path = require('node:path');
const { execFileSync } = require('node:child_process');
const store = require('./store');

const folder = path.join(__dirname, '..', 'migrations');

function init() {
  const { DATABASE_URL, NODE_ENV_FILE, TLS_KEY_FILE, TLS_CERT_FILE } = process.env;
  execFileSync('openssl', ['req', '-x509', '-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:P-256', '-nodes',
    '-subj', '/CN=pos.internal', '-addext', 'subjectAltName=DNS:pos.internal,IP:127.0.0.1', '-days', '3650',
    '-keyout', TLS_KEY_FILE, '-out', TLS_CERT_FILE], { stdio: 'pipe' });
  fs.writeFileSync(NODE_ENV_FILE, [`DATABASE_URL=${DATABASE_URL}`, `TLS_KEY_FILE=${TLS_KEY_FILE}`,
    `TLS_CERT_FILE=${TLS_CERT_FILE}`, 'HOST=0.0.0.0', 'PORT=47800', ''].join('\n'), { mode: 0o600 });
  console.log(`Wrote ${NODE_ENV_FILE} and this node's TLS key.`);
}

function stop(code, ...lines) {
  console.error(`Error: ${code}\n\n${lines.join('\n')}`);
  process.exit(1);
}

const record = (entry) => store.change((data) => {
  data.migrations = [...data.migrations.filter((migration) => migration.name !== entry.name), entry];
});

async function migrate() {
  const recorded = (await store.read()).migrations;
  const failed = recorded.find((entry) => entry.failed && !entry.rolledBack);
  if (failed) {
    stop('P3009', 'migrate found failed migrations in the target database, new migrations will not be applied.',
      `The \`${failed.name}\` migration started at ${failed.startedAt} failed`);
  }
  const pending = fs.readdirSync(folder).sort()
    .filter((name) => !recorded.some((entry) => entry.name === name && entry.appliedAt));
  for (const name of pending) {
    const entry = { name, startedAt: new Date().toISOString(), failed: false };
    try {
      await store.apply(fs.readFileSync(path.join(folder, name, 'migration.sql'), 'utf8'));
    } catch (error) {
      await record({ ...entry, failed: true });
      stop('P3018', 'A migration failed to apply. New migrations cannot be applied before the error is recovered from.',
        '', `Migration name: ${name}`, '', `Database error: ${error.message}`);
    }
    await record({ ...entry, appliedAt: new Date().toISOString() });
    console.log(`Applied migration ${name}`);
  }
  console.log(pending.length === 0 ? 'No pending migrations to apply.' : 'All migrations have been successfully applied.');
}

if (process.env.NODE_ACTION === 'init') init();
else migrate().catch((error) => stop('P1001', `Can't reach the database: ${error.message}`));
