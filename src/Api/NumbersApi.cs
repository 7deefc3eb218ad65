/*
 * Exposes HTTP routes that manage WhatsApp accounts stored through CrmDb, drive their engines,
 * export WhatsApp data as CSV and import group members as CRM contacts. After every account
 * create, update or delete, the handler saves and then calls EngineManager.LoadAsync so the
 * running engines match the table. Routes that take an account id act on that number, while the
 * id-less ones use the default engine. Export and import routes resolve their engine through
 * Ready, which throws WaNotReadyException unless the engine is ready. CSV bodies are built with
 * Row and Esc and returned by Csv.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;
using WaCrm.Api.Services;

namespace WaCrm.Api.Api;

/// <summary>Routes for every account (the multi-number edition). The original single-number
/// endpoints keep working unchanged; these take an account id.</summary>
public static class NumbersApi
{
    /// <summary>
    /// Default colours are handed out round-robin by the current account count, so with 9 existing
    /// accounts 9 % 8 = 1 picks the second entry.
    /// </summary>
    private static readonly string[] Palette =
        ["#128C7E", "#2563EB", "#9333EA", "#EA580C", "#DB2777", "#0891B2", "#65A30D", "#B45309"];

    /// <summary>
    /// Nine columns whose order must match the cells AppendMember passes to Row.
    /// </summary>
    private const string MemberHeader =
        "group,name,profile_name,phone,whatsapp_id,admin,saved_in_phone,business,number_hidden\n";

    public static void Map(RouteGroupBuilder api)
    {
        api.MapGet("/wa/accounts", async (CrmDb db, EngineManager engines) =>
        {
            // The default account sorts first, since true orders above false when descending, and
            // the rest follow by id.
            var accounts = await db.Accounts.OrderByDescending(a => a.IsDefault).ThenBy(a => a.Id).ToListAsync();
            // A rolling 24-hour window, not the calendar day, even though the result is reported
            // as sentToday.
            var since = DateTime.UtcNow.AddHours(-24);
            // Counts outgoing messages per account in the database, leaving out those whose Origin
            // is "phone" and those with no account.
            var sent = await db.Messages
                .Where(m => m.FromMe && m.Origin != "phone" && m.Timestamp >= since && m.AccountId != null)
                .GroupBy(m => m.AccountId).Select(g => new { id = g.Key, n = g.Count() }).ToListAsync();
            // Accounts with no sent messages report 0, and status is null when the engine manager
            // has no engine for the id.
            return accounts.Select(a => new
            {
                a.Id, a.Name, a.Phone, a.PushName, a.IsDefault, a.Enabled, a.DailyLimit, a.Color,
                a.LastReadyAt, a.CreatedAt,
                sentToday = sent.FirstOrDefault(x => x.id == a.Id)?.n ?? 0,
                status = engines.Find(a.Id)?.Snapshot(),
            });
        });

        api.MapPost("/wa/accounts", async (AccountInput r, CrmDb db, EngineManager engines) =>
        {
            // The plan's limit on the number of numbers.
            var count = await db.Accounts.CountAsync();
            // With no current tenant the lookup uses id 1; if no tenant row is found, no number
            // limit is applied.
            var tenant = await db.Tenants.FindAsync(TenantScope.Current ?? 1L);
            if (tenant != null && count >= tenant.MaxNumbers)
                return Results.Json(new { error = $"Your plan allows {tenant.MaxNumbers} WhatsApp number(s)." }, statusCode: 409);

            // The name defaults to the next ordinal (two existing accounts give "Number 3"), the
            // session key is "n" plus 12 lowercase hex characters from 6 random bytes, negative
            // limits clamp to 0 and only the first account becomes default.
            var account = new WaAccount
            {
                Name = string.IsNullOrWhiteSpace(r.Name) ? $"Number {count + 1}" : r.Name.Trim(),
                SessionKey = "n" + Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)),
                Color = r.Color ?? Palette[count % Palette.Length],
                DailyLimit = Math.Max(0, r.DailyLimit ?? 0),
                IsDefault = count == 0,
            };
            db.Accounts.Add(account);
            await db.SaveChangesAsync();
            // Runs after the save so the engine manager reloads with the new row present.
            await engines.LoadAsync();
            return Results.Ok(account);
        });

        api.MapPut("/wa/accounts/{id:long}", async (long id, AccountInput r, CrmDb db, EngineManager engines) =>
        {
            // Partial update: null fields leave the stored values alone, and IsDefault false does
            // not clear an existing default.
            var account = await db.Accounts.FindAsync(id);
            if (account == null) return Results.NotFound();
            if (!string.IsNullOrWhiteSpace(r.Name)) account.Name = r.Name.Trim();
            if (r.Color != null) account.Color = r.Color;
            if (r.DailyLimit is { } d) account.DailyLimit = Math.Max(0, d);
            if (r.Enabled is { } en) account.Enabled = en;
            if (r.IsDefault == true)
            {
                // Exactly one default at a time.
                await db.Accounts.Where(x => x.Id != id).ExecuteUpdateAsync(u => u.SetProperty(x => x.IsDefault, false));
                account.IsDefault = true;
            }
            await db.SaveChangesAsync();
            await engines.LoadAsync();
            return Results.Ok(account);
        });

        api.MapDelete("/wa/accounts/{id:long}", async (long id, CrmDb db, EngineManager engines) =>
        {
            var account = await db.Accounts.FindAsync(id);
            if (account == null) return Results.NotFound();
            var count = await db.Accounts.CountAsync();
            // With one account left, deletion is refused.
            if (count == 1) return Results.BadRequest(new { error = "Keep at least one number. Log it out instead." });

            // The engine is removed before the row is deleted and the engines reloaded.
            await engines.RemoveAsync(id);
            db.Accounts.Remove(account);
            if (account.IsDefault)
            {
                // The lowest remaining id becomes default; count is at least 2 here, so another
                // row exists.
                var next = await db.Accounts.Where(x => x.Id != id).OrderBy(x => x.Id).FirstAsync();
                next.IsDefault = true;
            }
            // Keep the chat history, but release the contacts.
            await db.Contacts.Where(c => c.AccountId == id).ExecuteUpdateAsync(u => u.SetProperty(c => c.AccountId, (long?)null));
            await db.SaveChangesAsync();
            await engines.LoadAsync();
            return Results.NoContent();
        });

        // The optional pairing phone is normalised with the default country code before it is
        // passed to StartAsync.
        api.MapPost("/wa/accounts/{id:long}/start", async (long id, EngineManager engines, SettingsService ss, StartWaRequest r) =>
        {
            var engine = engines.Get(id);
            await engine.StartAsync(await PairPhoneAsync(ss, r));
            return engine.Snapshot();
        });
        api.MapPost("/wa/accounts/{id:long}/stop", async (long id, EngineManager engines) =>
        {
            var engine = engines.Get(id);
            await engine.StopAsync();
            return engine.Snapshot();
        });
        api.MapPost("/wa/accounts/{id:long}/logout", async (long id, EngineManager engines) =>
        {
            var engine = engines.Get(id);
            await engine.LogoutAsync();
            return engine.Snapshot();
        });

        // The same operations without an id — they target the default number.
        api.MapGet("/wa/status", (EngineManager engines) => engines.Default?.Snapshot());
        api.MapPost("/wa/start", async (EngineManager engines, SettingsService ss, StartWaRequest r) =>
        {
            // With no default engine the call fails as if the number were stopped.
            var engine = engines.Default ?? throw new WaNotReadyException(WaStatus.Stopped);
            await engine.StartAsync(await PairPhoneAsync(ss, r));
            return engine.Snapshot();
        });
        api.MapPost("/wa/stop", async (EngineManager engines) =>
        {
            var engine = engines.Default ?? throw new WaNotReadyException(WaStatus.Stopped);
            await engine.StopAsync();
            return engine.Snapshot();
        });
        api.MapPost("/wa/logout", async (EngineManager engines) =>
        {
            var engine = engines.Default ?? throw new WaNotReadyException(WaStatus.Stopped);
            await engine.LogoutAsync();
            return engine.Snapshot();
        });

        api.MapGet("/wa/check/{phone}", async (string phone, EngineManager engines, SettingsService ss) =>
        {
            var s = await ss.GetAsync();
            // If normalisation returns null, the raw path value is checked as given.
            var cleaned = Phone.Normalize(phone, s.DefaultCountryCode) ?? phone;
            var engine = engines.ForContact(null) ?? throw new WaNotReadyException(WaStatus.Stopped);
            return new { phone = cleaned, exists = await engine.IsOnWhatsAppAsync(cleaned) };
        });

        // --- Groups & exports ----------------------------------------------------

        api.MapGet("/wa/groups", async (long? accountId, EngineManager engines) =>
            (await Ready(engines, accountId).GetGroupsAsync()).OrderBy(g => g.Name));

        api.MapGet("/wa/groups/members", async (string groupId, long? accountId, EngineManager engines) =>
        {
            var members = await Ready(engines, accountId).GetGroupMembersAsync(groupId);
            // A null member list means the group is unknown or left, and becomes a 404.
            return members is null
                ? Results.NotFound(new { error = "Group not found or you are no longer a member" })
                : Results.Ok(members);
        });

        api.MapGet("/wa/export/group.csv", async (string groupId, long? accountId, EngineManager engines) =>
        {
            var engine = Ready(engines, accountId);
            var group = (await engine.GetGroupsAsync()).FirstOrDefault(g => g.Id == groupId);
            // An unknown group still yields a file holding only the header row, named from the
            // "members" fallback.
            var members = await engine.GetGroupMembersAsync(groupId) ?? [];

            var sb = new StringBuilder(MemberHeader);
            foreach (var m in members) AppendMember(sb, group?.Name, m);
            return Csv(sb, "group-" + Slug(group?.Name ?? "members"));
        });

        api.MapGet("/wa/export/all-groups.csv", async (long? accountId, EngineManager engines) =>
        {
            var engine = Ready(engines, accountId);
            var sb = new StringBuilder(MemberHeader);
            // Groups are fetched one after another, with one member request per group, all written
            // into a single file.
            foreach (var g in (await engine.GetGroupsAsync()).OrderBy(o => o.Name))
            {
                var members = await engine.GetGroupMembersAsync(g.Id) ?? [];
                foreach (var m in members) AppendMember(sb, g.Name, m);
            }
            return Csv(sb, "all-group-members");
        });

        api.MapGet("/wa/export/chats.csv", async (long? accountId, EngineManager engines) =>
        {
            var engine = Ready(engines, accountId);
            var sb = new StringBuilder("name,phone,whatsapp_id,type,unread,archived,last_message_at\n");
            // Up to 5000 chats, newest first; T is Unix seconds, and 0 leaves the timestamp cell
            // empty. A chat with no phone gets one derived from its id.
            foreach (var c in (await engine.GetChatsAsync(5000)).OrderByDescending(c => c.T))
                sb.AppendLine(Row(c.Name, Plus(c.Phone ?? Phone.FromChatId(c.Id)), c.Id,
                    c.IsGroup ? "group" : "person", c.Unread.ToString(),
                    c.Archived ? "yes" : "", c.T > 0 ? DateTimeOffset.FromUnixTimeSeconds(c.T).ToString("yyyy-MM-dd HH:mm") : ""));
            return Csv(sb, "chats");
        });

        api.MapGet("/wa/export/contacts.csv", async (long? accountId, bool? savedOnly, EngineManager engines) =>
        {
            var engine = Ready(engines, accountId);
            var sb = new StringBuilder("name,profile_name,business_name,phone,whatsapp_id,saved_in_phone,business\n");
            // savedOnly=true keeps only contacts marked as the user's own; sorting uses Name,
            // falling back to PushName.
            foreach (var c in (await engine.GetContactsAsync())
                         .Where(c => savedOnly != true || c.IsMyContact)
                         .OrderBy(c => c.Name ?? c.PushName))
                sb.AppendLine(Row(c.Name, c.PushName, c.VerifiedName,
                    Plus(c.Phone == null ? null : Phone.FromChatId(c.Phone) ?? c.Phone),
                    c.Id, c.IsMyContact ? "yes" : "", c.IsBusiness ? "yes" : ""));
            return Csv(sb, savedOnly == true ? "saved-contacts" : "all-contacts");
        });

        // --- Import into the CRM ------------------------------------------------

        api.MapPost("/wa/groups/import", async (GroupImportInput r, CrmDb db, EngineManager engines, SettingsService ss) =>
        {
            var s = await ss.GetAsync();
            var engine = Ready(engines, r.AccountId);
            var group = (await engine.GetGroupsAsync()).FirstOrDefault(g => g.Id == r.GroupId);
            // Unlike the member listing route, a missing group here throws instead of returning a
            // 404.
            var members = await engine.GetGroupMembersAsync(r.GroupId) ?? throw new KeyNotFoundException("Group not found");

            // Without a tag, "group: " plus the group name (or its id if the name is unknown) is
            // used, and any tag is cut to 60 characters.
            var tag = string.IsNullOrWhiteSpace(r.Tag) ? "group: " + (group?.Name ?? r.GroupId) : r.Tag.Trim();
            if (tag.Length > 60) tag = tag[..60];

            int added = 0, updated = 0, hidden = 0;
            // Skips the user's own entry and, when IncludeAdminsOnly is true, every non-admin.
            foreach (var m in members.Where(m => !m.IsMe && (r.IncludeAdminsOnly != true || m.IsAdmin)))
            {
                var phone = Phone.Normalize(m.Phone, s.DefaultCountryCode);
                if (phone == null) { hidden++; continue; } // JID says "not a phone number"

                // Matches existing contacts on the normalised phone, one query per member; new
                // contacts go to the account the import ran on.
                var contact = await db.Contacts.FirstOrDefaultAsync(x => x.Phone == phone);
                if (contact == null)
                {
                    contact = new Contact { Phone = phone, Source = "group", AccountId = engine.AccountId };
                    db.Contacts.Add(contact);
                    added++;
                }
                else updated++;

                // Existing names are kept; group data only fills fields that are still null.
                contact.Name ??= m.Name;
                if (!string.IsNullOrWhiteSpace(m.PushName)) contact.PushName ??= m.PushName;
                // Appends the tag only when it is missing, so repeated imports do not duplicate
                // it.
                if (!contact.Tags.Contains(tag)) contact.Tags = [.. contact.Tags, tag];
                // The stage is applied only when it is a known stage and the contact is still at
                // "New".
                if (!string.IsNullOrWhiteSpace(r.Stage) && Stages.All.Contains(r.Stage) && contact.Stage == "New")
                    contact.Stage = r.Stage;
                contact.UpdatedAt = DateTime.UtcNow;
            }
            // A single save at the end stores every added and updated contact at once.
            await db.SaveChangesAsync();
            return Results.Ok(new { added, updated, hidden, tag });
        });
    }

    // --- Helpers -----------------------------------------------------------

    private static void AppendMember(StringBuilder sb, string? group, WaGroupMember m) =>
        sb.AppendLine(Row(group, m.Name, m.PushName, Plus(m.Phone), m.Id,
            m.IsSuperAdmin ? "owner" : m.IsAdmin ? "admin" : "",
            m.IsMyContact ? "yes" : "", m.IsBusiness ? "yes" : "", m.Phone == null ? "yes" : ""));

    /// <summary>Account-specific if given, else the default number.</summary>
    private static WaEngine Ready(EngineManager engines, long? accountId)
    {
        // An explicit id selects that account; otherwise ForContact(null) picks the engine. A
        // missing engine reports Stopped.
        var engine = accountId is { } id ? engines.Get(id) : engines.ForContact(null);
        return engine != null && engine.IsReady
            ? engine
            : throw new WaNotReadyException(engine?.Status ?? WaStatus.Stopped);
    }

    private static async Task<string?> PairPhoneAsync(SettingsService ss, StartWaRequest r)
    {
        // Tolerates a null request body as well as a blank phone, which both start without
        // pairing.
        if (string.IsNullOrWhiteSpace(r?.PairPhone)) return null;
        var s = await ss.GetAsync();
        return Phone.Normalize(r.PairPhone, s.DefaultCountryCode);
    }

    /// <summary>
    /// Turns "447700900123" into "+447700900123"; null or empty stays null so the cell is blank.
    /// </summary>
    private static string? Plus(string? digits) => string.IsNullOrEmpty(digits) ? null : "+" + digits;

    private static string Slug(string s)
    {
        // Every non-alphanumeric character becomes '-', then edge dashes are trimmed: "Sales
        // Team!" gives "Sales-Team". The result is capped at 40 characters, and "export" is used
        // when nothing is left.
        var slug = new string(s.Select(ch => char.IsLetterOrDigit(ch) ? ch : '-').ToArray()).Trim('-');
        return slug.Length > 0 ? slug[..Math.Min(40, slug.Length)] : "export";
    }

    /// <summary>
    /// Cells are escaped one by one and joined with commas; null cells become empty.
    /// </summary>
    private static string Row(params string?[] cells) => string.Join(',', cells.Select(Esc));

    private static string Esc(string? v)
    {
        if (string.IsNullOrEmpty(v)) return "";
        // Cells that start with '-', '=', '@', or '+' followed by anything but digits get a
        // leading apostrophe, so "+447700" stays while "+SUM(1)" becomes "'+SUM(1)".
        if (v[0] is '-' or '=' or '@' || (v[0] == '+' && !v.Skip(1).All(char.IsDigit))) v = "'" + v;
        // Cells containing a comma, quote or newline are quoted with inner quotes doubled, so
        // a"b,c becomes "a""b,c".
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    /// <summary>
    /// Prepends the UTF-8 byte order mark, and names the file with the local time as yyyyMMdd-HHmm
    /// after the given name.
    /// </summary>
    private static IResult Csv(StringBuilder sb, string name) =>
        Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(),
            "text/csv; charset=utf-8", $"{name}-{DateTime.Now:yyyyMMdd-HHmm}.csv");
}
