// A stand-in for a MongoDB server, for the tests and the example: not MongoDB. It listens on
// 127.0.0.1 only, at the port given as its first argument (0 takes a free one), and prints
// "listening on PORT" once ready. It speaks the wire protocol the .NET driver uses (the legacy
// OP_QUERY handshake, then OP_MSG) and knows only the commands this project sends. Documents are
// kept in memory per database and collection; bson reads and writes them, and mingo does the
// filtering, sorting, projection and update operators.
"use strict";
const net = require("net");
const { BSON, Long, ObjectId } = require("bson");
const mingo = require("mingo");

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const databases = new Map();
let nextRequestId = 1, connectionCount = 0;

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name)) colls.set(name, []);
  return colls.get(name);
}

// True when the object has operator keys, such as an update's $set or a filter's $gt.
function hasOperators(obj) {
  return Object.keys(obj).some((k) => k.startsWith("$"));
}

// The fields a filter fixes by equality, which an upsert copies into the new document.
function equalities(filter) {
  const doc = {};
  for (const [key, value] of Object.entries(filter || {})) {
    const plain = value === null || typeof value !== "object" || value instanceof Date || value instanceof ObjectId
      || !hasOperators(value);
    if (!key.startsWith("$") && plain) doc[key] = value;
    else if (key === "$and") value.forEach((f) => Object.assign(doc, equalities(f)));
  }
  return doc;
}

function applyUpdate(doc, u) {
  if (hasOperators(u)) {
    mingo.update(doc, u);
    return doc;
  }
  const { _id, ...fields } = u;
  return doc._id === undefined ? { ...u } : { _id: doc._id, ...fields };
}

const commands = {
  hello: (cmd, state) => ({
    helloOk: true, isWritablePrimary: true, ismaster: true, maxBsonObjectSize: 16777216,
    maxMessageSizeBytes: 48000000, maxWriteBatchSize: 100000, localTime: new Date(),
    logicalSessionTimeoutMinutes: 30, connectionId: state.id, minWireVersion: 0, maxWireVersion: 21, ok: 1,
  }),
  ping: () => ({ ok: 1 }),
  endSessions: () => ({ ok: 1 }),
  killCursors: (cmd) => ({ cursorsKilled: [], cursorsNotFound: cmd.cursors || [], cursorsAlive: [], cursorsUnknown: [], ok: 1 }),
  getMore: (cmd, state, db) => ({ cursor: { nextBatch: [], id: Long.ZERO, ns: `${db}.${cmd.collection}` }, ok: 1 }),
  dropDatabase: (cmd, state, db) => {
    databases.delete(db);
    return { dropped: db, ok: 1 };
  },
  count: (cmd, state, db) => ({ n: mingo.find(collection(db, cmd.count), cmd.query || {}).all().length, ok: 1 }),
  find: (cmd, state, db) => {
    let cursor = mingo.find(collection(db, cmd.find), cmd.filter || {}, cmd.projection);
    if (cmd.sort) cursor = cursor.sort(cmd.sort);
    if (cmd.skip) cursor = cursor.skip(cmd.skip);
    if (cmd.limit) cursor = cursor.limit(Math.abs(cmd.limit));
    return { cursor: { firstBatch: cursor.all(), id: Long.ZERO, ns: `${db}.${cmd.find}` }, ok: 1 };
  },
  insert: (cmd, state, db) => {
    const docs = collection(db, cmd.insert);
    const writeErrors = [];
    let n = 0;
    (cmd.documents || []).forEach((doc, index) => {
      if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
      if (mingo.find(docs, { _id: doc._id }).all().length > 0) {
        writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error collection: ${db}.${cmd.insert} index: _id_` });
      } else {
        docs.push(doc);
        n++;
      }
    });
    return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
  },
  update: (cmd, state, db) => {
    const docs = collection(db, cmd.update);
    const upserted = [];
    let n = 0, nModified = 0;
    (cmd.updates || []).forEach((op, index) => {
      const query = new mingo.Query(op.q || {});
      const matches = docs.map((d, i) => i).filter((i) => query.test(docs[i]));
      for (const i of op.multi ? matches : matches.slice(0, 1)) {
        docs[i] = applyUpdate(docs[i], op.u);
        n++;
        nModified++;
      }
      if (matches.length === 0 && op.upsert) {
        let doc = applyUpdate(equalities(op.q), op.u);
        if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
        docs.push(doc);
        upserted.push({ index, _id: doc._id });
        n++;
      }
    });
    return upserted.length ? { n, nModified, upserted, ok: 1 } : { n, nModified, ok: 1 };
  },
  delete: (cmd, state, db) => {
    const docs = collection(db, cmd.delete);
    let n = 0;
    for (const op of cmd.deletes || []) {
      const query = new mingo.Query(op.q || {});
      for (let i = 0; i < docs.length; i++) {
        if (query.test(docs[i])) {
          docs.splice(i--, 1);
          n++;
          if (op.limit === 1) break;
        }
      }
    }
    return { n, ok: 1 };
  },
};
commands.isMaster = commands.ismaster = commands.hello;

function run(cmd, db, state) {
  const name = Object.keys(cmd)[0];
  const handler = commands[name];
  if (!handler) return { ok: 0, errmsg: `no such command: '${name}'`, code: 59, codeName: "CommandNotFound" };
  try {
    return handler(cmd, state, db);
  } catch (e) {
    return { ok: 0, errmsg: String(e && e.message), code: 2, codeName: "BadValue" };
  }
}

function header(length, responseTo, opCode) {
  const h = Buffer.alloc(16);
  h.writeInt32LE(length, 0);
  h.writeInt32LE(nextRequestId++, 4);
  h.writeInt32LE(responseTo, 8);
  h.writeInt32LE(opCode, 12);
  return h;
}

function reply(requestId, opCode, doc) {
  const body = Buffer.from(BSON.serialize(doc));
  if (opCode === OP_QUERY) {
    const fields = Buffer.alloc(20);
    fields.writeInt32LE(0, 0); // response flags
    fields.writeBigInt64LE(0n, 4); // cursor id
    fields.writeInt32LE(0, 12); // starting from
    fields.writeInt32LE(1, 16); // number returned
    return Buffer.concat([header(36 + body.length, requestId, OP_REPLY), fields, body]);
  }
  const flags = Buffer.alloc(5); // flag bits, then section kind 0
  return Buffer.concat([header(21 + body.length, requestId, OP_MSG), flags, body]);
}

// Reads one request: the command document and its database, or null for an unknown op code.
function parse(msg, opCode) {
  if (opCode === OP_QUERY) {
    const nameEnd = msg.indexOf(0, 20);
    const fullName = msg.toString("utf8", 20, nameEnd);
    const start = nameEnd + 9;
    const cmd = BSON.deserialize(msg.subarray(start, start + msg.readInt32LE(start)));
    return { cmd, db: fullName.split(".")[0], moreToCome: false };
  }
  if (opCode !== OP_MSG) return null;
  const flags = msg.readUInt32LE(16);
  const end = msg.length - (flags & 1 ? 4 : 0);
  let cmd = null;
  const sequences = {};
  for (let pos = 20; pos < end;) {
    const kind = msg[pos++];
    const size = msg.readInt32LE(pos);
    if (kind === 0) {
      cmd = BSON.deserialize(msg.subarray(pos, pos + size));
    } else {
      const idEnd = msg.indexOf(0, pos + 4);
      const docs = [];
      for (let d = idEnd + 1; d < pos + size; d += msg.readInt32LE(d)) {
        docs.push(BSON.deserialize(msg.subarray(d, d + msg.readInt32LE(d))));
      }
      sequences[msg.toString("utf8", pos + 4, idEnd)] = docs;
    }
    pos += size;
  }
  Object.assign(cmd, sequences);
  return { cmd, db: cmd.$db, moreToCome: (flags & 2) !== 0 };
}

const server = net.createServer((socket) => {
  const state = { id: ++connectionCount };
  let pending = Buffer.alloc(0);
  socket.on("data", (chunk) => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const msg = pending.subarray(0, pending.readInt32LE(0));
      pending = pending.subarray(msg.length);
      const requestId = msg.readInt32LE(4), opCode = msg.readInt32LE(12);
      const request = parse(msg, opCode);
      if (!request) {
        socket.destroy();
        return;
      }
      const result = run(request.cmd, request.db, state);
      if (!request.moreToCome) socket.write(reply(requestId, opCode, result));
    }
  });
  socket.on("error", () => {});
});

server.listen(Number(process.argv[2] || 27017), "127.0.0.1", () => {
  console.log(`listening on ${server.address().port}`);
});
