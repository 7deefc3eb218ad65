/*
 * Serves an API-key-authenticated HTTP interface under /ext/v1 for checking numbers, sending text
 * and file messages, creating, updating and reading contacts, and scheduling follow-ups. A filter
 * on the whole group reads the key from X-Api-Key or a Bearer header. It hashes the key, looks it
 * up across all tenants, and then runs the endpoint inside that key's tenant scope. Endpoints that
 * send, update or schedule first resolve or create the contact through EnsureContactAsync, and
 * FromAsync turns an optional sender into an account id. Phone parsing in every helper uses the
 * settings' DefaultCountryCode.
 */
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;
using WaCrm.Api.Services;

namespace WaCrm.Api.Api;

public static class ExternalApi
{
    /// <summary>
    /// Keys are matched only by this digest: the lowercase hex SHA-256 of the key's UTF-8 bytes,
    /// always 64 characters, compared with the stored KeyHash.
    /// </summary>
    public static string Hash(string raw) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw)));

    public static void Map(WebApplication app)
    {
        var g = app.MapGroup("/ext/v1").AddEndpointFilter(async (ctx, next) =>
        {
            var http = ctx.HttpContext;
            // X-Api-Key wins, and the Authorization header is read only when X-Api-Key is absent
            // or empty.
            var raw = http.Request.Headers["X-Api-Key"].ToString();
            if (string.IsNullOrEmpty(raw))
            {
                var auth = http.Request.Headers.Authorization.ToString();
                // "Bearer " is 7 characters, so the slice is the token. The prefix check is
                // case-sensitive, so "bearer x" leaves raw empty and gives a 401.
                if (auth.StartsWith("Bearer ")) raw = auth[7..];
            }
            if (string.IsNullOrEmpty(raw)) return Results.Json(new { error = "Missing X-Api-Key" }, statusCode: 401);

            var db = http.RequestServices.GetRequiredService<CrmDb>();
            var hash = Hash(raw);
            ApiKey? key;
            // The tenant is unknown until the key is found, so the lookup runs with a null scope,
            // and revoked keys are filtered out in the query itself.
            using (TenantScope.Use(null)) // lookup across tenants by hash
            {
                key = await db.ApiKeys.FirstOrDefaultAsync(k => k.KeyHash == hash && !k.Revoked);
                if (key is null) return Results.Json(new { error = "Invalid API key" }, statusCode: 401);
                var activeTenant = await db.Tenants.AnyAsync(t => t.Id == key.TenantId && t.Active);
                // A valid key for a disabled tenant returns 403 rather than 401, so a client can
                // tell a bad key from a disabled workspace.
                if (!activeTenant) return Results.Json(new { error = "This workspace is disabled" }, statusCode: 403);
                // LastUsedAt is saved on every authenticated call, before the endpoint runs.
                key.LastUsedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();
            }
            // The endpoint's queries run under the key's tenant, and the scope is disposed only
            // after the awaited result returns.
            using (TenantScope.Use(key.TenantId))
                return await next(ctx);
        });

        // ---------- STATUS ----------
        g.MapGet("/status", async (EngineManager engines, CrmDb db) =>
        {
            // Accounts without a running engine are still listed, as "Stopped" and not connected.
            var accs = await db.Accounts.OrderBy(a => a.Id).ToListAsync();
            var list = accs.Select(a =>
            {
                var s = engines.Find(a.Id)?.Snapshot();
                return s is null
                    ? new { id = a.Id, name = a.Name, phone = a.Phone, isDefault = a.IsDefault, status = "Stopped", connected = false }
                    : new { id = a.Id, name = a.Name, phone = a.Phone, isDefault = a.IsDefault, status = s.Status.ToString(), connected = s.Status == WaStatus.Ready };
            }).ToList();
            // The top-level flag is true when at least one account is Ready.
            return new { connected = list.Any(n => n.connected), accounts = list };
        });

        // ---------- CHECK NUMBER ----------
        g.MapGet("/check/{phone}", async (string phone, EngineManager engines, SettingsService ss) =>
        {
            var p = Phone.Normalize(phone, (await ss.GetAsync()).DefaultCountryCode);
            if (p is null) return Results.BadRequest(new { error = "Invalid phone" });
            // Passing no contact asks the manager for any usable engine, and when none is returned
            // the call throws WaNotReadyException with Stopped.
            var engine = engines.ForContact(null) ?? throw new WaNotReadyException(WaStatus.Stopped);
            return Results.Ok(new { phone = p, onWhatsApp = await engine.IsOnWhatsAppAsync(p) });
        });

        // ---------- SEND TEXT ----------
        g.MapPost("/messages/text", async (ExtTextInput r, CrmDb db, SettingsService ss, OutboxService outbox) =>
        {
            // The contact is created and saved before the send, so it persists even if the send
            // later throws.
            var c = await EnsureContactAsync(db, ss, r.To, r.Name, r.ExternalRef);
            var m = await outbox.SendAsync(new SendRequest
            {
                ContactId = c.Id, Text = r.Text, Origin = "api", AccountId = await FromAsync(db, ss, r.From),
            });
            return Results.Ok(new { id = m.Id, waId = m.WaMessageId, contactId = c.Id, status = m.Status });
        });

        // ---------- SEND FILE ----------
        g.MapPost("/messages/file", async (ExtFileInput r, CrmDb db, SettingsService ss, OutboxService outbox) =>
        {
            var c = await EnsureContactAsync(db, ss, r.To, r.Name, r.ExternalRef);
            // Convert.FromBase64String throws FormatException on malformed input.
            var bytes = Convert.FromBase64String(r.Base64);
            // AsDocument defaults to true, and when no MimeType is given it comes from the file
            // extension through Mime.
            var m = await outbox.SendAsync(new SendRequest
            {
                ContactId = c.Id, FileBytes = bytes, FileName = r.FileName,
                MimeType = r.MimeType ?? Mime(r.FileName), Text = r.Caption, AsDocument = r.AsDocument ?? true,
                Origin = "api", AccountId = await FromAsync(db, ss, r.From),
            });
            return Results.Ok(new { id = m.Id, waId = m.WaMessageId, contactId = c.Id, status = m.Status });
        });

        // ---------- SEND FILE (multipart) ----------
        g.MapPost("/messages/upload", async (HttpRequest req, CrmDb db, SettingsService ss, OutboxService outbox) =>
        {
            var f = await req.ReadFormAsync();
            var file = f.Files.FirstOrDefault();
            if (file is null) return Results.BadRequest(new { error = "No file" });
            var c = await EnsureContactAsync(db, ss, f["to"]!, f["name"], f["externalRef"]);
            // The whole upload is buffered in memory before sending.
            using var ms = new MemoryStream(); await file.CopyToAsync(ms);
            // AsDocument is true unless the field is exactly "false", so an absent field sends the
            // file as a document.
            var m = await outbox.SendAsync(new SendRequest
            {
                ContactId = c.Id, FileBytes = ms.ToArray(), FileName = file.FileName, MimeType = file.ContentType,
                Text = f["caption"], AsDocument = f["asDocument"] != "false",
                Origin = "api", AccountId = await FromAsync(db, ss, f["from"]),
            });
            return Results.Ok(new { id = m.Id, waId = m.WaMessageId, contactId = c.Id, status = m.Status });
        }).DisableAntiforgery();

        // ---------- CREATE / UPDATE ----------
        g.MapPost("/contacts", async (ExtContactInput r, CrmDb db, SettingsService ss, WebhookService hooks) =>
        {
            var c = await EnsureContactAsync(db, ss, r.Phone, r.Name, r.ExternalRef);
            // Only non-null fields overwrite. An unknown Stage is ignored without error, and Union
            // keeps the existing tags and drops duplicates, so ["a"] plus ["a","b"] gives
            // ["a","b"].
            if (r.Email is not null) c.Email = r.Email;
            if (r.Company is not null) c.Company = r.Company;
            if (r.Stage is not null && Stages.All.Contains(r.Stage)) c.Stage = r.Stage;
            if (r.Tags is not null) c.Tags = c.Tags.Union(r.Tags).ToList();
            if (r.DealValue is not null) c.DealValue = r.DealValue;
            if (r.Notes is not null) c.Notes = r.Notes;
            c.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            // The webhook fires only after the save succeeds.
            hooks.Publish("contact.updated", Dto.Contact(c));
            return Results.Ok(Dto.Contact(c));
        });

        // ---------- READ ----------
        g.MapGet("/contacts/{phoneOrRef}", async (string phoneOrRef, CrmDb db, SettingsService ss) =>
        {
            var c = await FindAsync(db, ss, phoneOrRef);
            return c is null ? Results.NotFound() : Results.Ok(Dto.Contact(c));
        });
        g.MapGet("/contacts/{phoneOrRef}/messages", async (string phoneOrRef, CrmDb db, SettingsService ss, int? take) =>
        {
            var c = await FindAsync(db, ss, phoneOrRef);
            if (c is null) return Results.NotFound();
            // The newest N messages are taken, with N defaulting to 50 and clamped to 1..500
            // (take=1000 gives 500), then reversed so the result is oldest first.
            var msgs = await db.Messages.Where(m => m.ContactId == c.Id).OrderByDescending(m => m.Timestamp)
                .Take(Math.Clamp(take ?? 50, 1, 500)).ToListAsync();
            msgs.Reverse();
            return Results.Ok(msgs.Select(Dto.Message));
        });

        // ---------- FOLLOW-UP ----------
        g.MapPost("/followups", async (ExtFollowUpInput r, CrmDb db, SettingsService ss) =>
        {
            var c = await EnsureContactAsync(db, ss, r.To, r.Name, r.ExternalRef);
            // DueAt is stored in UTC, Message defaults to an empty string, and API follow-ups are
            // never cancelled by a reply.
            var fu = new FollowUp
            {
                ContactId = c.Id, DueAt = r.DueAt.ToUniversalTime(),
                Message = r.Message ?? "", UseAi = r.UseAi ?? false,
                Note = r.Note, Origin = "api", CancelOnReply = false,
            };
            db.FollowUps.Add(fu); await db.SaveChangesAsync();
            return Results.Ok(new { id = fu.Id, contactId = c.Id });
        });
    }

    // ---------- helpers ----------

    private static async Task<long?> FromAsync(CrmDb db, SettingsService ss, string? from)
    {
        // Blank gives null. A numeric string matching an existing account id is used as that id;
        // otherwise the value is treated as a phone number. For example "3" with account 3 present
        // gives 3, and an unmatched number throws ArgumentException.
        if (string.IsNullOrWhiteSpace(from)) return null;
        if (long.TryParse(from, out var id) && await db.Accounts.AnyAsync(a => a.Id == id)) return id;
        var p = Phone.Normalize(from, (await ss.GetAsync()).DefaultCountryCode);
        var acc = await db.Accounts.FirstOrDefaultAsync(a => a.Phone == p);
        return acc?.Id ?? throw new ArgumentException($"Unknown sending number '{from}'");
    }
    private static async Task<Contact?> FindAsync(CrmDb db, SettingsService ss, string phoneOrRef)
    {
        // An ExternalRef match wins over the phone match, so a reference that looks like a number
        // resolves to the contact holding that reference.
        var byRef = await db.Contacts.FirstOrDefaultAsync(c => c.ExternalRef == phoneOrRef);
        if (byRef is not null) return byRef;
        var p = Phone.Normalize(phoneOrRef, (await ss.GetAsync()).DefaultCountryCode);
        return p is null ? null : await db.Contacts.FirstOrDefaultAsync(c => c.Phone == p);
    }
    /// <summary>
    /// Lookup order is the explicit externalRef, then `to` read as a reference, then `to`
    /// normalized as a phone, and a new Contact with Source "api" is created only when all three
    /// miss. Name is filled only when empty and never overwritten, and every path saves before
    /// returning.
    /// </summary>
    private static async Task<Contact> EnsureContactAsync(CrmDb db, SettingsService ss, string to, string? name, string? externalRef)
    {
        var s = await ss.GetAsync();
        Contact? c = null;
        if (!string.IsNullOrWhiteSpace(externalRef))
            c = await db.Contacts.FirstOrDefaultAsync(x => x.ExternalRef == externalRef);
        // allow passing the customer code as `to`
        c ??= await db.Contacts.FirstOrDefaultAsync(x => x.ExternalRef == to);
        // A contact found by reference but lacking a phone takes its phone from `to` when that
        // normalizes.
        if (c is not null && c.Phone is null) { var pr = Phone.Normalize(to, s.DefaultCountryCode); if (pr is not null) c.Phone = pr; }
        if (c is not null)
        {
            if (!string.IsNullOrWhiteSpace(name) && c.Name is null) c.Name = name.Trim();
            await db.SaveChangesAsync();
            return c;
        }
        // A `to` that matches no reference and is not a valid phone throws ArgumentException.
        var phone = Phone.Normalize(to, s.DefaultCountryCode)
            ?? throw new ArgumentException($"'{to}' is not a phone number or a known customer code (externalRef)");
        c = await db.Contacts.FirstOrDefaultAsync(x => x.Phone == phone);
        if (c is null) { c = new Contact { Phone = phone, Source = "api" }; db.Contacts.Add(c); }
        if (!string.IsNullOrWhiteSpace(name) && c.Name is null) c.Name = name.Trim();
        // A phone-matched contact gets the given externalRef, replacing any reference it already
        // had.
        if (!string.IsNullOrWhiteSpace(externalRef)) c.ExternalRef = externalRef;
        await db.SaveChangesAsync();
        return c!;
    }
    /// <summary>
    /// The extension is lowercased, so "Report.PDF" maps to application/pdf, and any unlisted
    /// extension gives application/octet-stream.
    /// </summary>
    private static string Mime(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf", ".jpg" or ".jpeg" => "image/jpeg", ".png" => "image/png",
        ".webp" => "image/webp", ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".csv" => "text/csv", ".txt" => "text/plain", ".mp4" => "video/mp4",
        _ => "application/octet-stream",
    };
}
