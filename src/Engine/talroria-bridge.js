// In-page bridge that WaEngine injects into WhatsApp Web. It defines window.ZB with the calls the
// engine makes and reports back through window.__zbEmit(type, json). It reaches WhatsApp Web only
// through window.require, with the modules listed here.
(() => {
  if (window.ZB) return;

  const MODULES = [
    'WAWebSocketModel',          // Socket: state, hasSynced, loadingPercent, logout(), on(event, cb)
    'WAWebCollections',          // Chat, Msg, Contact, GroupMetadata collections
    'WAWebConnModel',            // Conn: wid, pushname, platform
    'WAWebAltDeviceLinkingApi',  // QR ref and pairing code while unpaired
    'WAWebQueryExistsJob',       // is a number on WhatsApp
    'WAWebSendMsgChatAction',    // send text or media to a chat
    'WAWebChatStateBridge',      // typing indicator
    'WAWebChatSeenBridge',       // read receipts
    'WAWebChatLoadMessages',     // older messages of a chat
    'WAWebDownloadManager',      // media bytes of a message
  ];

  const mods = {};
  const missing = [];
  for (const name of MODULES) {
    try { const m = window.require(name); if (m) mods[name] = m; else missing.push(name); }
    catch { missing.push(name); }
  }
  const Socket = () => mods.WAWebSocketModel.Socket;
  const C = () => mods.WAWebCollections;

  const emit = (type, data) => window.__zbEmit(type, JSON.stringify(data ?? {}));
  const sid = id => (id && typeof id === 'object' ? id._serialized : id) ?? null;
  const phoneOf = id => {
    id = sid(id);
    if (!id) return null;
    if (id.endsWith('@c.us')) return id.split('@')[0];
    const c = C().Contact.get(id);
    return c && c.phoneNumber ? sid(c.phoneNumber).split('@')[0] : null;
  };

  const MEDIA = ['image', 'video', 'audio', 'ptt', 'document', 'sticker'];
  const toMsg = m => {
    const chatId = sid(m.id.remote);
    return {
      id: sid(m.id), chatId, chatPhone: phoneOf(chatId), isGroup: chatId.endsWith('@g.us'),
      fromMe: !!m.id.fromMe, author: sid(m.author), authorPhone: m.author ? phoneOf(m.author) : null,
      notifyName: m.notifyName ?? null, body: m.body ?? m.caption ?? '', type: m.type || 'chat',
      hasMedia: MEDIA.includes(m.type), mimetype: m.mimetype ?? null, filename: m.filename ?? null,
      quotedId: m.quotedMsgId ?? null, lat: m.lat ?? null, lng: m.lng ?? null, ack: m.ack ?? 0, t: m.t ?? 0,
    };
  };
  const lastT = (chat, fromMe) => {
    const list = chat.msgs.getModelsArray().filter(m => !!m.id.fromMe === fromMe);
    return list.length ? list[list.length - 1].t : 0;
  };
  const toChat = c => ({
    id: sid(c.id), phone: phoneOf(c.id), name: c.name ?? null, isGroup: sid(c.id).endsWith('@g.us'),
    unread: c.unreadCount ?? 0, archived: !!c.archive, t: c.t ?? 0, lastIn: lastT(c, false), lastOut: lastT(c, true),
  });
  const toContact = c => ({
    id: sid(c.id), phone: phoneOf(c.id), name: c.name ?? null, pushname: c.pushname ?? null,
    verifiedName: c.verifiedName ?? null, isMyContact: !!c.isMyContact, isBusiness: !!c.isBusiness,
  });
  const meId = () => sid(mods.WAWebConnModel.Conn.wid);

  let booted = false, attached = false, qrTimer = null, wasReady = false;

  window.ZB = {
    health: () => ({ version: window.Debug && window.Debug.VERSION, missing }),

    // Connection events; safe to call again.
    boot() {
      if (booted) return;
      booted = true;
      const s = Socket();
      // A page that is already connected at boot (after linking, or a saved session) counts too.
      wasReady = s.state === 'CONNECTED';
      s.on('change:state', () => {
        emit('state', { state: s.state });
        if (s.state === 'CONNECTED') wasReady = true;
        // Unpaired after having been connected: the phone removed this device.
        if (wasReady && String(s.state).startsWith('UNPAIRED')) { wasReady = false; emit('logout'); }
      });
      s.on('change:hasSynced', () => { if (s.hasSynced) emit('synced'); });
      s.on('change:loadingPercent', () => emit('loading', { percent: s.loadingPercent ?? null }));
    },

    state: () => ({ state: Socket().state, hasSynced: !!Socket().hasSynced }),

    // Report every new QR ref while the device is unpaired.
    startQr() {
      clearInterval(qrTimer);
      let last = null;
      const tick = () => {
        if (!String(Socket().state).startsWith('UNPAIRED')) { clearInterval(qrTimer); return; }
        const code = mods.WAWebAltDeviceLinkingApi.getQrRef();
        if (code && code !== last) { last = code; emit('qr', { code }); }
      };
      qrTimer = setInterval(tick, 1000);
      tick();
    },

    pairCode: phone => mods.WAWebAltDeviceLinkingApi.genLinkDeviceCodeForPhoneNumber(phone),

    // Message events, once the account is ready.
    attach() {
      if (attached) return;
      attached = true;
      const Msg = C().Msg;
      Msg.on('add', m => { if (m.isNewMsg) emit('message', toMsg(m)); });
      Msg.on('change:ack', m => emit('ack', { id: sid(m.id), ack: m.ack }));
      Msg.on('change:type', m => { if (m.type === 'revoked') emit('revoked', { id: sid(m.id) }); });
    },

    me: () => {
      const Conn = mods.WAWebConnModel.Conn;
      return { wid: meId(), pushname: Conn.pushname ?? null, platform: Conn.platform ?? null };
    },

    async lookup(digits) {
      const r = await mods.WAWebQueryExistsJob.queryWidExists(digits + '@c.us');
      return r && r.wid ? sid(r.wid) : null;
    },

    async send(chatId, text, opts) {
      opts = opts || {};
      const chat = await C().Chat.find(chatId);
      const m = await mods.WAWebSendMsgChatAction.addAndSendMsgToChat(chat, {
        body: text || '', quotedMsgId: opts.quotedId || null, media: opts.media || null, asDocument: !!opts.asDocument,
      });
      return toMsg(m);
    },

    async typing(chatId, on) {
      const cs = mods.WAWebChatStateBridge;
      await (on ? cs.sendChatStateComposing(chatId) : cs.sendChatStatePaused(chatId));
    },

    async seen(chatId) {
      const chat = C().Chat.get(chatId);
      if (chat) await mods.WAWebChatSeenBridge.sendSeen(chat);
    },

    chats: n => C().Chat.getModelsArray().slice().sort((a, b) => (b.t || 0) - (a.t || 0)).slice(0, n).map(toChat),

    contacts: () => C().Contact.getModelsArray().filter(c => !sid(c.id).endsWith('@g.us')).map(toContact),

    groups: () => C().Chat.getModelsArray().filter(c => sid(c.id).endsWith('@g.us')).map(c => {
      const meta = C().GroupMetadata.get(sid(c.id));
      return {
        id: sid(c.id), name: c.name ?? null, size: meta ? meta.participants.length : 0,
        description: meta ? meta.desc ?? null : null, announceOnly: !!(meta && meta.announce), t: meta ? meta.creation ?? 0 : 0,
      };
    }),

    // Null when the group is unknown or this account is no longer in it.
    groupMembers(groupId) {
      const meta = C().GroupMetadata.get(groupId);
      const me = meId();
      if (!meta || !meta.participants.some(p => sid(p.id) === me)) return null;
      return meta.participants.map(p => {
        const id = sid(p.id);
        const c = C().Contact.get(id);
        return {
          id, phone: phoneOf(id), name: c ? c.name ?? null : null, pushname: c ? c.pushname ?? null : null,
          isMyContact: !!(c && c.isMyContact), isBusiness: !!(c && c.isBusiness),
          isAdmin: !!p.isAdmin, isSuperAdmin: !!p.isSuperAdmin, isMe: id === me,
        };
      });
    },

    // The newest n messages of a chat, asking the phone for older ones until there are enough.
    async history(chatId, n) {
      const chat = C().Chat.get(chatId);
      if (!chat) return [];
      while (chat.msgs.getModelsArray().length < n) {
        const added = await mods.WAWebChatLoadMessages.loadEarlierMsgs(chat);
        if (!added || !added.length) break;
      }
      return chat.msgs.getModelsArray().slice(-n).map(toMsg);
    },

    async download(messageId) {
      const m = C().Msg.get(messageId);
      if (!m || !MEDIA.includes(m.type)) return null;
      const buf = await mods.WAWebDownloadManager.downloadManager.downloadAndMaybeDecrypt({ msg: m });
      if (!buf) return null;
      const bytes = new Uint8Array(buf);
      let bin = '';
      for (let i = 0; i < bytes.length; i += 0x8000) bin += String.fromCharCode.apply(null, bytes.subarray(i, i + 0x8000));
      return { data: btoa(bin), mimetype: m.mimetype ?? null, filename: m.filename ?? null };
    },

    logout: () => Socket().logout(),
  };
})();
