/*
 * Contact endpoints and helpers for the CRM API. The code builds filtered contact queries for
 * lists and broadcast audiences, copies partial input onto tracked contacts, and splits and
 * escapes CSV fields. The Handlers methods load a contact by id, change it through Apply or direct
 * field sets, and save. Only after saving do they publish webhook events and call the notifier, so
 * listeners see the stored state.
 */
using Microsoft.EntityFrameworkCore;
using System.Text;
using WaCrm.Api.Data;
using WaCrm.Api.Services;

namespace WaCrm.Api.Api;

public static partial class CrmApi
{
    // ---- query ---------------------------------------------------------------
    public static IQueryable<Contact> Query(CrmDb db, string? search, string? stage, string? tag, string? filter)
    {
        IQueryable<Contact> q = db.Contacts.AsQueryable();
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The % wrappers make ILike a case-insensitive substring match. The digits are pulled
            // from the raw search, so "+1 (555)" becomes "1555". With fewer than three digits, the
            // phone test is skipped.
            var s = "%" + search.Trim() + "%";
            var digits = new string(search.Where(char.IsDigit).ToArray());
            // Null columns are coalesced to "", so a contact with a null field can still match on
            // its other fields.
            q = q.Where(c => EF.Functions.ILike(c.Name ?? "", s)
                          || EF.Functions.ILike(c.PushName ?? "", s)
                          || EF.Functions.ILike(c.Email ?? "", s)
                          || EF.Functions.ILike(c.Company ?? "", s)
                          || EF.Functions.ILike(c.Notes ?? "", s)
                          || EF.Functions.ILike(c.ExternalRef ?? "", s)
                          || (digits.Length >= 3 && (c.Phone ?? "").Contains(digits)));
        }
        if (!string.IsNullOrWhiteSpace(stage)) q = q.Where(c => c.Stage == stage);
        // This is an exact match against one element of the Tags list, not a substring match.
        if (!string.IsNullOrWhiteSpace(tag)) q = q.Where(c => c.Tags.Contains(tag));
        // A null or unknown filter leaves the query unchanged. "awaiting" means the newest inbound
        // message is later than the last outbound one, or nothing was ever sent.
        q = filter switch
        {
            "unread" => q.Where(c => c.UnreadCount > 0),
            "awaiting" => q.Where(c => c.LastInboundAt != null && (c.LastOutboundAt == null || c.LastInboundAt > c.LastOutboundAt)),
            "paused" => q.Where(c => c.BotPaused || c.BotPausedUntil > DateTime.UtcNow),
            "groups" => q.Where(c => c.IsGroup),
            "chats" => q.Where(c => c.LastMessageAt != null),
            "people" => q.Where(c => !c.IsGroup),
            _ => q,
        };
        return q;
    }

    private static IQueryable<Contact> Audience(CrmDb db, BroadcastInput r)
    {
        // The base audience is non-group contacts that have not opted out and have a phone number
        // or a WaId. Every branch below keeps these limits.
        var q = db.Contacts.Where(c => !c.IsGroup && !c.OptOut && (c.Phone != null || c.WaId != null));
        // Explicit ids take precedence, and the tag, stage and engagement filters are then
        // ignored.
        if (r.ContactIds is { Count: > 0 }) return q.Where(c => r.ContactIds.Contains(c.Id));
        if (!string.IsNullOrWhiteSpace(r.TagFilter)) q = q.Where(c => c.Tags.Contains(r.TagFilter!));
        if (!string.IsNullOrWhiteSpace(r.StageFilter)) q = q.Where(c => c.Stage == r.StageFilter);
        // A null OnlyEngaged counts as true, so only an explicit false includes contacts that
        // never wrote in.
        if (r.OnlyEngaged != false) q = q.Where(c => c.LastInboundAt != null);
        return q;
    }

    // ---- mapping -------------------------------------------------------------
    private static void Apply(Contact c, ContactInput r, AppSettings s)
    {
        // A null input field means "leave unchanged". A whitespace-only name clears the stored
        // name to null.
        if (r.Name != null) c.Name = string.IsNullOrWhiteSpace(r.Name) ? null : r.Name.Trim();
        if (r.Phone != null)
        {
            var p = Phone.Normalize(r.Phone, s.DefaultCountryCode);
            if (p != c.Phone)
            {
                c.Phone = p;
                // When the phone number changes, a WaId ending in "@c.us" is dropped. WaIds in
                // other forms are kept.
                if (c.WaId != null && c.WaId.EndsWith("@c.us")) c.WaId = null;
            }
        }
        if (r.Email != null) c.Email = r.Email.Trim();
        if (r.Company != null) c.Company = r.Company.Trim();
        // A stage outside Stages.All is ignored silently, without an error.
        if (r.Stage != null && Stages.All.Contains(r.Stage)) c.Stage = r.Stage;
        // Tags are trimmed, empty ones are dropped and duplicates removed, so [" a", "a", ""]
        // becomes ["a"].
        if (r.Tags != null) c.Tags = r.Tags.Select(t => t.Trim()).Where(t => t.Length > 0).Distinct().ToList();
        if (r.DealValue.HasValue) c.DealValue = r.DealValue;
        if (r.Notes != null) c.Notes = r.Notes;
        if (r.ExternalRef != null) c.ExternalRef = r.ExternalRef;
        if (r.OptOut is { } o) c.OptOut = o;
        if (r.AssignedTo != null) c.AssignedTo = r.AssignedTo;
        // UpdatedAt is bumped even when the input changes nothing.
        c.UpdatedAt = DateTime.UtcNow;
    }

    // ---- CSV -----------------------------------------------------------------
    private static List<string> Csv(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        var quoted = false;
        // Parses one line only. Doubled quotes inside quotes give one quote, so a,"b,""c""" yields
        // ["a", b,"c"].
        for (int i = 0; i < line.Length; i++)
        {
            var ch = line[i];
            if (quoted)
            {
                if (ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else sb.Append(ch);
            }
            else if (ch == '"') quoted = true;
            else if (ch == ',') { fields.Add(sb.ToString()); sb.Clear(); }
            else sb.Append(ch);
        }
        // The last field is added after the loop. A trailing comma therefore gives an empty final
        // field, and an empty line gives one empty field.
        fields.Add(sb.ToString());
        return fields;
    }

    private static string Esc(string? v)
    {
        v ??= "";
        // Values with a comma, quote or newline are wrapped in quotes with inner quotes doubled.
        // Csv reverses this for single-line values.
        return v.Contains(',') || v.Contains('"') || v.Contains('\n') ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }

    private static int ColumnIndex(string[] names, ref CsvHeader header)
    {
        // Returns the first header position that matches any of the names, or -1 if none match.
        return header.head.FindIndex(h => names.Contains(h));
    }

    /// <summary>State of the CSV import's column lookup: the header row's names.</summary>
    private struct CsvHeader
    {
        public List<string> head;
    }

    private sealed class Handlers
    {
        public static readonly Handlers Instance = new();

        internal async Task<IResult> GetContact(long id, CrmDb db)
        {
            var c = await db.Contacts.FindAsync(id);
            return c == null ? Results.NotFound() : Results.Ok(Dto.Contact(c));
        }

        internal async Task<IResult> UpdateContact(long id, ContactInput r, CrmDb db, SettingsService ss, WebhookService hooks, Notifier notify)
        {
            var c = await db.Contacts.FindAsync(id);
            if (c == null) return Results.NotFound();
            var s = await ss.GetAsync();
            // The stage is captured before Apply, so a stage change can be detected afterwards.
            string old = c.Stage;
            Apply(c, r, s);
            await db.SaveChangesAsync();
            hooks.Publish("contact.updated", Dto.Contact(c));
            // The activity row and the lead.stage_changed event happen only when the stage
            // actually changed, which costs a second save.
            if (old != c.Stage)
            {
                db.Activities.Add(new Activity
                {
                    ContactId = c.Id,
                    Kind = "stage",
                    Text = "Stage " + old + " → " + c.Stage
                });
                await db.SaveChangesAsync();
                hooks.Publish("lead.stage_changed", new
                {
                    contact = Dto.Contact(c),
                    from = old,
                    to = c.Stage
                });
            }

            await notify.ContactChanged(c);
            return Results.Ok(Dto.Contact(c));
        }

        internal async Task<IResult> DeleteContact(long id, CrmDb db)
        {
            // Deletes in the database without loading the entity. NoContent is returned even when
            // no row matched.
            await db.Contacts.Where(c => c.Id == id).ExecuteDeleteAsync();
            return Results.NoContent();
        }

        internal async Task<IResult> SetBotPaused(long id, BotInput r, CrmDb db, Notifier notify)
        {
            var c = await db.Contacts.FindAsync(id);
            if (c == null) return Results.NotFound();
            c.BotPaused = r.Paused;
            // Unpausing also clears BotPausedUntil, because the "paused" filter counts a future
            // BotPausedUntil as paused. Pausing leaves BotPausedUntil as it is.
            if (!r.Paused)
            {
                c.BotPausedUntil = null;
            }

            await db.SaveChangesAsync();
            await notify.ContactChanged(c);
            return Results.Ok(Dto.Contact(c));
        }

        internal async Task<LeadInsight> Analyze(long id, AutomationService auto)
        {
            return await auto.AnalyzeAsync(id);
        }
    }
}
