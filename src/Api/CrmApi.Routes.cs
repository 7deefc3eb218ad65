/*
 * Registers the CRM's HTTP endpoints under /api: contact listing, creation, CSV import and export,
 * timelines, message paging, sending, read marking and history pulls, plus AI drafting, media
 * download, auto-reply rules, documents, settings, API keys and webhooks. Every endpoint mapped
 * directly here calls RequireAuthorization. Handlers take CrmDb and services from dependency
 * injection, change tracked entities and usually commit with a single SaveChangesAsync at the end.
 * Deletes and key revocation use ExecuteDeleteAsync or ExecuteUpdateAsync, which go straight to
 * the database without loading rows. Export and import use the same CSV column names and tag
 * separator, so an exported file can be imported again.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;
using WaCrm.Api.Services;

namespace WaCrm.Api.Api;

public static partial class CrmApi
{
    /// <summary>
    /// Has to run during startup, before the app starts serving. Routes are added both through the
    /// "/api" group and directly on app with full "/api/..." paths, so every URL gets the same
    /// prefix.
    /// </summary>
    public static void Map(WebApplication app)
    {
        // NumbersApi and MapCrm add their routes to this group, so those routes also sit under
        // /api.
        var api = app.MapGroup("/api");
        NumbersApi.Map(api);
        api.MapCrm();
        api.MapGet("/dashboard", GetDashboard).RequireAuthorization();

        /* ===================== CONTACTS ===================== */
        app.MapGet("/api/contacts", async ([AsParameters] ContactQuery q, CrmDb db) =>
        {
            // Query applies the search, stage, tag and filter arguments. Type then narrows the
            // result. A null or unrecognised Type keeps every row, and "business" does not exclude
            // groups.
            var x = Query(db, q.Search, q.Stage, q.Tag, q.Filter);
            if (q.Type == "contact") x = x.Where(c => !c.IsGroup);
            else if (q.Type == "group") x = x.Where(c => c.IsGroup);
            else if (q.Type == "business") x = x.Where(c => c.IsBusiness);
            // UnreadOnly is nullable, so only an explicit true filters; false and absent behave
            // the same.
            if (q.UnreadOnly == true) x = x.Where(c => c.UnreadCount > 0);

            // Contacts with no messages sort by their creation time instead. When Limit is absent,
            // 200 rows are returned.
            return Results.Ok(await x
                .OrderByDescending(c => c.LastMessageAt ?? c.CreatedAt)
                .Take(q.Limit ?? 200)
                .ToListAsync());
        }).RequireAuthorization();

        app.MapGet("/api/contacts/{id:long}", Handlers.Instance.GetContact).RequireAuthorization();
        app.MapPut("/api/contacts/{id:long}", Handlers.Instance.UpdateContact).RequireAuthorization();
        app.MapDelete("/api/contacts/{id:long}", Handlers.Instance.DeleteContact).RequireAuthorization();
        app.MapPost("/api/contacts/{id:long}/bot", Handlers.Instance.SetBotPaused).RequireAuthorization();
        app.MapPost("/api/contacts/{id:long}/analyze", Handlers.Instance.Analyze).RequireAuthorization();

        // A blank Source becomes "manual"; any other value is trimmed. The webhook and the
        // notifier run only after the save has succeeded, and both get the saved contact.
        app.MapPost("/api/contacts", async (ContactInput r, CrmDb db, SettingsService ss, WebhookService hooks, Notifier notify) =>
        {
            var c = new Contact { Source = string.IsNullOrWhiteSpace(r.Source) ? "manual" : r.Source.Trim() };
            Apply(c, r, await ss.GetAsync());
            db.Contacts.Add(c);
            await db.SaveChangesAsync();
            hooks.Publish("contact.created", Dto.Contact(c));
            await notify.ContactChanged(c);
            return Dto.Contact(c);
        }).RequireAuthorization();

        // Reads the columns /api/contacts/export writes, found by the header row.
        app.MapPost("/api/contacts/import", async (ImportInput r, CrmDb db, SettingsService ss) =>
        {
            var s = await ss.GetAsync();
            // The export writes a UTF-8 BOM, so it is stripped here. Removing the trailing '\r'
            // handles CRLF files, and blank lines are dropped so they do not count as skipped
            // rows.
            var lines = (r.Csv ?? "").TrimStart('\uFEFF').Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
            // Header names are trimmed and lowercased, so a header of "Phone " matches "phone". A
            // negative index marks a missing column, which is what the phone check below relies
            // on.
            var header = new CsvHeader { head = lines.Count == 0 ? [] : Csv(lines[0]).Select(h => h.Trim().ToLowerInvariant()).ToList() };
            int Col(string name) => ColumnIndex([name], ref header);
            int name = Col("name"), phone = Col("phone"), email = Col("email"), company = Col("company"), stage = Col("stage"),
                tags = Col("tags"), deal = Col("deal_value"), externalRef = Col("external_ref"), optOut = Col("opt_out");
            // Phone is the only required column. Rows are matched on it, and every other column is
            // optional.
            if (phone < 0) return Results.BadRequest(new { error = "The CSV needs a header row with a phone column" });
            int created = 0, updated = 0, skipped = 0;
            foreach (var line in lines.Skip(1))
            {
                var f = Csv(line);
                // Returns the trimmed cell text. It returns null for a missing column, a row
                // shorter than the header, or a blank cell, and null means "leave this field as it
                // is".
                string? Cell(int i) => i >= 0 && i < f.Count && !string.IsNullOrWhiteSpace(f[i]) ? f[i].Trim() : null;
                // Numbers are normalised with the settings' default country code. Rows whose phone
                // cannot be normalised are counted as skipped and never create a contact.
                var p = Phone.Normalize(Cell(phone), s.DefaultCountryCode);
                if (p == null) { skipped++; continue; }
                // The Local lookup runs first. A second row with the same normalised phone then
                // finds the contact added earlier in this loop, which is not yet saved, and counts
                // as updated instead of creating a duplicate.
                var c = db.Contacts.Local.FirstOrDefault(x => x.Phone == p) ?? await db.Contacts.FirstOrDefaultAsync(x => x.Phone == p);
                if (c == null) { c = new Contact { Source = "import" }; db.Contacts.Add(c); created++; }
                else updated++;
                // Empty cells leave the contact's value as it is; the import's tag is added to the rest.
                var tagList = Cell(tags)?.Split(';').ToList() ?? (string.IsNullOrWhiteSpace(r.Tag) ? null : [.. c.Tags]);
                // The null-forgiving operator holds because a non-blank r.Tag always makes the
                // line above produce a list. For example, existing tags [vip], no tags cell and
                // r.Tag "expo" give [vip, expo]. A tags cell of "a;b" with r.Tag "expo" gives [a,
                // b, expo].
                if (!string.IsNullOrWhiteSpace(r.Tag)) tagList!.Add(r.Tag.Trim());
                // deal_value is parsed with the invariant culture, so "1,250.50" becomes 1250.50;
                // text that cannot be parsed becomes null. For opt_out, "yes", "true" or "1" mean
                // true, any other non-blank text means false, and blank means null. The match is
                // case-sensitive, so "Yes" gives false.
                Apply(c, new ContactInput(Cell(name)!, p, Cell(email), Cell(company), Cell(stage), tagList,
                    decimal.TryParse(Cell(deal), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null,
                    null, null, Cell(externalRef), Cell(optOut) is { } o ? o is "yes" or "true" or "1" : null, null), s);
            }
            // A single save commits every row at once. The created, updated and skipped counts are
            // returned only after it completes.
            await db.SaveChangesAsync();
            return Results.Ok(new { created, updated, skipped });
        }).RequireAuthorization();

        // Returns the contact's 100 most recent activities, newest first.
        app.MapGet("/api/contacts/{id:long}/timeline", async (long id, CrmDb db) =>
            await db.Activities.Where(a => a.ContactId == id)
                .OrderByDescending(a => a.CreatedAt).Take(100).ToListAsync()).RequireAuthorization();

        app.MapGet("/api/pipeline/summary", async (CrmDb db) =>
        {
            // Tag lists are loaded into memory and flattened, so each count is the number of times
            // a tag appears across all contacts. The most-used tags come first.
            var tags = await db.Contacts.Select(c => c.Tags).ToListAsync();
            return tags.SelectMany(t => t).GroupBy(t => t)
                .Select(g => new { tag = g.Key, count = g.Count() }).OrderByDescending(x => x.count);
        }).RequireAuthorization();

        app.MapGet("/api/contacts/export", async (CrmDb db) =>
        {
            // Import reads name, phone, email, company, stage, tags, deal_value, external_ref and
            // opt_out, and ignores lead_score and last_message_at. Groups are left out, and the
            // name falls back to PushName. Tags are joined with ';' so they stay in one cell.
            // Every cell passes through Esc before the commas are added.
            var sb = new StringBuilder("name,phone,email,company,stage,tags,deal_value,lead_score,last_message_at,external_ref,opt_out\n");
            foreach (var c in await db.Contacts.Where(c => !c.IsGroup).OrderBy(c => c.Name).ToListAsync())
                sb.AppendLine(string.Join(',', new[]
                {
                    c.Name ?? c.PushName, c.Phone, c.Email, c.Company, c.Stage,
                    string.Join(';', c.Tags), c.DealValue?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    c.LeadScore?.ToString(), c.LastMessageAt?.ToString("o"), c.ExternalRef,
                    c.OptOut ? "yes" : "",
                }.Select(Esc)));
            // The UTF-8 preamble lets spreadsheet programs detect the encoding, and import strips
            // it again. The file name uses the server's local date.
            return Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(),
                "text/csv", $"contacts-{DateTime.Now:yyyyMMdd}.csv");
        }).RequireAuthorization();

        // Pages backwards through a chat with a keyset: before is a message id, and its timestamp
        // is looked up first.
        app.MapGet("/api/contacts/{id:long}/messages", async (long id, CrmDb db, long? before, int? take) =>
        {
            IQueryable<Message> q = db.Messages.Where(m => m.ContactId == id);
            if (before != null)
            {
                var ts = await db.Messages.Where(m => m.Id == before).Select(m => (DateTime?)m.Timestamp).FirstOrDefaultAsync();
                // Keeps messages strictly older than the anchor, with ties at the same timestamp
                // broken by a smaller Id to match the sort below. For example, if before=42 has
                // time T, the page holds messages with time < T, or time T and Id < 42. An unknown
                // id applies no filter and returns the latest page.
                if (ts != null) q = q.Where(m => m.Timestamp < ts || (m.Timestamp == ts && m.Id < before.Value));
            }
            // take defaults to 60 and is clamped to 1..300. Rows are fetched newest first so Take
            // keeps the most recent ones, then reversed so the client gets them oldest to newest.
            var list = await q.OrderByDescending(m => m.Timestamp).ThenByDescending(m => m.Id).Take(Math.Clamp(take ?? 60, 1, 300)).ToListAsync();
            list.Reverse();
            return list.Select(Dto.Message);
        }).RequireAuthorization();

        app.MapPost("/api/contacts/{id:long}/send", async (long id, SendTextInput r, OutboxService outbox) =>
        {
            var m = await outbox.SendAsync(new SendRequest { ContactId = id, Text = r.Text, QuotedWaId = r.QuotedWaId, Origin = "agent" });
            return Dto.Message(m);
        }).RequireAuthorization();

        // Only the first uploaded file is sent. asDocument is true unless the form field is
        // exactly "false", so a missing field also sends the file as a document.
        app.MapPost("/api/contacts/{id:long}/send-file", async (long id, HttpRequest req, OutboxService outbox) =>
        {
            var form = await req.ReadFormAsync();
            var f = form.Files.FirstOrDefault();
            if (f == null) return Results.BadRequest(new { error = "No file" });
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            bool asDoc = form["asDocument"] != "false";
            var m = await outbox.SendAsync(new SendRequest
            {
                ContactId = id, FileBytes = ms.ToArray(), FileName = f.FileName, MimeType = f.ContentType,
                Text = form["caption"], AsDocument = asDoc, Origin = "agent",
            });
            return Results.Ok(Dto.Message(m));
        }).RequireAuthorization();

        // Sends a stored document by its id, with an optional caption.
        app.MapPost("/api/contacts/{id:long}/send-document/{docId:long}", async (long id, long docId, SendDocInput r, OutboxService outbox) =>
        {
            var m = await outbox.SendAsync(new SendRequest { ContactId = id, DocumentId = docId, Text = r.Caption, Origin = "agent" });
            return Dto.Message(m);
        }).RequireAuthorization();

        // The unread count is reset and saved before the remote mark-seen call. The call is made
        // only when the contact has a WaId and its engine is ready, and its errors are swallowed,
        // so the local reset stands and the response is still 200.
        app.MapPost("/api/contacts/{id:long}/seen", async (long id, CrmDb db, EngineManager engines, Notifier notify) =>
        {
            var c = await db.Contacts.FindAsync(id);
            if (c == null) return Results.NotFound();
            c.UnreadCount = 0;
            await db.SaveChangesAsync();
            if (c.WaId != null)
            {
                var eng = engines.ForContact(c.AccountId);
                if (eng is { IsReady: true })
                    try { await eng.MarkSeenAsync(c.WaId); } catch { }
            }
            await notify.ContactChanged(c);
            return Results.Ok();
        }).RequireAuthorization();

        // Older messages of the chat, from the phone: those not stored yet are added.
        app.MapPost("/api/contacts/{id:long}/history", async (long id, int? take, CrmDb db, EngineManager engines) =>
        {
            // Returns 404 both for an unknown contact and for a contact without a WaId. If no
            // engine serves the account, the request fails with WaNotReadyException.
            var c = await db.Contacts.FindAsync(id);
            if (c?.WaId == null) return Results.NotFound();
            var eng = engines.ForContact(c.AccountId) ?? throw new WaNotReadyException(WaStatus.Stopped);
            // These values are captured before ingesting so they can be restored below.
            var (lastAt, preview) = (c.LastMessageAt, c.LastMessagePreview);
            var added = 0;
            // take defaults to 50 and is clamped to 1..500. Messages without an Id are skipped. A
            // non-null result from StoreAsync counts as newly stored, and FromMe marks the origin
            // as "phone" instead of "contact".
            foreach (var m in await eng.GetHistoryAsync(c.WaId, Math.Clamp(take ?? 50, 1, 500)))
                if (m.Id != null && await IngestService.StoreAsync(db, eng.AccountId, c, m, m.FromMe ? "phone" : "contact", default) != null) added++;
            // Older messages must not move the conversation's last message back.
            if (lastAt > c.LastMessageAt) (c.LastMessageAt, c.LastMessagePreview) = (lastAt, preview);
            await db.SaveChangesAsync();
            return Results.Ok(new { added });
        }).RequireAuthorization();

        /* ---------------- AI ---------------- */

        app.MapPost("/api/contacts/{id:long}/ai/draft", async (long id, DraftInput r, CrmDb db, AiService ai) =>
        {
            // Passes the 30 latest messages, reversed into chronological order, and every
            // document, loaded untracked, to the AI. The draft text is returned and nothing is
            // sent.
            var c = await db.Contacts.FindAsync(id);
            if (c == null) return Results.NotFound();
            var history = await db.Messages.Where(m => m.ContactId == id)
                .OrderByDescending(m => m.Timestamp).Take(30).ToListAsync();
            history.Reverse();
            var docs = await db.Documents.AsNoTracking().ToListAsync();
            var text = await ai.DraftAsync(c, history, docs, r.Instruction);
            return Results.Ok(new { text });
        }).RequireAuthorization();

        // Builds the same 30-message chronological history and hands it, with the current settings
        // and the optional instruction, to AiReplyAsync.
        app.MapPost("/api/contacts/{id:long}/ai/reply", async (long id, DraftInput r, CrmDb db, AutomationService auto, SettingsService ss) =>
        {
            var c = await db.Contacts.FindAsync(id);
            if (c == null) return Results.NotFound();
            var history = await db.Messages.Where(m => m.ContactId == id)
                .OrderByDescending(m => m.Timestamp).Take(30).ToListAsync();
            history.Reverse();
            await auto.AiReplyAsync(db, c, history, await ss.GetAsync(), r.Instruction);
            return Results.Ok();
        }).RequireAuthorization();

        app.MapPost("/api/ai/rewrite", async (RewriteInput r, AiService ai) =>
        {
            var text = await ai.RewriteAsync(r.Text, r.Instruction);
            return new { text };
        }).RequireAuthorization();

        // Fetches media on demand. When a message has media but no stored copy, the file is
        // downloaded once, stored under "media", and its path saved, so later requests are served
        // from storage.
        app.MapGet("/api/messages/{id:long}/media", async (long id, CrmDb db, StorageService storage, EngineManager engines) =>
        {
            var m = await db.Messages.FindAsync(id);
            if (m == null) return Results.NotFound();
            if (m.MediaPath == null && m.HasMedia && m.WaMessageId != null)
            {
                // A message without an AccountId uses the default engine.
                var eng = m.AccountId != null ? engines.Find(m.AccountId.Value) : engines.Default;
                if (eng is { IsReady: true })
                {
                    var media = await eng.DownloadMediaAsync(m.WaMessageId);
                    if (media != null)
                    {
                        // The base64 data is decoded before storing. A missing file name becomes
                        // "media" plus an extension derived from the MIME type. A MimeType already
                        // on the message is kept.
                        m.MediaPath = await storage.SaveAsync(Convert.FromBase64String(media.Data), media.FileName ?? "media" + IngestService.Ext(media.MimeType), "media");
                        m.MimeType ??= media.MimeType;
                        await db.SaveChangesAsync();
                    }
                }
            }
            if (m.MediaPath == null) return Results.NotFound();
            // Range processing lets clients seek within audio and video files and resume partial
            // downloads.
            return Results.File(storage.FullPath(m.MediaPath), m.MimeType ?? "application/octet-stream", m.FileName, enableRangeProcessing: true);
        }).RequireAuthorization();

        /* ---------------- RULES ---------------- */
        app.MapGet("/api/rules", async (CrmDb db) =>
            await db.Rules.OrderBy(r => r.Priority).ThenBy(r => r.Id).ToListAsync()).RequireAuthorization();

        // Id and Hits are reset so the database assigns a new id and the counter starts at zero,
        // whatever the client sent.
        app.MapPost("/api/rules", async (AutoReplyRule r, CrmDb db) =>
        {
            r.Id = 0; r.Hits = 0;
            db.Rules.Add(r);
            await db.SaveChangesAsync();
            return r;
        }).RequireAuthorization();

        app.MapPut("/api/rules/{id:long}", async (long id, AutoReplyRule r, CrmDb db) =>
        {
            var e = await db.Rules.FindAsync(id);
            if (e == null) return Results.NotFound();
            // The body replaces every field. Id, TenantId, the hit statistics and CreatedAt are
            // copied from the stored rule first, so SetValues leaves them unchanged.
            r.Id = id; r.TenantId = e.TenantId; r.Hits = e.Hits; r.LastHitAt = e.LastHitAt; r.CreatedAt = e.CreatedAt;
            db.Entry(e).CurrentValues.SetValues(r);
            await db.SaveChangesAsync();
            return Results.Ok(e);
        }).RequireAuthorization();

        app.MapDelete("/api/rules/{id:long}", async (long id, CrmDb db) =>
        {
            // The delete runs in the database without loading the rule, and returns 204 even when
            // no rule had that id.
            await db.Rules.Where(r => r.Id == id).ExecuteDeleteAsync();
            return Results.NoContent();
        }).RequireAuthorization();

        // Works like live matching: only enabled rules, in priority order and then by Id, are
        // tried, and the first match wins. Business hours are checked against the current UTC
        // time.
        app.MapPost("/api/rules/test", async (RuleTestInput r, CrmDb db, SettingsService ss) =>
        {
            var s = await ss.GetAsync();
            var within = SettingsService.IsWithinHours(s.Hours, DateTime.UtcNow);
            var rules = await db.Rules.Where(x => x.Enabled).OrderBy(x => x.Priority).ThenBy(x => x.Id).ToListAsync();
            var hit = rules.FirstOrDefault(x => AutomationService.Matches(x, r.Text, r.FirstMessage, within));
            // A sample contact fills the response template's placeholders for the preview.
            var sample = new Contact { Name = "Sam Carter", Phone = "971500000000" };
            return new
            {
                withinHours = within,
                matched = hit,
                preview = hit == null ? null : hit.UseAi ? "(AI will write this reply)" : AutomationService.Render(hit.Response, sample, s),
                wouldAi = hit == null && s.AiEnabled && s.AiAutoReply,
            };
        }).RequireAuthorization();

        /* ---------------- DOCUMENTS ---------------- */

        app.MapGet("/api/documents", async (CrmDb db) =>
        {
            var docs = await db.Documents.OrderByDescending(d => d.CreatedAt).ToListAsync();
            return docs;
        }).RequireAuthorization();

        app.MapPost("/api/documents", async (HttpRequest req, CrmDb db, StorageService storage) =>
        {
            var form = await req.ReadFormAsync();
            var f = form.Files.FirstOrDefault();
            if (f == null) return Results.BadRequest(new { error = "No file" });
            // 100 * 1024 * 1024 is 104,857,600 bytes. The size is checked before the file is
            // copied into memory.
            if (f.Length > 100 * 1024 * 1024) return Results.BadRequest(new { error = "Max 100 MB" });
            using var ms = new MemoryStream();
            await f.CopyToAsync(ms);
            // A blank title falls back to the file name without its extension, and an empty
            // content type falls back to application/octet-stream.
            var doc = new Document
            {
                Title = string.IsNullOrWhiteSpace(form["title"]) ? Path.GetFileNameWithoutExtension(f.FileName) : form["title"].ToString(),
                Description = form["description"],
                Keywords = form["keywords"],
                FileName = f.FileName,
                MimeType = string.IsNullOrWhiteSpace(f.ContentType) ? "application/octet-stream" : f.ContentType,
                Size = f.Length,
                StoredPath = await storage.SaveAsync(ms.ToArray(), f.FileName, "documents"),
            };
            db.Documents.Add(doc);
            await db.SaveChangesAsync();
            return Results.Ok(doc);
        }).RequireAuthorization();

        app.MapPut("/api/documents/{id:long}", async (long id, Document r, CrmDb db) =>
        {
            var d = await db.Documents.FindAsync(id);
            if (d == null) return Results.NotFound();
            // Only Title, Description and Keywords change. The file, size and stored path in the
            // body are ignored.
            d.Title = r.Title; d.Description = r.Description; d.Keywords = r.Keywords;
            await db.SaveChangesAsync();
            return Results.Ok(d);
        }).RequireAuthorization();

        /* ---------------- SETTINGS ---------------- */
        app.MapPut("/api/settings", async (AppSettings r, SettingsService ss) => await ss.SaveAsync(r)).RequireAuthorization();

        app.MapPut("/api/settings/ai-key", async (AiKeyInput r, SettingsService ss) =>
        {
            // A blank key clears the stored one.
            await ss.SetAiKeyAsync(r.Key);
            // The response only says whether a key is now stored. The key itself is never
            // returned.
            return Results.Ok(new { hasAiKey = !string.IsNullOrWhiteSpace(await ss.GetAiKeyAsync()) });
        }).RequireAuthorization();

        app.MapPost("/api/settings/ai-test", async (AiService ai) => new { reply = await ai.PingAsync() }).RequireAuthorization();

        /* ---------------- API KEYS (for /ext/v1) ---------------- */
        app.MapGet("/api/api-keys", async (CrmDb db) =>
            (await db.ApiKeys.OrderByDescending(k => k.CreatedAt).ToListAsync())
                .Select(k => new { k.Id, k.Name, k.CreatedAt, k.LastUsedAt, k.Revoked })).RequireAuthorization();

        app.MapPost("/api/api-keys", async (ApiKeyInput r, CrmDb db) =>
        {
            // Only the hash is stored, so the key is shown this once.
            var raw = "wcrm_" + Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
            // The key is stored as the hash from ExternalApi.Hash, and a blank name becomes "API
            // key".
            var k = new ApiKey { Name = string.IsNullOrWhiteSpace(r.Name) ? "API key" : r.Name.Trim(), KeyHash = ExternalApi.Hash(raw) };
            db.ApiKeys.Add(k);
            await db.SaveChangesAsync();
            return new { k.Id, k.Name, k.CreatedAt, key = raw };
        }).RequireAuthorization();

        app.MapDelete("/api/api-keys/{id:long}", async (long id, CrmDb db) =>
        {
            // The key is revoked, not deleted: the row stays and GET /api/api-keys lists it with
            // Revoked set.
            await db.ApiKeys.Where(k => k.Id == id).ExecuteUpdateAsync(u => u.SetProperty(k => k.Revoked, true));
            return Results.NoContent();
        }).RequireAuthorization();

        /* ---------------- WEBHOOKS ---------------- */
        app.MapGet("/api/webhooks", async (CrmDb db) => await db.Webhooks.OrderBy(w => w.Id).ToListAsync()).RequireAuthorization();

        app.MapPost("/api/webhooks", async (Webhook w, CrmDb db) =>
        {
            // Delivery status fields are cleared so a new webhook starts with no history. Check
            // may throw before anything is saved.
            w.Id = 0; w.LastStatus = null; w.LastError = null; w.LastAt = null;
            Check(w);
            db.Webhooks.Add(w);
            await db.SaveChangesAsync();
            return w;
        }).RequireAuthorization();

        app.MapPut("/api/webhooks/{id:long}", async (long id, Webhook w, CrmDb db) =>
        {
            var e = await db.Webhooks.FindAsync(id);
            if (e == null) return Results.NotFound();
            // Delivery results stay as the last delivery left them.
            w.Id = id; w.TenantId = e.TenantId; w.LastStatus = e.LastStatus; w.LastError = e.LastError; w.LastAt = e.LastAt;
            // Check runs on the merged values, so a blank secret on update gets a new random
            // secret.
            Check(w);
            db.Entry(e).CurrentValues.SetValues(w);
            await db.SaveChangesAsync();
            return Results.Ok(e);
        }).RequireAuthorization();

        app.MapDelete("/api/webhooks/{id:long}", async (long id, CrmDb db) =>
        {
            await db.Webhooks.Where(w => w.Id == id).ExecuteDeleteAsync();
            return Results.NoContent();
        }).RequireAuthorization();

        app.MapPost("/api/webhooks/{id:long}/test", async (long id, CrmDb db, WebhookService hooks, CancellationToken ct) =>
        {
            if (!await db.Webhooks.AnyAsync(w => w.Id == id)) return Results.NotFound();
            // Delivers a "test" event to this webhook only and returns its status. The request's
            // cancellation token is passed on, so an aborted request stops the delivery.
            var status = await hooks.DeliverAsync("test", new { text = "Test delivery from the CRM" }, ct, onlyWebhookId: id);
            return Results.Ok(new { status });
        }).RequireAuthorization();
    }

    /// <summary>A webhook's URL must be http(s); Events is "*" or a comma list of known events; an
    /// empty secret gets a random one.</summary>
    private static void Check(Webhook w)
    {
        // The URL must parse as absolute and use the http or https scheme.
        if (!Uri.TryCreate(w.Url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https"))
            throw new ArgumentException("The webhook URL must be an http(s) address");
        w.Events = string.IsNullOrWhiteSpace(w.Events) ? "*" : w.Events.Trim();
        // Every comma-separated item is trimmed and checked against WebhookService.EventNames. All
        // unknown items are reported in one error; for example, "bogus" gives "Unknown webhook
        // event: bogus".
        var unknown = w.Events == "*" ? [] : w.Events.Split(',').Select(e => e.Trim()).Where(e => !WebhookService.EventNames.Contains(e)).ToArray();
        if (unknown.Length > 0) throw new ArgumentException("Unknown webhook event: " + string.Join(", ", unknown));
        // The generated secret is 48 lowercase hex characters from 24 random bytes.
        if (string.IsNullOrWhiteSpace(w.Secret)) w.Secret = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    }
}

/// <summary>Query string of GET /api/contacts.</summary>
public record ContactQuery(string? Search, string? Stage, string? Tag, string? Filter, string? Type, bool? UnreadOnly, int? Limit);
