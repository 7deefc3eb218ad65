// Stand-in for the Anthropic Messages API (Claude can't be had here). One node server, no npm
// packages; the SDK reaches it through its own ANTHROPIC_BASE_URL. It is not a model: it answers
// POST /v1/messages with text or JSON computed from the request, by plain rules:
// - with output_config.format.schema: an object with every required property, typed by the schema:
//   reply quotes the customer's latest message, document_ids are the listed documents whose title
//   or keywords that message names, handoff is true when it asks for a person, score grows with
//   what the customer wrote, summary and next_action come from the transcript; other properties
//   are null or empty, unless the owner's instruction sets them as key=value (stage=Quoted).
// - without: "Reply with exactly: X" gives X, <text>X</text> gives X, else a draft to the customer
//   by name.
// Usage: node server.js [port]
'use strict';
const http = require('http');
const crypto = require('crypto');

const PORT = Number(process.argv[2] || process.env.PORT || 7400);

const text = c => typeof c === 'string' ? c : (c || []).map(b => b.text || '').join('');

// The transcript the CRM sends: "[date] CUSTOMER: text" and "[date] US: text" lines.
function read(user, system) {
  const lines = [...user.matchAll(/^\[[^\]]*\] (CUSTOMER|US): (.*)$/gm)].map(m => ({ who: m[1], text: m[2] }));
  const customer = lines.filter(l => l.who === 'CUSTOMER');
  const latest = customer.length ? customer[customer.length - 1].text : '';
  const name = (user.match(/^name: (.*)$/m) || [])[1] || 'there';
  const owner = (user.match(/<instruction_from_owner>([\s\S]*?)<\/instruction_from_owner>/) || [])[1] || '';
  const docs = [...(system.matchAll(/^id=(\d+) \| ([^|]*)\|[^|]*\|[^|]*\| keywords: (.*)$/gm))]
    .map(m => ({ id: Number(m[1]), words: [m[2], ...m[3].split(',')].map(w => w.trim().toLowerCase()).filter(Boolean) }));
  return { lines, customer, latest, name, owner, docs };
}

function empty(schema) {
  const types = [].concat(schema.type || 'string');
  if (types.includes('null')) return null;
  return { array: [], boolean: false, integer: 0, number: 0, object: {} }[types[0]] ?? '';
}

function typed(schema, raw) {
  const types = [].concat(schema.type || 'string');
  if (types.includes('array')) return raw.split(',').map(s => s.trim()).filter(Boolean).map(s => schema.items && /integer|number/.test(schema.items.type) ? Number(s) : s);
  if (types.includes('boolean')) return raw === 'true';
  if (types.includes('integer') || types.includes('number')) return Number(raw);
  return raw;
}

function structured(schema, t) {
  const latest = t.latest.toLowerCase();
  const words = t.customer.map(l => l.text).join(' ').split(/\s+/).filter(Boolean).length;
  const rules = {
    reply: () => `Thanks for your message: "${t.latest}". We will get back to you shortly.`,
    document_ids: () => t.docs.filter(d => d.words.some(w => latest.includes(w))).map(d => d.id),
    handoff: () => /\b(human|person|agent|manager|someone)\b/.test(latest),
    score: () => Math.min(100, words * 5),
    summary: () => `${t.name} wrote ${t.customer.length} message(s); latest: "${t.latest}".`,
    next_action: () => t.lines.length && t.lines[t.lines.length - 1].who === 'CUSTOMER' ? `Reply to: "${t.latest}"` : `Follow up with ${t.name}`,
  };
  const set = Object.fromEntries([...t.owner.matchAll(/(\w+)=([^;\n]+)/g)].map(m => [m[1], m[2].trim()]));
  const out = {};
  for (const key of schema.required || Object.keys(schema.properties || {})) {
    const prop = (schema.properties || {})[key] || {};
    out[key] = key in set ? typed(prop, set[key]) : rules[key] ? rules[key]() : empty(prop);
  }
  return JSON.stringify(out);
}

function plain(user, t) {
  const exactly = user.match(/Reply with exactly: (.*)$/m);
  if (exactly) return exactly[1].trim();
  const inner = user.match(/<text>([\s\S]*?)<\/text>/);
  if (inner) return inner[1];
  const first = t.name.split(' ')[0];
  return `Hi ${first}, ${t.latest ? `about "${t.latest}": ` : ''}we are here to help.`;
}

http.createServer((req, res) => {
  let raw = '';
  req.on('data', c => { raw += c; });
  req.on('end', () => {
    const send = (status, body) => { res.writeHead(status, { 'Content-Type': 'application/json', 'request-id': 'req_' + crypto.randomBytes(8).toString('hex') }); res.end(JSON.stringify(body)); };
    const url = new URL(req.url, 'http://x');
    if (req.method !== 'POST' || url.pathname !== '/v1/messages') return send(404, { type: 'error', error: { type: 'not_found_error', message: 'Not found' } });
    if (!req.headers['x-api-key'] && !req.headers.authorization) return send(401, { type: 'error', error: { type: 'authentication_error', message: 'x-api-key header is required' } });
    let body;
    try { body = JSON.parse(raw); } catch { return send(400, { type: 'error', error: { type: 'invalid_request_error', message: 'Body is not JSON' } }); }
    const user = (body.messages || []).filter(m => m.role === 'user').map(m => text(m.content)).join('\n');
    const system = text(body.system);
    const t = read(user, system);
    const schema = body.output_config && body.output_config.format && body.output_config.format.schema;
    const answer = schema ? structured(schema, t) : plain(user, t);
    send(200, {
      id: 'msg_' + crypto.randomBytes(12).toString('hex'), type: 'message', role: 'assistant', model: body.model,
      content: [{ type: 'text', text: answer, citations: null }], stop_reason: 'end_turn', stop_sequence: null, container: null,
      context_management: null,
      usage: {
        input_tokens: Math.ceil((user.length + system.length) / 4), output_tokens: Math.ceil(answer.length / 4),
        cache_creation_input_tokens: 0, cache_read_input_tokens: 0, server_tool_use: null, service_tier: 'standard',
      },
    });
  });
}).listen(PORT, '127.0.0.1', () => console.log(`anthropic stand-in on http://127.0.0.1:${PORT}/`));
