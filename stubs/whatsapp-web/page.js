// The stand-in's page: the WhatsApp Web modules the bridge asks window.require for, backed by the
// stand-in server. This browser profile's device id lives in localStorage, so a linked device stays
// linked across browser restarts.
(async () => {
  const deviceId = localStorage.getItem('wa-device') || (crypto.randomUUID ? crypto.randomUUID() : String(Math.random()).slice(2));
  localStorage.setItem('wa-device', deviceId);
  const api = async (path, body) => {
    const r = await fetch(path, body === undefined ? {} : { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: JSON.stringify({ device: deviceId, ...body }) });
    if (!r.ok) throw new Error((await r.json()).error || r.statusText);
    return r.json();
  };

  class Emitter {
    constructor() { this.handlers = {}; }
    on(e, f) { (this.handlers[e] = this.handlers[e] || []).push(f); }
    trigger(e, ...a) { (this.handlers[e] || []).forEach(f => { try { f(...a); } catch (x) { console.error(x); } }); }
  }
  class Collection extends Emitter {
    constructor(sorted) { super(); this.models = new Map(); this.sorted = sorted; }
    get(id) { return this.models.get(id && typeof id === 'object' ? id._serialized : id); }
    getModelsArray() {
      const list = [...this.models.values()];
      return this.sorted ? list.sort((a, b) => a.t - b.t) : list;
    }
    add(m, silent) {
      const had = this.models.get(m.id._serialized);
      if (had) return had;
      this.models.set(m.id._serialized, m);
      if (!silent) this.trigger('add', m);
      return m;
    }
  }

  const Socket = Object.assign(new Emitter(), {
    state: 'OPENING', hasSynced: false, loadingPercent: null,
    async logout() { await api('/device/logout', {}); setState('UNPAIRED'); },
  });
  const setState = s => { Socket.state = s; Socket.trigger('change:state', Socket, s); };
  const Chat = new Collection(), Msg = new Collection(), Contact = new Collection(), GroupMetadata = new Collection();
  const Conn = {};
  let qr = null;

  function upsertChat(c) {
    let chat = Chat.get(c.id);
    if (!chat) chat = Chat.add({ id: c.id, msgs: new Collection(true) }, true);
    Object.assign(chat, { name: c.name, unreadCount: c.unreadCount, archive: c.archive, t: c.t });
    if (c.group) GroupMetadata.models.set(c.id._serialized, { id: c.id, ...c.group });
    return chat;
  }
  function addMsg(json, isNew) {
    const chat = Chat.get(json.id.remote) || upsertChat({ id: { _serialized: json.id.remote }, t: json.t, unreadCount: 0 });
    const had = Msg.get(json.id);
    if (had) return had;
    const m = chat.msgs.add({ ...json, isNewMsg: isNew }, true);
    if (isNew) chat.t = Math.max(chat.t || 0, m.t);
    return Msg.add(m, !isNew);
  }
  function load(s) {
    Object.assign(Conn, s.me);
    s.chats.forEach(c => { upsertChat(c); (c.msgs || []).forEach(m => addMsg(m, false)); });
    s.contacts.forEach(c => Object.assign(Contact.get(c.id) || Contact.add(c, true), c));
  }

  const s = await api('/device/state?device=' + encodeURIComponent(deviceId));
  if (s.linked) { load(s); Socket.state = 'CONNECTED'; Socket.hasSynced = true; Socket.loadingPercent = 100; }
  else { qr = s.qr; Socket.state = 'UNPAIRED'; }

  const events = new EventSource('/device/events?device=' + encodeURIComponent(deviceId));
  const on = (type, f) => events.addEventListener(type, e => f(JSON.parse(e.data)));
  on('qr', d => { qr = d.qr; });
  // Linked from the phone: WhatsApp Web reloads into the linked session.
  on('linked', () => location.reload());
  on('unlink', () => { Socket.hasSynced = false; setState('UNPAIRED'); });
  on('refresh', async () => load(await api('/device/state?device=' + encodeURIComponent(deviceId))));
  on('message', d => { upsertChat(d.chat); const m = addMsg(d.msg, true); if (d.again) Msg.trigger('add', m); });
  on('ack', d => { const m = Msg.get(d.id); if (m && d.ack !== m.ack) { m.ack = d.ack; Msg.trigger('change:ack', m, d.ack); } });
  on('revoked', d => { const m = Msg.get(d.id); if (m) { m.type = 'revoked'; m.body = ''; Msg.trigger('change:type', m, 'revoked'); } });

  const modules = {
    WAWebSocketModel: { Socket },
    WAWebCollections: {
      Msg, Contact, GroupMetadata,
      Chat: Object.assign(Chat, { find: async id => Chat.get(id) || upsertChat({ id: { _serialized: id }, t: 0, unreadCount: 0 }) }),
    },
    WAWebConnModel: { Conn },
    WAWebAltDeviceLinkingApi: {
      getQrRef: () => qr,
      genLinkDeviceCodeForPhoneNumber: async phone => (await api('/device/paircode', { phone })).code,
    },
    WAWebQueryExistsJob: { queryWidExists: id => api('/device/exists', { id }) },
    WAWebSendMsgChatAction: {
      async addAndSendMsgToChat(chat, data) {
        const json = await api('/device/send', { chatId: chat.id._serialized, body: data.body, quotedMsgId: data.quotedMsgId, media: data.media, asDocument: data.asDocument });
        return addMsg(json, true);
      },
    },
    WAWebChatStateBridge: {
      sendChatStateComposing: chatId => api('/device/typing', { chatId, on: true }),
      sendChatStatePaused: chatId => api('/device/typing', { chatId, on: false }),
    },
    WAWebChatSeenBridge: {
      async sendSeen(chat) { await api('/device/seen', { chatId: chat.id._serialized }); chat.unreadCount = 0; },
    },
    WAWebChatLoadMessages: {
      async loadEarlierMsgs(chat) {
        const oldest = chat.msgs.getModelsArray()[0];
        const older = await api('/device/history', { chatId: chat.id._serialized, before: oldest ? oldest.id._serialized : null, count: 20 });
        return older.map(m => addMsg(m, false));
      },
    },
    WAWebDownloadManager: {
      downloadManager: {
        async downloadAndMaybeDecrypt({ msg }) {
          const r = await fetch(`/device/media?device=${encodeURIComponent(deviceId)}&id=${encodeURIComponent(msg.id._serialized)}`);
          return r.ok ? r.arrayBuffer() : null;
        },
      },
    },
  };

  document.getElementById('app').textContent = s.linked ? 'Linked as +' + s.me.wid.user : 'Scan the QR code';
  window.Debug = { VERSION: '__VERSION__' };
  window.require = name => modules[name] || null;
})();
