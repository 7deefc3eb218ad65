/*
 * Turns engine events into CRM records. A "ready" event refreshes the account and starts a
 * background sync of chats and contacts. Inbound messages go through contact upsert, storage,
 * follow-up cancellation, webhooks, notifications, media download and automation. Messages sent
 * from the phone are stored after a delay, and "ack" and "revoked" events update messages already
 * stored. Each handler opens its own DI scope and database context, and the static
 * UpsertContactAsync and StoreAsync only stage changes, leaving SaveChangesAsync to their caller.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;

namespace WaCrm.Api.Services;

public class IngestService(EngineManager wa, IServiceScopeFactory scopes,
    SettingsService settings, Notifier notify, WebhookService hooks,
    OutboxService outbox, AutomationService automation, StorageService storage,
    ILogger<IngestService> log) : BackgroundService
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Account ids with a sync in progress; the byte value is unused, and TryAdd failing makes a
    /// second concurrent sync for the same account return at once.
    /// </summary>
    readonly ConcurrentDictionary<long, byte> _syncing = new();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Subscribed once at startup; the notification task is discarded, so its failures are not
        // observed here.
        wa.StatusChanged += s => _ = notify.Status(s, wa.TenantOf(s.AccountId));

        // Events are handled one at a time in arrival order; awaited handlers delay the next
        // event, so slow work (sync, own messages, media) is pushed to Task.Run instead.
        await foreach (var ev in wa.Events.ReadAllAsync(ct))
        {
            using var _t = TenantScope.Use(wa.TenantOf(ev.AccountId));
            try
            {
            switch (ev.Type)
            {
                case "ready":
                    await OnNumberReadyAsync(ev.AccountId, ct);
                    _ = Task.Run(() => SyncAsync(ev.AccountId, ct), ct);
                    break;
                case "message":
                    // Messages without an id or chat id are dropped.
                    var m = JsonSerializer.Deserialize<WaMessage>(ev.Json, Json);
                    if (m?.Id == null || m.ChatId == null) break;
                    // Own messages wait 2.5 s in HandleOwnAsync, so they run off the loop and
                    // catch their own exceptions because nothing awaits them.
                    if (m.FromMe) _ = Task.Run(async () =>
                    {
                        try { await HandleOwnAsync(ev.AccountId, m, ct); }
                        catch (Exception ex) when (!ct.IsCancellationRequested) { log.LogError(ex, "Failed to store own message {Id}", m.Id); }
                    }, ct);
                    else await HandleInboundAsync(ev.AccountId, m, ct);
                    break;
                case "ack":
                    await HandleAckAsync(ev.Json, ct);
                    break;
                case "revoked":
                    await HandleRevokedAsync(ev.Json, ct);
                    break;
            }
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogError(ex, "Failed to process {Type} event", ev.Type);
            }
        }
    }

    /// Create or find the contact for a chat id.
    public static async Task<(Contact contact, bool created)> UpsertContactAsync(
        CrmDb db, string chatId, string? phone, string? pushName, string defaultCc, CancellationToken ct)
    {
        // The phone comes from the given value or the chat id and may still come out null, in
        // which case only the chat id lookup can match.
        phone = Phone.Normalize(phone ?? Phone.FromChatId(chatId), defaultCc);
        // Lookup order: exact chat id first, then by phone with contacts lacking a WaId sorted
        // first.
        var c = await db.Contacts.FirstOrDefaultAsync(x => x.WaId == chatId, ct);
        if (c == null && phone != null)
        {
            // Same number might already exist under an @lid chat id (or vice-versa).
            c = await db.Contacts.Where(x => x.Phone == phone).OrderBy(x => x.WaId == null ? 0 : 1).FirstOrDefaultAsync(ct);
            if (c is { WaId: not null } && c.WaId != chatId) { if (chatId.EndsWith("@c.us")) c.WaId = chatId; }
            else if (c != null) c.WaId = chatId;
        }
        var created = false;
        if (c == null)
        {
            // New contacts keep Id 0 until the caller saves; the created flag lets callers publish
            // contact.created.
            c = new Contact { WaId = chatId, Phone = phone, IsGroup = chatId.EndsWith("@g.us"), Source = "whatsapp" };
            db.Contacts.Add(c);
            created = true;
        }
        // Phone is only filled when missing; the push name is only replaced by a non-blank value.
        if (c.Phone == null && phone != null) c.Phone = phone;
        if (!string.IsNullOrWhiteSpace(pushName) && c.PushName != pushName) c.PushName = pushName;
        return (c, created);
    }

    /// <summary>
    /// Copies the engine's phone and push name onto the account, keeping stored values when the
    /// engine reports null; returns quietly if the engine or account is gone.
    /// </summary>
    async Task OnNumberReadyAsync(long accountId, CancellationToken ct)
    {
        var eng = wa.Find(accountId);
        if (eng == null) return;
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var acct = await db.Accounts.FirstOrDefaultAsync(x => x.Id == accountId, ct);
        if (acct == null) return;
        var snap = eng.Snapshot();
        acct.Phone = eng.MyPhone ?? acct.Phone;
        acct.PushName = snap.Me?.PushName ?? acct.PushName;
        acct.LastReadyAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    /// Pull chats + contacts from WhatsApp into the CRM on connect.
    async Task SyncAsync(long accountId, CancellationToken ct)
    {
        if (!_syncing.TryAdd(accountId, 0)) return;
        try
        {
            var eng = wa.Find(accountId);
            if (eng == null) return;
            var s = await settings.GetAsync();
            var chats = await eng.GetChatsAsync();
            // When contact sync is off, an empty array makes the second loop a no-op.
            var contacts = s.SyncContactsOnConnect ? await eng.GetContactsAsync() : [];

            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
            var created = 0;
            foreach (var ch in chats)
            {
                // Each upsert queries the database, so saving after every chat is what lets later
                // chats or contacts with the same number find this one instead of creating a
                // duplicate.
                var (c, isNew) = await UpsertContactAsync(db, ch.Id, ch.Phone, null, s.DefaultCountryCode, ct);
                if (isNew) created++;
                c.AccountId ??= accountId;
                // Group names always follow the chat; other contacts only take the chat name when
                // they have none.
                if (ch.IsGroup && ch.Name != null) c.Name = ch.Name;
                else c.Name ??= ch.Name;
                c.UnreadCount = ch.Unread;
                // Times are Unix seconds, zero means absent, and stored values only move forward:
                // a stored time later than the incoming one is kept.
                if (ch.T > 0) { var v = DateTimeOffset.FromUnixTimeSeconds(ch.T).UtcDateTime; if (c.LastMessageAt == null || v > c.LastMessageAt) c.LastMessageAt = v; }
                if (ch.LastIn > 0) { var v = DateTimeOffset.FromUnixTimeSeconds(ch.LastIn).UtcDateTime; if (c.LastInboundAt == null || v > c.LastInboundAt) c.LastInboundAt = v; }
                if (ch.LastOut > 0) { var v = DateTimeOffset.FromUnixTimeSeconds(ch.LastOut).UtcDateTime; if (c.LastOutboundAt == null || v > c.LastOutboundAt) c.LastOutboundAt = v; }
                await db.SaveChangesAsync(ct);
            }
            // Only entries flagged IsMyContact are imported; names are filled only if empty, while
            // IsBusiness is overwritten.
            foreach (var wc in contacts.Where(x => x.IsMyContact))
            {
                var (c, isNew) = await UpsertContactAsync(db, wc.Id, wc.Phone, wc.PushName, s.DefaultCountryCode, ct);
                if (isNew) created++;
                if (!string.IsNullOrWhiteSpace(wc.Name)) c.Name ??= wc.Name;
                c.IsBusiness = wc.IsBusiness;
                await db.SaveChangesAsync(ct);
            }
            log.LogInformation("Synced {Chats} chats, {Contacts} contacts, {New} new",
                chats.Length, contacts.Length, created);
            await notify.Toast("info", $"WhatsApp synced: {chats.Length} chats, {created} new contacts");
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogWarning(ex, "Sync failed");
        }
        finally
        {
            // Runs on every exit, including early returns and failures, so a later ready event can
            // sync this account again.
            _syncing.TryRemove(accountId, out _);
        }
    }

    /// Also stores the older messages a contact's history brings in (POST /api/contacts/{id}/history).
    public static async Task<Message?> StoreAsync(CrmDb db, long accountId, Contact c, WaMessage m, string origin, CancellationToken ct)
    {
        // Returns null for an already stored engine id, which callers treat as a duplicate. The
        // contact must already be saved because its Id becomes the foreign key.
        if (await db.Messages.AnyAsync(x => x.WaMessageId == m.Id, ct)) return null;
        var msg = new Message
        {
            WaMessageId = m.Id!, ContactId = c.Id, AccountId = accountId,
            FromMe = m.FromMe, Body = m.Body ?? "", Type = m.Type,
            HasMedia = m.HasMedia, MimeType = m.MimeType, FileName = m.FileName,
            Ack = m.Ack, Timestamp = DateTimeOffset.FromUnixTimeSeconds(m.T).UtcDateTime,
            Origin = origin, AuthorPhone = m.AuthorPhone ?? Phone.FromChatId(m.Author),
            QuotedWaId = m.QuotedId,
        };
        // Location messages get a map link built from the coordinates as their body.
        if (m.Type == "location" && m.Lat != null) msg.Body = $"https://maps.google.com/?q={m.Lat},{m.Lng}";
        db.Messages.Add(msg);
        // The contact's last-message time and preview are set from this message; nothing is saved
        // until the caller does.
        c.LastMessageAt = msg.Timestamp;
        c.LastMessagePreview = OutboxService.Preview(msg);
        c.UpdatedAt = DateTime.UtcNow;
        return msg;
    }

    async Task HandleInboundAsync(long accountId, WaMessage m, CancellationToken ct)
    {
        var s = await settings.GetAsync();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        // Group messages pass no notify name because the sender is not the chat itself.
        var (c, created) = await UpsertContactAsync(db, m.ChatId!, m.ChatPhone, m.IsGroup ? null : m.NotifyName,
            s.DefaultCountryCode, ct);
        // Saves a new contact first so StoreAsync gets a real ContactId.
        if (created) await db.SaveChangesAsync(ct);

        var msg = await StoreAsync(db, accountId, c, m, "contact", ct);
        if (msg == null) return; // duplicate
        // The contact is reassigned to the receiving account on every inbound message, unlike the
        // ??= used in sync and own messages.
        c.AccountId = accountId;
        c.LastInboundAt = msg.Timestamp;
        c.UnreadCount++;
        // Customer replied: cancel pending follow-ups that opted out of replies
        var cancelled = await db.FollowUps
            .Where(f => f.ContactId == c.Id && f.Status == "pending" && f.CancelOnReply)
            .ExecuteUpdateAsync(u => u.SetProperty(f => f.Status, "cancelled")
                                      .SetProperty(f => f.Error, "Customer replied"), ct);
        await db.SaveChangesAsync(ct);

        // Webhooks and notifications fire after saving so the DTOs carry database ids.
        if (created) hooks.Publish("contact.created", Dto.Contact(c));
        hooks.Publish("message.received", new { message = Dto.Message(msg), contact = Dto.Contact(c) });
        await notify.Message(msg, c);
        if (cancelled > 0)
            await notify.Toast("info", $"{cancelled} follow-up(s) for {c.DisplayName} cancelled: they replied", c.Id);

        // Media download runs off the loop and updates the saved message row by its Id.
        if (msg.HasMedia && s.SaveIncomingMedia)
            _ = Task.Run(() => SaveMediaAsync(accountId, msg.Id, m.Id!, ct), ct);

        automation.OnInbound(c.Id, msg.Id);
    }

    /// Messages sent FROM the phone as well, so the inbox mirrors the mobile app.
    async Task HandleOwnAsync(long accountId, WaMessage m, CancellationToken ct)
    {
        // The 2500 ms delay lets the outbox store a CRM-sent message first, so the checks below
        // skip it.
        await Task.Delay(2500, ct); // give our own send call a chance to store it first
        var s = await settings.GetAsync();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        if (await db.Messages.AnyAsync(x => x.WaMessageId == m.Id, ct)) return;
        // Also skips when the outbox reports a send to this chat still in progress.
        if (outbox.IsOwnSend(m.ChatId)) return; // our own CRM/status send that just hasn't been saved yet
        var (c, _) = await UpsertContactAsync(db, m.ChatId!, m.ChatPhone, null, s.DefaultCountryCode, ct);
        // Id 0 means the contact was just created and must be saved before StoreAsync.
        if (c.Id == 0) await db.SaveChangesAsync(ct);
        c.AccountId ??= accountId;
        var msg = await StoreAsync(db, accountId, c, m, "phone", ct);
        if (msg == null) return;
        c.LastOutboundAt = msg.Timestamp;
        c.UnreadCount = 0;
        // With a setting of 30, the bot is paused until 30 minutes from now; zero or less leaves
        // the pause untouched.
        if (s.HumanTakeoverMinutes > 0)
            c.BotPausedUntil = DateTime.UtcNow.AddMinutes(s.HumanTakeoverMinutes);
        await db.SaveChangesAsync(ct);
        await notify.Message(msg, c);
    }

    async Task SaveMediaAsync(long accountId, long messageId, string waId, CancellationToken ct)
    {
        try
        {
            var eng = wa.Find(accountId);
            // Downloads only through a ready engine; an empty payload is ignored.
            if (eng == null || !eng.IsReady) return;
            var media = await eng.DownloadMediaAsync(waId);
            if (media == null || string.IsNullOrEmpty(media.Data)) return;
            var bytes = Convert.FromBase64String(media.Data);
            // Without a file name, the last "_" segment of the message id plus an extension is
            // used: id "a_b_C1" with image/jpeg gives "C1.jpg".
            var name = media.FileName ?? (waId.Split('_').Last() + Ext(media.MimeType));
            var path = await storage.SaveAsync(bytes, name, "media");
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
            // Updates the row directly without loading the entity.
            await db.Messages.Where(x => x.Id == messageId)
                .ExecuteUpdateAsync(u => u.SetProperty(x => x.MediaPath, path)
                                          .SetProperty(x => x.MimeType, media.MimeType), ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogWarning(ex, "Could not download media for {Id}", waId);
        }
    }

    /// <summary>
    /// Maps known MIME types to file extensions; null or unknown types give an empty string, so the
    /// file gets no extension.
    /// </summary>
    public static string Ext(string? mime) => mime switch
    {
        "image/jpeg" => ".jpg", "image/png" => ".png", "image/webp" => ".webp",
        "video/mp4" => ".mp4", "audio/ogg" or "audio/ogg; codecs=opus" => ".ogg",
        "audio/mpeg" => ".mp3", "application/pdf" => ".pdf", _ => "",
    };

    async Task HandleAckAsync(string json, CancellationToken ct)
    {
        // A payload missing "id" or "ack" throws, and the event loop logs it.
        using var doc = JsonDocument.Parse(json);
        var id = doc.RootElement.GetProperty("id").GetString();
        var ack = doc.RootElement.GetProperty("ack").GetInt32();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var msg = await db.Messages.FirstOrDefaultAsync(x => x.WaMessageId == id, ct);
        // Acks only increase: with 3 stored, an incoming 2 is ignored, as are unknown ids.
        if (msg == null || ack <= msg.Ack) return; // keep the highest seen
        msg.Ack = ack;
        await db.SaveChangesAsync(ct);
        await notify.Ack(msg.Id, msg.ContactId, ack);
        hooks.Publish("message.ack", new { id = msg.Id, waId = id, contactId = msg.ContactId, ack });
    }

    async Task HandleRevokedAsync(string json, CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(json);
        var id = doc.RootElement.GetProperty("id").GetString();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        // The contact is loaded with the message because the notification needs it; only the type
        // changes and the body is kept.
        var msg = await db.Messages.Include(x => x.Contact).FirstOrDefaultAsync(x => x.WaMessageId == id, ct);
        if (msg == null) return;
        msg.Type = "revoked";
        await db.SaveChangesAsync(ct);
        await notify.Message(msg, msg.Contact);
    }
}
