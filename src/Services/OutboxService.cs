/*
 * Sends one outbound WhatsApp message for a contact and records it. SendAsync checks the licence,
 * loads settings, contact and limits in its own scope, and picks an engine. It then enforces a
 * rolling 24-hour cap, resolves the chat id and gathers any attachment before sending. It saves a
 * Message row, or adopts the row the engine already echoed, updates the contact's summary fields,
 * then notifies and publishes a webhook. _inFlight marks each chat from just before sending until
 * after saving, so IsOwnSend can recognise the echo. A failed send is still saved and notified,
 * then rethrown.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;

namespace WaCrm.Api.Services;

/// <summary>
/// At least one of Text, DocumentId or FileBytes must be set; when DocumentId is set, its stored
/// file replaces any FileBytes.
/// </summary>
public record SendRequest
{
    public long ContactId { get; init; }
    public string? Text { get; init; }
    public long? DocumentId { get; init; }
    public byte[]? FileBytes { get; init; }
    public string? FileName { get; init; }
    public string? MimeType { get; init; }
    public bool AsDocument { get; init; }
    public string Origin { get; init; } = "agent";
    public string? QuotedWaId { get; init; }
    /// <summary>
    /// Takes effect only when the global SimulateTyping setting is also on.
    /// </summary>
    public bool SimulateTyping { get; init; } = true;
    public long? AccountId { get; init; }
}

/// <summary>Validates, rate-limits, sends and records outbound messages + ACK tracking.</summary>
public class OutboxService(
    EngineManager engines, LicenseService license, IServiceScopeFactory scopes,
    SettingsService settings, Notifier notify, WebhookService hooks, StorageService storage,
    ILogger<OutboxService> log)
{
    /// <summary>
    /// Maps each chat id to the UTC start of its current send; IsOwnSend treats an entry as live
    /// for three minutes.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _inFlight = new();

    /// <summary>True for the app's own in-flight WhatsApp sends.</summary>
    public bool IsOwnSend(string chatId) =>
        _inFlight.TryGetValue(chatId, out var t) && DateTime.UtcNow - t < TimeSpan.FromMinutes(3);

    public async Task<Message> SendAsync(SendRequest r, CancellationToken ct = default)
    {
        await license.EnsureCanSendAsync();
        var s = await settings.GetAsync();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var contact = await db.Contacts.FirstOrDefaultAsync(x => x.Id == r.ContactId, ct) ?? throw new KeyNotFoundException("Contact not found");
        // Checked after the contact lookup, so a missing contact is reported first.
        if (string.IsNullOrWhiteSpace(r.Text) && r.DocumentId is null && r.FileBytes is null) throw new ArgumentException("Nothing to send");

        // An explicit AccountId wins; otherwise the engine follows the contact's own account.
        var wa = r.AccountId is { } accId ? engines.Get(accId) : engines.ForContact(contact.AccountId);
        if (wa is null) throw new WaNotReadyException(WaStatus.Stopped);
        if (!wa.IsReady) throw new WaNotReadyException(wa.Status);

        // Daily send limit per number (account setting, falling back to the global one) so a
        // provisioned number can't exceed its allowance.
        var account = await db.Accounts.AsNoTracking().FirstOrDefaultAsync(a => a.Id == wa.AccountId, ct);
        // Example: account DailyLimit 0 and global limit 500 give 500; a tenant MaxDailyMessages
        // of 200 then lowers it to 200.
        var limit = account is { DailyLimit: > 0 } ? account.DailyLimit : s.DailySendLimit;
        var tenant = await db.Tenants.FindAsync(new object[] { contact.TenantId }, ct);
        if (tenant is not null) limit = Math.Min(limit, tenant.MaxDailyMessages);
        var since = DateTime.UtcNow.AddHours(-24);
        // A rolling window, not a calendar day; failed sends count too, since they are saved as
        // FromMe rows, while "phone" rows are excluded.
        var sentToday = await db.Messages.CountAsync(m => m.FromMe && m.Origin != "phone" && m.AccountId == wa.AccountId && m.Timestamp >= since, ct);
        // With a limit of 200 and 200 already counted, the 201st send is refused.
        if (sentToday >= limit) throw new InvalidOperationException(
            $"Daily send limit reached for {account?.Name ?? "this number"} ({limit} in 24 h). Change it in Settings.");

        if (contact.WaId is null)
        {
            var phone = contact.Phone ?? throw new InvalidOperationException("Contact has no phone number");
            // The tracked contact keeps this id and it is saved at the end even if the send fails.
            contact.WaId = await wa.ResolveChatIdAsync(phone);
        }
        var chatId = contact.WaId;

        byte[]? bytes = r.FileBytes;
        var fileName = r.FileName;
        var mime = r.MimeType;
        string? storedRel = null;
        Document? doc = null;
        if (r.DocumentId is { } docId)
        {
            doc = await db.Documents.FirstOrDefaultAsync(d => d.Id == docId, ct) ?? throw new KeyNotFoundException("Document not found");
            bytes = await File.ReadAllBytesAsync(storage.FullPath(doc.StoredPath), ct);
            fileName = doc.FileName;
            mime = doc.MimeType;
            storedRel = doc.StoredPath;
        }
        else if (bytes is not null)
        {
            // A fresh upload is stored before sending, so the failed row still points at the file.
            storedRel = await storage.SaveAsync(bytes, fileName ?? "file", "media");
        }

        // Type example: bytes with mime "image/png" give "image", or "document" when AsDocument is
        // set.
        var msg = new Message
        {
            ContactId = contact.Id, AccountId = wa.AccountId, FromMe = true,
            Body = r.Text ?? "", Origin = r.Origin, Status = "sending",
            Type = bytes is null ? "chat" : r.AsDocument ? "document" : MediaKind(mime),
            HasMedia = bytes is not null, FileName = fileName, MimeType = mime,
            MediaPath = storedRel, QuotedWaId = r.QuotedWaId, Timestamp = DateTime.UtcNow,
        };

        // Marked before typing starts so an echo arriving mid-send is recognised; started is kept
        // for the conditional removal below.
        var started = _inFlight[chatId] = DateTime.UtcNow;
        try
        {
            if (r.SimulateTyping && s.SimulateTyping)
            {
                await wa.TypingAsync(chatId, true);
                // 45 ms per character clamped to 1.2–6 s: 60 characters give 2700 ms, no text
                // gives 900 then 1200, and 200 characters cap at 6000. Cancellation here is caught
                // below as a failed send.
                var ms = Math.Clamp((r.Text?.Length ?? 20) * 45, 1200, 6000);
                await Task.Delay(ms, ct);
                await wa.TypingAsync(chatId, false);
            }

            WaMessage res;
            if (bytes is null)
                res = await wa.SendTextAsync(chatId, r.Text!, r.QuotedWaId);
            else
                res = await wa.SendFileAsync(chatId, bytes, mime ?? "application/octet-stream", fileName ?? "file", r.Text, r.AsDocument);

            msg.WaMessageId = res.Id;
            // Negative acks reported on success are stored as 0, since -1 marks failure below.
            msg.Ack = Math.Max(res.Ack, 0);
            msg.Status = "sent";
            // The engine's own type overrides the mime-based guess.
            if (!string.IsNullOrEmpty(res.Type) && res.Type != "chat") msg.Type = res.Type;
            // Counted only on success; the tracked document is saved with everything else.
            if (doc is not null) doc.SendCount++;
        }
        catch (Exception ex)
        {
            msg.Status = "failed";
            msg.Ack = -1;
            msg.Error = ex.Message;
            log.LogWarning(ex, "send to {Chat} failed", chatId);
        }

        // The engine may record this same message when whatsapp-web echoes it, before our call
        // above returns. If that row already exists it becomes this send's row, so the WhatsApp id
        // is stored once and its acks still match.
        var echoed = msg.WaMessageId is null ? null : await db.Messages.FirstOrDefaultAsync(m => m.WaMessageId == msg.WaMessageId, ct);
        if (echoed is null) db.Messages.Add(msg);
        else { echoed.Origin = msg.Origin; echoed.Status = msg.Status; echoed.MediaPath ??= msg.MediaPath; msg = echoed; }
        // The first account to message the contact sticks.
        contact.AccountId = contact.AccountId ?? wa.AccountId;
        contact.LastMessageAt = msg.Timestamp;
        contact.LastOutboundAt = msg.Timestamp;
        contact.LastMessagePreview = Preview(msg);
        contact.UnreadCount = 0;
        // Only a successful send advances a "New" contact.
        if (contact.Stage == "New" && msg.Status == "sent") contact.Stage = "Contacted";
        contact.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        // Cleared only after saving, and only while it is still this send's mark, so a later send
        // to the same chat keeps its own; if saving throws, the entry lingers until it is older
        // than three minutes.
        _inFlight.TryRemove(KeyValuePair.Create(chatId, started));

        // Runs for failed sends too, before the exception is raised.
        await notify.Message(msg, contact);
        if (msg.Status == "failed") throw new InvalidOperationException(msg.Error);
        // Webhook subscribers only hear about successful sends.
        hooks.Publish("message.sent", new { message = Dto.Message(msg), contact = Dto.Contact(contact) });
        return msg;
    }

    /// <summary>
    /// Example: an "image" with body "hi" gives "📷 hi"; anything longer than 280 characters is cut
    /// to its first 280.
    /// </summary>
    public static string Preview(Message m)
    {
        var s = m.Type switch
        {
            "chat" => m.Body,
            "image" => "📷 " + m.Body,
            "video" => "🎬 " + m.Body,
            "document" => "📄 " + (m.FileName ?? m.Body),
            "audio" or "ptt" => "🎤 Voice message",
            "sticker" => "Sticker",
            "location" => "📍 Location",
            "revoked" => "Message deleted",
            _ => m.Body,
        };
        return s.Length > 280 ? s[..280] : s;
    }

    /// <summary>
    /// Matches on the mime prefix only; null or any other type falls back to "document".
    /// </summary>
    public static string MediaKind(string? mime) =>
        mime?.StartsWith("image/") == true ? "image" :
        mime?.StartsWith("video/") == true ? "video" :
        mime?.StartsWith("audio/") == true ? "audio" : "document";
}
