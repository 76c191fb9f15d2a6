// Stand-in for a MongoDB server (no MongoDB server can be installed here). It speaks the MongoDB wire
// protocol on loopback, keeps its databases in memory, and hands the query, update and aggregation
// work to the npm package mingo and the BSON format to the npm package bson.
// Usage: node server.js <port> [seed.json]   (seed: Extended JSON, database -> collection -> documents;
// a database's "$textIndexes" maps a collection to its text-indexed fields)
"use strict";
const net = require("net");
const fs = require("fs");
const { BSON, EJSON, Long, ObjectId } = require("bson");
const mingo = require("mingo");

const OP_REPLY = 1, OP_QUERY = 2004, OP_MSG = 2013;
const databases = new Map();

function collection(db, name) {
  if (!databases.has(db)) databases.set(db, new Map());
  const colls = databases.get(db);
  if (!colls.has(name)) colls.set(name, { docs: [], textFields: null });
  return colls.get(name);
}

class CommandError extends Error {
  constructor(message, code, codeName) { super(message); this.code = code; this.codeName = codeName; }
}

// ---- raw BSON: the top-level elements of a document, so that repeated names ("$set" twice) survive
function cstringEnd(buf, at) { const end = buf.indexOf(0, at); if (end < 0) throw new CommandError("bad BSON", 22, "InvalidBSON"); return end; }
function valueSize(buf, type, at) {
  switch (type) {
    case 1: case 9: case 17: case 18: return 8;
    case 2: case 13: case 14: return 4 + buf.readInt32LE(at);
    case 3: case 4: case 15: return buf.readInt32LE(at);
    case 5: return 5 + buf.readInt32LE(at);
    case 6: case 10: case 0x7f: case 0xff: return 0;
    case 7: return 12;
    case 8: return 1;
    case 11: { const e = cstringEnd(buf, at); return cstringEnd(buf, e + 1) + 1 - at; }
    case 12: return 4 + buf.readInt32LE(at) + 12;
    case 16: return 4;
    case 19: return 16;
    default: throw new CommandError("unknown BSON type " + type, 22, "InvalidBSON");
  }
}
function rawElements(buf) {
  const elements = [];
  let at = 4;
  const end = buf.readInt32LE(0) - 1;
  while (at < end) {
    const type = buf[at];
    const nameEnd = cstringEnd(buf, at + 1);
    const name = buf.toString("utf8", at + 1, nameEnd);
    const size = valueSize(buf, type, nameEnd + 1);
    elements.push({ name, type, value: buf.subarray(nameEnd + 1, nameEnd + 1 + size) });
    at = nameEnd + 1 + size;
  }
  return elements;
}
// An update document whose operators may repeat: the fields of every "$set" (etc.) are merged.
function readUpdate(raw) {
  const update = {};
  for (const el of rawElements(raw)) {
    if (el.type !== 3) return BSON.deserialize(raw);
    const value = BSON.deserialize(el.value);
    if (el.name.startsWith("$")) update[el.name] = Object.assign(update[el.name] || {}, value);
    else return BSON.deserialize(raw);
  }
  return update;
}
function rawField(raw, name) { const el = rawElements(raw).find(e => e.name === name); return el && el.value; }

// ---- $text over the collection's text index
function splitText(filter) {
  if (!filter || typeof filter !== "object") return { filter, search: null };
  if (filter.$text) { const { $text, ...rest } = filter; return { filter: rest, search: $text.$search }; }
  if (Array.isArray(filter.$and)) {
    const i = filter.$and.findIndex(f => f && f.$text);
    if (i >= 0) { const and = filter.$and.slice(); const search = and[i].$text.$search; and.splice(i, 1); return { filter: { ...filter, $and: and.length ? and : [{}] }, search }; }
  }
  return { filter, search: null };
}
function textScore(doc, coll, search) {
  const words = String(search).toLowerCase().split(/\s+/).filter(Boolean);
  const fields = coll.textFields.includes("$**") ? Object.keys(doc) : coll.textFields;
  const text = fields.map(f => doc[f]).flat().filter(v => typeof v === "string").join(" ").toLowerCase();
  const tokens = new Set(text.split(/[^\p{L}\p{N}]+/u));
  return words.filter(w => tokens.has(w)).length;
}
// Matching documents; with $text, copies carrying their score in __score.
function match(coll, filter) {
  const split = splitText(filter || {});
  const query = new mingo.Query(split.filter || {});
  const docs = coll.docs.filter(d => query.test(d));
  if (split.search === null) return { docs, scored: false };
  if (!coll.textFields) throw new CommandError("text index required for $text query", 27, "IndexNotFound");
  return { docs: docs.map(d => ({ ...d, __score: textScore(d, coll, split.search) })).filter(d => d.__score > 0), scored: true };
}
function isTextScore(v) { return v && typeof v === "object" && v.$meta === "textScore"; }
function metaFields(spec) { return Object.keys(spec || {}).filter(k => isTextScore(spec[k])); }

function sortStage(sort) {
  const stage = {};
  for (const k of Object.keys(sort)) stage[isTextScore(sort[k]) ? "__score" : k] = isTextScore(sort[k]) ? -1 : sort[k];
  return stage;
}
function project(docs, projection, scored) {
  const scoreFields = metaFields(projection);
  const spec = { ...(projection || {}) };
  scoreFields.forEach(f => delete spec[f]);
  const inclusive = Object.keys(spec).some(k => k !== "_id" && spec[k] && !(typeof spec[k] === "object"));
  if (scored && inclusive) spec.__score = 1;
  let out = Object.keys(spec).length ? mingo.aggregate(docs, [{ $project: spec }]) : docs.map(d => ({ ...d }));
  return out.map(d => { if (scored) { scoreFields.forEach(f => { d[f] = d.__score; }); delete d.__score; } return d; });
}

function cursorReply(ns, batch) { return { cursor: { id: Long.ZERO, ns, firstBatch: batch }, ok: 1 }; }

function runFind(db, cmd) {
  const coll = collection(db, cmd.find);
  const { docs, scored } = match(coll, cmd.filter);
  const stages = [];
  if (cmd.sort && Object.keys(cmd.sort).length) stages.push({ $sort: sortStage(cmd.sort) });
  if (cmd.skip) stages.push({ $skip: Number(cmd.skip) });
  if (cmd.limit) stages.push({ $limit: Math.abs(Number(cmd.limit)) });
  const result = stages.length ? mingo.aggregate(docs, stages) : docs;
  return cursorReply(`${db}.${cmd.find}`, project(result, cmd.projection, scored));
}

function runAggregate(db, cmd) {
  const coll = collection(db, cmd.aggregate);
  let pipeline = cmd.pipeline || [];
  let docs = coll.docs, scored = false;
  if (pipeline.length && pipeline[0].$match) {
    ({ docs, scored } = match(coll, pipeline[0].$match));
    pipeline = pipeline.slice(1);
  }
  pipeline = pipeline.map(stage => stage.$sort ? { $sort: sortStage(stage.$sort) } : stage);
  let result = mingo.aggregate(docs, pipeline);
  if (scored) result = result.map(d => { const { __score, ...rest } = d; return rest; });
  return cursorReply(`${db}.${cmd.aggregate}`, result);
}

function runDistinct(db, cmd) {
  const { docs } = match(collection(db, cmd.distinct), cmd.query);
  const seen = new Map();
  for (const doc of docs) {
    const value = cmd.key.split(".").reduce((v, k) => (v == null ? undefined : v[k]), doc);
    for (const v of Array.isArray(value) ? value : [value]) {
      if (v === undefined) continue;
      const key = EJSON.stringify({ v });
      if (!seen.has(key)) seen.set(key, v);
    }
  }
  return { values: [...seen.values()], ok: 1 };
}

function insertDocs(coll, documents) {
  const writeErrors = [];
  let n = 0;
  documents.forEach((doc, index) => {
    if (doc._id === undefined) doc = { _id: new ObjectId(), ...doc };
    const key = EJSON.stringify({ id: doc._id });
    if (coll.docs.some(d => EJSON.stringify({ id: d._id }) === key)) {
      writeErrors.push({ index, code: 11000, errmsg: `E11000 duplicate key error dup key: { _id: ${key} }` });
    } else { coll.docs.push(doc); n++; }
  });
  return writeErrors.length ? { n, writeErrors, ok: 1 } : { n, ok: 1 };
}

function applyUpdate(doc, update) {
  if (Object.keys(update).some(k => k.startsWith("$"))) {
    if (update.$set && "_id" in update.$set) {
      // Setting _id to the value it has (or, on upsert, gets) changes nothing, as on MongoDB.
      const { _id, ...set } = update.$set;
      if (doc._id === undefined) doc._id = _id;
      update = { ...update, $set: set };
    }
    mingo.update(doc, update);
  } else {
    const id = doc._id;
    Object.keys(doc).forEach(k => delete doc[k]);
    Object.assign(doc, { _id: id }, update, { _id: id });
  }
}

// Equality fields of a query, as the document an upsert starts from.
function upsertSeed(query) {
  const seed = {};
  for (const [k, v] of Object.entries(query || {})) {
    if (k === "$and") v.forEach(q => Object.assign(seed, upsertSeed(q)));
    else if (!k.startsWith("$") && (v === null || typeof v !== "object" || v instanceof Date || v._bsontype) ) seed[k] = v;
    else if (v && typeof v === "object" && "$eq" in v) seed[k] = v.$eq;
  }
  return seed;
}

function runUpdate(db, cmd, statements) {
  const coll = collection(db, cmd.update);
  let n = 0, nModified = 0;
  const upserted = [];
  statements.forEach((st, index) => {
    const { docs } = match(coll, st.q);
    const targets = st.multi ? docs : docs.slice(0, 1);
    if (targets.length === 0 && st.upsert) {
      const doc = upsertSeed(st.q);
      applyUpdate(doc, st.u);
      if (doc._id === undefined) doc._id = new ObjectId();
      coll.docs.push(doc);
      upserted.push({ index, _id: doc._id });
      n++;
      return;
    }
    for (const doc of targets) {
      const before = EJSON.stringify(doc);
      applyUpdate(doc, st.u);
      n++;
      if (EJSON.stringify(doc) !== before) nModified++;
    }
  });
  return upserted.length ? { n, nModified, upserted, ok: 1 } : { n, nModified, ok: 1 };
}

function runDelete(db, cmd, statements) {
  const coll = collection(db, cmd.delete);
  let n = 0;
  for (const st of statements) {
    const { docs } = match(coll, st.q);
    const gone = new Set(st.limit === 1 ? docs.slice(0, 1) : docs);
    coll.docs = coll.docs.filter(d => !gone.has(d));
    n += gone.size;
  }
  return { n, ok: 1 };
}

function runFindAndModify(db, cmd, update) {
  const coll = collection(db, cmd.findAndModify || cmd.findandmodify);
  let { docs } = match(coll, cmd.query);
  if (cmd.sort) docs = mingo.aggregate(docs, [{ $sort: cmd.sort }]);
  let doc = docs[0];
  const copy = d => d && BSON.deserialize(BSON.serialize(d));
  if (cmd.remove) {
    if (doc) coll.docs = coll.docs.filter(d => d !== doc);
    return { lastErrorObject: { n: doc ? 1 : 0 }, value: doc || null, ok: 1 };
  }
  if (!doc && !cmd.upsert) return { lastErrorObject: { n: 0, updatedExisting: false }, value: null, ok: 1 };
  const before = copy(doc);
  if (!doc) { doc = upsertSeed(cmd.query); applyUpdate(doc, update); if (doc._id === undefined) doc._id = new ObjectId(); coll.docs.push(doc); }
  else applyUpdate(doc, update);
  const value = cmd.new ? copy(doc) : before;
  return { lastErrorObject: { n: 1, updatedExisting: !!before }, value: cmd.fields && value ? project([value], cmd.fields, false)[0] : value || null, ok: 1 };
}

// Array elements of a raw document field, or a kind-1 document sequence, as raw buffers.
function statementsOf(body, rawBody, sequences, name) {
  if (sequences[name]) return sequences[name];
  const raw = rawField(rawBody, name);
  return raw ? rawElements(raw).map(e => e.value) : [];
}

function runCommand(body, rawBody, sequences) {
  const db = body.$db || "admin";
  const name = Object.keys(body)[0];
  switch (name.toLowerCase()) {
    case "hello": case "ismaster":
      return { helloOk: true, ismaster: true, isWritablePrimary: true, maxBsonObjectSize: 16777216, maxMessageSizeBytes: 48000000,
        maxWriteBatchSize: 100000, localTime: new Date(), minWireVersion: 0, maxWireVersion: 21, readOnly: false, ok: 1 };
    case "buildinfo": return { version: "7.0.0", versionArray: [7, 0, 0, 0], ok: 1 };
    case "ping": case "endsessions": return { ok: 1 };
    case "find": return runFind(db, body);
    case "aggregate": return runAggregate(db, body);
    case "distinct": return runDistinct(db, body);
    case "getmore": return { cursor: { id: Long.ZERO, ns: `${db}.${body.collection}`, nextBatch: [] }, ok: 1 };
    case "killcursors": return { cursorsKilled: [], cursorsNotFound: [], cursorsAlive: [], cursorsUnknown: [], ok: 1 };
    case "insert": return insertDocs(collection(db, body.insert), statementsOf(body, rawBody, sequences, "documents").map(b => BSON.deserialize(b)));
    case "update": return runUpdate(db, body, statementsOf(body, rawBody, sequences, "updates").map(b => ({ ...BSON.deserialize(b), u: readUpdate(rawField(b, "u")) })));
    case "delete": return runDelete(db, body, statementsOf(body, rawBody, sequences, "deletes").map(b => BSON.deserialize(b)));
    case "findandmodify": { const raw = rawField(rawBody, "update"); return runFindAndModify(db, body, raw ? readUpdate(raw) : {}); }
    case "createindexes": {
      const coll = collection(db, body.createIndexes);
      for (const index of body.indexes || []) {
        const fields = Object.keys(index.key).filter(k => index.key[k] === "text");
        if (fields.length) coll.textFields = fields;
      }
      return { numIndexesBefore: 1, numIndexesAfter: 1 + (body.indexes || []).length, ok: 1 };
    }
    case "drop": { const colls = databases.get(db); if (colls) colls.delete(body.drop); return { ok: 1 }; }
    case "dropdatabase": databases.delete(db); return { ok: 1 };
    default: throw new CommandError(`no such command: '${name}'`, 59, "CommandNotFound");
  }
}

function safeRun(body, rawBody, sequences) {
  try {
    return runCommand(body, rawBody, sequences);
  } catch (e) {
    return { ok: 0, errmsg: e.message, code: e.code || 2, codeName: e.codeName || "BadValue" };
  }
}

function message(requestId, responseTo, opCode, payload) {
  const header = Buffer.alloc(16);
  header.writeInt32LE(16 + payload.length, 0);
  header.writeInt32LE(requestId, 4);
  header.writeInt32LE(responseTo, 8);
  header.writeInt32LE(opCode, 12);
  return Buffer.concat([header, payload]);
}

let nextRequestId = 1;
function handle(buf, socket) {
  const requestId = buf.readInt32LE(4), opCode = buf.readInt32LE(12);
  if (opCode === OP_QUERY) {
    let at = 20;
    at = cstringEnd(buf, at) + 1 + 8;
    const raw = buf.subarray(at, at + buf.readInt32LE(at));
    const reply = safeRun(BSON.deserialize(raw), raw, {});
    const head = Buffer.alloc(20);
    head.writeInt32LE(0, 0); head.writeBigInt64LE(0n, 4); head.writeInt32LE(0, 12); head.writeInt32LE(1, 16);
    socket.write(message(nextRequestId++, requestId, OP_REPLY, Buffer.concat([head, BSON.serialize(reply)])));
    return;
  }
  if (opCode !== OP_MSG) return;
  const flags = buf.readUInt32LE(16);
  const end = buf.length - (flags & 1 ? 4 : 0);
  let at = 20, rawBody = null;
  const sequences = {};
  while (at < end) {
    const kind = buf[at++];
    if (kind === 0) {
      rawBody = buf.subarray(at, at + buf.readInt32LE(at));
      at += rawBody.length;
    } else {
      const size = buf.readInt32LE(at);
      const idEnd = cstringEnd(buf, at + 4);
      const id = buf.toString("utf8", at + 4, idEnd);
      const docs = [];
      for (let p = idEnd + 1; p < at + size; p += buf.readInt32LE(p)) docs.push(buf.subarray(p, p + buf.readInt32LE(p)));
      sequences[id] = docs;
      at += size;
    }
  }
  let reply;
  try {
    reply = safeRun(BSON.deserialize(rawBody), rawBody, sequences);
  } catch (e) {
    reply = { ok: 0, errmsg: e.message, code: 22, codeName: "InvalidBSON" };
  }
  if (flags & 2) return;
  socket.write(message(nextRequestId++, requestId, OP_MSG, Buffer.concat([Buffer.alloc(5), BSON.serialize(reply)])));
}

function seed(file) {
  const data = EJSON.parse(fs.readFileSync(file, "utf8"));
  for (const [db, colls] of Object.entries(data)) {
    for (const [name, value] of Object.entries(colls)) {
      if (name === "$textIndexes") Object.entries(value).forEach(([c, fields]) => { collection(db, c).textFields = fields; });
      else collection(db, name).docs.push(...value);
    }
  }
}

const port = Number(process.argv[2] || 27017);
if (process.argv[3]) seed(process.argv[3]);
net.createServer(socket => {
  let pending = Buffer.alloc(0);
  socket.on("data", chunk => {
    pending = Buffer.concat([pending, chunk]);
    while (pending.length >= 4 && pending.length >= pending.readInt32LE(0)) {
      const size = pending.readInt32LE(0);
      const msg = pending.subarray(0, size);
      pending = pending.subarray(size);
      try { handle(msg, socket); } catch (e) { console.error("stub-mongod:", e.message); }
    }
  });
  socket.on("error", () => {});
}).listen(port, "127.0.0.1", () => console.log(`stub-mongod listening on 127.0.0.1:${port}`));
