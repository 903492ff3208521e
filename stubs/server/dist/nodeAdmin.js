// Stand-in for the shop server's protected admin entry, run by the node service with the server's environment:
// NODE_ACTION pcs, remove-pc (PC_ID), owners, owner-password (stdin: a username line, then a password line) on the
// shop's store; or, as arguments, `migrate status` and `migrate resolve --applied|--rolled-back NAME`.
// Exit codes: 0 done, 3 the shop is not set up, 4 no such PC or owner, 5 a password the server does not accept,
// 1 anything else.
'use strict';
const fs = require('node:fs');
const path = require('node:path');
const store = require('./store');

const migrations = fs.readdirSync(path.join(__dirname, '..', 'migrations')).sort();

function fail(code, message) {
  if (message) console.error(message);
  process.exit(code);
}

async function migrate([command, mode, name]) {
  const data = await store.read();
  const recorded = (entry) => data.migrations.find((migration) => migration.name === entry);
  if (command === 'status') {
    console.log(`${migrations.length} migration${migrations.length === 1 ? '' : 's'} found in migrations`);
    const failed = data.migrations.filter((entry) => entry.failed && !entry.rolledBack);
    for (const entry of failed) console.log(`The \`${entry.name}\` migration started at ${entry.startedAt} failed`);
    const pending = migrations.filter((entry) => !recorded(entry)?.appliedAt);
    if (failed.length === 0 && pending.length === 0) return console.log('Database schema is up to date!');
    if (pending.length > 0) console.log(`Following migration${pending.length === 1 ? '' : 's'} have not yet been applied:\n${pending.join('\n')}`);
    return fail(1);
  }
  if (!migrations.includes(name)) fail(1, `Error: P3017 The migration ${name} could not be found.`);
  await store.change((current) => {
    let entry = current.migrations.find((migration) => migration.name === name);
    if (mode === '--applied') {
      if (entry?.appliedAt) fail(1, `Error: P3008 The migration \`${name}\` is already recorded as applied in the database.`);
      if (!entry) current.migrations.push(entry = { name });
      Object.assign(entry, { appliedAt: new Date().toISOString(), failed: false });
    } else {
      if (!entry?.failed || entry.rolledBack) fail(1, `Error: P3012 Migration \`${name}\` cannot be rolled back because it is not in a failed state.`);
      entry.rolledBack = true;
    }
  });
  console.log(`Migration ${name} marked as ${mode === '--applied' ? 'applied' : 'rolled back'}.`);
}

async function admin(action) {
  const data = await store.read();
  if (data.owners.length === 0) fail(3, 'The shop is not set up.');
  if (action === 'pcs') {
    return console.log(JSON.stringify({ pcs: data.pcs.filter((pc) => !pc.removed).map(({ id, name, lastSeenAt }) => ({ id, name, lastSeenAt })) }));
  }
  if (action === 'remove-pc') {
    return store.change((current) => {
      const pc = current.pcs.find((entry) => entry.id === process.env.PC_ID && !entry.removed);
      if (!pc) fail(4, 'No such PC.');
      Object.assign(pc, { removed: true, agentSecret: null });
      current.devices = current.devices.filter((device) => device.pcId !== pc.id);
    });
  }
  if (action === 'owners') {
    return console.log(JSON.stringify({ owners: data.owners.map(({ username, name }) => ({ username, name })) }));
  }
  if (action === 'owner-password') {
    const [username, password] = fs.readFileSync(0, 'utf8').split('\n');
    return store.change((current) => {
      const owner = current.owners.find((entry) => entry.username === username);
      if (!owner) fail(4, 'No such owner.');
      if (!store.passwordAllowed(password)) fail(5, 'The password is not allowed.');
      owner.password = store.passwordHash(password);
    });
  }
  fail(1, `Unknown action ${action}.`);
}

const args = process.argv.slice(2);
(args[0] === 'migrate' ? migrate(args.slice(1)) : admin(process.env.NODE_ACTION)).catch((error) => fail(1, error.message));
