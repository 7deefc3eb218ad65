// Stand-in for WhatsApp Web and the phones behind it (WhatsApp itself can't be had here).
// One node server, no npm packages. It serves the page WaEngine opens: window.Debug.VERSION and
// window.require(name) for the modules the bridge (src/Engine/talroria-bridge.js) lists, with the
// members the bridge calls. It keeps each phone account's chats, contacts, groups, messages (with
// acks and media) and which browser profiles are linked to it, and a control API under /control
// for a person or a test acting as the phone and the people who write to it.
// Usage: node server.js [port]   (PORT env also works; WA_QR_MS sets the QR rotation, default 20000)
'use strict';
const http = require('http');
const crypto = require('crypto');
const fs = require('fs');
const path = require('path');

const PORT = Number(process.argv[2] || process.env.PORT || 7300);
const QR_MS = Number(process.env.WA_QR_MS || 20000);
const VERSION = '2.3000.0-standin';

const accounts = new Map(); // phone -> { phone, pushname, platform, chats: Map, saved: Map, msgs: [] }
const people = new Map();   // number -> { pushname, business, verifiedName }: who is on WhatsApp
const devices = new Map();  // device id -> { id, phone, qr, pair, streams: Set }

const now = () => Math.floor(Date.now() / 1000);
const hex = n => crypto.randomBytes(n).toString('hex').toUpperCase();
const digits = s => String(s || '').replace(/\D/g, '');
const cus = n => digits(n) + '@c.us';
const wid = id => ({ _serialized: id, user: id.split('@')[0], server: id.split('@')[1] });
// Someone on WhatsApp; fields left out keep what is known.
const person = (n, fields) => people.set(digits(n), { ...(people.get(digits(n)) || {}), ...Object.fromEntries(Object.entries(fields).filter(([, v]) => v != null)) });

function account(phone, pushname) {
  phone = digits(phone);
  if (!phone) throw new Error('phone is required');
  let a = accounts.get(phone);
  if (!a) accounts.set(phone, a = { phone, pushname: pushname || null, platform: 'android', chats: new Map(), saved: new Map(), msgs: [] });
  if (pushname) a.pushname = pushname;
  return a;
}

function chatOf(a, id) {
  let c = a.chats.get(id);
  if (!c) {
    c = { id, name: null, isGroup: id.endsWith('@g.us'), unread: 0, archived: false, t: 0, typing: false, group: null };
    a.chats.set(id, c);
  }
  return c;
}

// A person's contact card as this account sees it.
function card(a, id) {
  const n = id.endsWith('@c.us') ? id.split('@')[0] : null;
  const p = (n && people.get(n)) || {};
  const saved = n ? a.saved.get(n) : null;
  return {
    id: wid(id), phoneNumber: n ? wid(id) : null, name: saved ? saved.name : null, pushname: p.pushname || null,
    verifiedName: p.verifiedName || null, isMyContact: !!saved, isBusiness: !!p.business,
  };
}

function chatJson(a, c) {
  const saved = c.id.endsWith('@c.us') ? a.saved.get(c.id.split('@')[0]) : null;
  return {
    id: wid(c.id), name: c.name || (saved && saved.name) || null, unreadCount: c.unread, archive: c.archived, t: c.t,
    group: c.group && { desc: c.group.desc, announce: c.group.announce, creation: c.group.creation, participants: c.group.participants.map(p => ({ id: wid(p.id), isAdmin: p.isAdmin, isSuperAdmin: p.isSuperAdmin })) },
  };
}

const msgJson = m => {
  const { media, ...rest } = m;
  return { ...rest, id: { ...m.id } };
};

function state(d) {
  if (!d.phone) return { linked: false, qr: d.qr };
  const a = accounts.get(d.phone);
  const ids = new Set();
  for (const n of a.saved.keys()) ids.add(n + '@c.us');
  for (const c of a.chats.values()) {
    if (!c.isGroup) ids.add(c.id);
    else for (const p of c.group.participants) if (p.id !== cus(a.phone)) ids.add(p.id);
  }
  return {
    linked: true,
    me: { wid: wid(cus(a.phone)), pushname: a.pushname, platform: a.platform },
    chats: [...a.chats.values()].map(c => ({ ...chatJson(a, c), msgs: a.msgs.filter(m => m.id.remote === c.id).slice(-20).map(msgJson) })),
    contacts: [...ids].map(id => card(a, id)),
  };
}

// ---- live events to the pages (server-sent events) ------------------------------------------
function send(d, type, data) {
  for (const res of d.streams) res.write(`event: ${type}\ndata: ${JSON.stringify(data || {})}\n\n`);
}
const devicesOf = phone => [...devices.values()].filter(d => d.phone === phone);
const toAccount = (a, type, data) => devicesOf(a.phone).forEach(d => send(d, type, data));

function device(id) {
  if (!id) throw new Error('device is required');
  let d = devices.get(id);
  if (!d) devices.set(id, d = { id, phone: null, qr: null, pair: null, streams: new Set() });
  if (!d.phone && !d.qr) rotateQr(d);
  return d;
}

function rotateQr(d) {
  d.qr = '2@' + crypto.randomBytes(24).toString('base64') + ',' + crypto.randomBytes(8).toString('base64');
  send(d, 'qr', { qr: d.qr });
}
setInterval(() => { for (const d of devices.values()) if (!d.phone && d.streams.size) rotateQr(d); }, QR_MS).unref();

function link(d, phone, pushname) {
  const a = account(phone, pushname);
  d.phone = a.phone; d.qr = null; d.pair = null;
  person(a.phone, { pushname: a.pushname });
  send(d, 'linked', {});
}

function unlink(d) {
  d.phone = null; d.pair = null;
  send(d, 'unlink', {});
  rotateQr(d);
}

// ---- messages ------------------------------------------------------------------------------
function store(a, { chatId, fromMe, body, type, author, notifyName, media, quotedMsgId, lat, lng, t }) {
  const c = chatOf(a, chatId);
  const m = {
    id: { _serialized: `${!!fromMe}_${chatId}_${hex(10)}`, fromMe: !!fromMe, remote: chatId },
    body: body || '', type: type || (media ? kind(media.mimetype) : lat != null ? 'location' : 'chat'),
    t: t || now(), ack: fromMe ? 1 : 0, author: author || null, notifyName: notifyName || null,
    mimetype: media ? media.mimetype || 'application/octet-stream' : null, filename: media ? media.filename || null : null,
    quotedMsgId: quotedMsgId || null, lat: lat ?? null, lng: lng ?? null, media: media ? media.data || '' : null,
  };
  a.msgs.push(m);
  a.msgs.sort((x, y) => x.t - y.t);
  c.t = Math.max(c.t, m.t);
  if (!fromMe) c.unread++;
  toAccount(a, 'message', { msg: msgJson(m), chat: chatJson(a, c) });
  return m;
}

const kind = mime => /^image\//.test(mime) ? 'image' : /^video\//.test(mime) ? 'video' : /^audio\//.test(mime) ? 'audio' : 'document';

// Receipts from the network only go up; the control API may send any one (out of order too).
function setAck(a, m, ack, any) {
  if (any ? ack === m.ack : ack <= m.ack) return;
  m.ack = ack;
  toAccount(a, 'ack', { id: m.id._serialized, ack });
}

function findMsg(a, id) {
  const m = a.msgs.find(x => x.id._serialized === id);
  if (!m) throw Object.assign(new Error('no such message'), { status: 404 });
  return m;
}

// ---- HTTP ----------------------------------------------------------------------------------
const routes = {
  'GET /': (q, b, res) => page(res, 'text/html', '<!doctype html><html><head><meta charset="utf-8"><title>WhatsApp</title></head><body><div id="app">Loading…</div><script src="/app.js"></script></body></html>'),
  'GET /app.js': (q, b, res) => page(res, 'application/javascript', fs.readFileSync(path.join(__dirname, 'page.js'), 'utf8').replace('__VERSION__', VERSION)),

  // The page (a linked device or one waiting to be linked).
  'GET /device/state': q => state(device(q.device)),
  'GET /device/events': (q, b, res) => {
    const d = device(q.device);
    res.writeHead(200, { 'Content-Type': 'text/event-stream', 'Cache-Control': 'no-cache', Connection: 'keep-alive' });
    res.write(': hello\n\n');
    d.streams.add(res);
    res.on('close', () => d.streams.delete(res));
  },
  'POST /device/paircode': (q, b) => {
    const d = device(b.device);
    const code = [...crypto.randomBytes(8)].map(x => 'ABCDEFGHJKLMNPQRSTVWXYZ123456789'[x % 32]).join('');
    d.pair = { phone: digits(b.phone), code };
    return { code };
  },
  'POST /device/exists': (q, b) => {
    const n = digits(String(b.id).split('@')[0]);
    return people.has(n) || accounts.has(n) ? { wid: wid(n + '@c.us') } : null;
  },
  'POST /device/send': (q, b) => {
    const a = linked(b.device);
    const media = b.media && { data: b.media.data, mimetype: b.media.mimetype, filename: b.media.filename };
    const m = store(a, { chatId: b.chatId, fromMe: true, body: b.body, quotedMsgId: b.quotedMsgId, media,
      type: media && b.asDocument ? 'document' : undefined });
    // The phone reports the message delivered a moment later.
    setTimeout(() => setAck(a, m, 2), 1000).unref();
    return msgJson(m);
  },
  'POST /device/seen': (q, b) => { chatOf(linked(b.device), b.chatId).unread = 0; return {}; },
  'POST /device/typing': (q, b) => { chatOf(linked(b.device), b.chatId).typing = !!b.on; return {}; },
  'POST /device/history': (q, b) => {
    const a = linked(b.device);
    const list = a.msgs.filter(m => m.id.remote === b.chatId);
    const i = b.before ? list.findIndex(m => m.id._serialized === b.before) : list.length;
    return list.slice(Math.max(0, i - (b.count || 20)), Math.max(0, i)).map(msgJson);
  },
  'GET /device/media': (q, b, res) => {
    const m = findMsg(linked(q.device), q.id);
    if (m.media == null) throw Object.assign(new Error('no media'), { status: 404 });
    res.writeHead(200, { 'Content-Type': m.mimetype });
    res.end(Buffer.from(m.media, 'base64'));
  },
  'POST /device/logout': (q, b) => { unlink(device(b.device)); return {}; },

  // Control: the phone and the people writing to it.
  'GET /control/devices': () => [...devices.values()].map(d => ({ id: d.id, phone: d.phone, qr: d.qr, pairPhone: d.pair && d.pair.phone, pairCode: d.pair && d.pair.code })),
  'POST /control/link': (q, b) => {
    const d = [...devices.values()].find(x => !x.phone && x.qr && x.qr === b.qr);
    if (!d) throw Object.assign(new Error('that QR code is not current'), { status: 409 });
    link(d, b.phone, b.pushname);
    return { device: d.id };
  },
  'POST /control/pair': (q, b) => {
    const code = String(b.code || '').replace(/-/g, '').toUpperCase();
    const d = [...devices.values()].find(x => !x.phone && x.pair && x.pair.phone === digits(b.phone) && x.pair.code === code);
    if (!d) throw Object.assign(new Error('no device is waiting for that code'), { status: 409 });
    link(d, b.phone, b.pushname);
    return { device: d.id };
  },
  'POST /control/unlink': (q, b) => { devicesOf(digits(b.phone)).forEach(unlink); return {}; },
  'POST /control/contacts': (q, b) => {
    const a = account(b.phone), n = digits(b.number);
    person(n, { pushname: b.pushname, business: b.business, verifiedName: b.verifiedName });
    if (b.saved !== false) a.saved.set(n, { name: b.name || null });
    if (b.chat) chatOf(a, cus(n));
    toAccount(a, 'refresh');
    return card(a, cus(n));
  },
  'POST /control/groups': (q, b) => {
    const a = account(b.phone);
    const c = chatOf(a, b.id || `120363${digits(hex(6)).padEnd(12, '0').slice(0, 12)}@g.us`);
    c.name = b.name || null;
    const members = (b.members || []).map(m => {
      if (!m.hidden) person(m.number, { pushname: m.pushname });
      return { id: m.hidden ? hex(8).toLowerCase() + '@lid' : cus(m.number), isAdmin: !!(m.admin || m.superAdmin), isSuperAdmin: !!m.superAdmin };
    });
    if (b.member !== false) members.push({ id: cus(a.phone), isAdmin: false, isSuperAdmin: false });
    c.group = { desc: b.description || null, announce: !!b.announce, creation: now(), participants: members };
    c.t = c.t || now();
    toAccount(a, 'refresh');
    return { id: c.id };
  },
  'POST /control/messages': (q, b) => {
    const a = account(b.phone);
    const chatId = b.group || (b.fromMe ? cus(b.to) : cus(b.from));
    if (!b.fromMe) person(b.from, { pushname: b.notifyName });
    const m = store(a, { chatId, fromMe: !!b.fromMe, body: b.text, type: b.type, author: b.group && !b.fromMe ? cus(b.from) : null,
      notifyName: b.fromMe ? null : b.notifyName, media: b.media, quotedMsgId: b.quotedId, lat: b.lat, lng: b.lng, t: b.t });
    return msgJson(m);
  },
  'GET /control/messages': q => accounts.has(digits(q.phone))
    ? accounts.get(digits(q.phone)).msgs.filter(m => !q.chat || m.id.remote === q.chat).map(m => ({ ...msgJson(m), hasMedia: m.media != null }))
    : [],
  'GET /control/chats': q => accounts.has(digits(q.phone))
    ? [...accounts.get(digits(q.phone)).chats.values()].map(c => ({ id: c.id, name: c.name, unread: c.unread, typing: c.typing, isGroup: c.isGroup }))
    : [],
  'POST /control/ack': (q, b) => { const a = account(b.phone); setAck(a, findMsg(a, b.id), Number(b.ack), true); return {}; },
  // The same message delivered to the linked devices once more.
  'POST /control/redeliver': (q, b) => {
    const a = account(b.phone), m = findMsg(a, b.id);
    toAccount(a, 'message', { msg: msgJson(m), chat: chatJson(a, chatOf(a, m.id.remote)), again: true });
    return {};
  },
  'POST /control/revoke': (q, b) => {
    const a = account(b.phone), m = findMsg(a, b.id);
    m.type = 'revoked'; m.body = ''; m.media = null;
    toAccount(a, 'revoked', { id: m.id._serialized });
    return {};
  },
};

function linked(id) {
  const d = device(id);
  if (!d.phone) throw Object.assign(new Error('device is not linked'), { status: 401 });
  return accounts.get(d.phone);
}

function page(res, type, body) {
  res.writeHead(200, { 'Content-Type': type + '; charset=utf-8' });
  res.end(body);
}

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://x');
  const route = routes[`${req.method} ${url.pathname}`];
  let raw = '';
  req.on('data', c => { raw += c; });
  req.on('end', () => {
    try {
      if (!route) throw Object.assign(new Error('not found'), { status: 404 });
      const out = route(Object.fromEntries(url.searchParams), raw ? JSON.parse(raw) : {}, res);
      if (!res.headersSent) {
        res.writeHead(200, { 'Content-Type': 'application/json' });
        res.end(JSON.stringify(out === undefined ? null : out));
      }
    } catch (e) {
      if (!res.headersSent) {
        res.writeHead(e.status || 400, { 'Content-Type': 'application/json' });
        res.end(JSON.stringify({ error: e.message }));
      }
    }
  });
}).listen(PORT, '127.0.0.1', () => console.log(`whatsapp-web stand-in on http://127.0.0.1:${PORT}/`));
