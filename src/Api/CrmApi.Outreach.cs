/*
 * Registers the HTTP endpoints for stored files, follow-ups, message sequences, templates,
 * broadcasts and settings, each group under its own route prefix. Every handler gets a CrmDb from
 * dependency injection, plus StorageService or SettingsService where needed, and the other
 * parameters come from the route, query string or JSON body. Most handlers load an entity,
 * overwrite its fields or status string, and save. Some change or delete rows directly with
 * ExecuteUpdateAsync or ExecuteDeleteAsync, putting the status test in the same statement. Status
 * strings such as "pending", "sent", "draft" and "running" decide which transitions each endpoint
 * accepts.
 */
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Services;

namespace WaCrm.Api.Api;

public static partial class CrmApi
{
    /// <summary>
    /// Extension method on the route builder, so the host registers every route here with one call;
    /// the handlers are lambdas that hold no state between requests.
    /// </summary>
    public static void MapCrm(this IEndpointRouteBuilder app)
    {
        var files = app.MapGroup("/files");

        // Read: serve a stored document from disk
        files.MapGet("/{id:long}", async (long id, CrmDb db, StorageService storage, bool? inline) =>
        {
            // FindAsync returns null for an unknown id, which becomes 404.
            var d = await db.Documents.FindAsync(id);
            // With inline=true a type that ShowsInline allows is served without an attachment name,
            // so the browser may display it. Any other type or value, or none, sends it as a
            // named download.
            return d is null ? Results.NotFound()
                : Results.File(storage.FullPath(d.StoredPath), d.MimeType, inline == true && ShowsInline(d.MimeType) ? null : d.FileName);
        });

        // Delete: remove the file blob and the DB row
        files.MapDelete("/{id:long}", async (long id, CrmDb db, StorageService storage) =>
        {
            var d = await db.Documents.FindAsync(id);
            if (d is null) return Results.NotFound();
            db.Documents.Remove(d);
            await db.SaveChangesAsync();
            // The row is saved as removed before the file is touched, and any error from
            // File.Delete is swallowed, so a missing or locked file still yields 204 while a
            // failed save leaves the file in place.
            try { File.Delete(storage.FullPath(d.StoredPath)); } catch { /* already gone */ }
            return Results.NoContent();
        });

        var followUps = app.MapGroup("/follow-ups");

        followUps.MapGet("/", async (CrmDb db, string? status, long? contactId) =>
        {
            // Both filters are optional and combine with AND; an empty status string counts as no
            // filter.
            var q = db.FollowUps.Include(f => f.Contact).AsQueryable();
            if (!string.IsNullOrEmpty(status)) q = q.Where(f => f.Status == status);
            if (contactId is long cid) q = q.Where(f => f.ContactId == cid);
            // Pending first, then by due (overdue floats up)
            var rows = await q.OrderBy(f => f.Status == "pending" ? 0 : 1)
                .ThenBy(f => f.DueAt).Take(500).ToListAsync();
            // Projects to an anonymous object, and Contact is null when the row has no loaded
            // contact.
            return rows.Select(f => new { f.Id, f.ContactId,
                Contact = f.Contact is null ? null : Dto.Contact(f.Contact),
                f.DueAt, f.Message, f.DocumentId, f.UseAi, f.Note, f.Status,
                f.CancelOnReply, f.Origin, f.SequenceId, f.SequenceStep, f.SentAt, f.Error, f.CreatedAt });
        });

        followUps.MapPost("/", async (FollowUpInput r, CrmDb db) =>
        {
            // At least one content source is required: a message of whitespace only, UseAi false
            // and no DocumentId gives 400.
            if (string.IsNullOrWhiteSpace(r.Message) && !r.UseAi && r.DocumentId is null)
                return Results.BadRequest(new { error = "Write a message, attach a document or let AI write it" });
            // DueAt is stored in UTC; per DateTime.ToUniversalTime a value of unspecified kind is
            // treated as local time. CancelOnReply defaults to true and Origin marks the row as
            // created by hand.
            var f = new FollowUp { ContactId = r.ContactId, DueAt = r.DueAt.ToUniversalTime(),
                Message = r.Message ?? "", DocumentId = r.DocumentId, UseAi = r.UseAi, Note = r.Note,
                CancelOnReply = r.CancelOnReply ?? true, Origin = "manual" };
            db.FollowUps.Add(f);
            await db.SaveChangesAsync();
            return Results.Ok(new { f.Id });
        });

        // Edit; anything not yet sent goes back to pending
        followUps.MapPost("/{id:long}", async (long id, FollowUpInput r, CrmDb db) =>
        {
            var f = await db.FollowUps.FindAsync(id);
            if (f is null) return Results.NotFound();
            f.DueAt = r.DueAt.ToUniversalTime();
            f.Message = r.Message ?? ""; f.DocumentId = r.DocumentId; f.UseAi = r.UseAi; f.Note = r.Note;
            // Unlike create, a missing CancelOnReply keeps the stored value instead of resetting
            // it to true.
            f.CancelOnReply = r.CancelOnReply ?? f.CancelOnReply;
            // A sent follow-up keeps its status; any other status, including cancelled or failed,
            // becomes pending again with its error cleared.
            if (f.Status != "sent") { f.Status = "pending"; f.Error = null; }   // retry / reschedule
            await db.SaveChangesAsync();
            return Results.Ok(new { f.Id });
        });
        followUps.MapPost("/{id:long}/cancel", async (long id, CrmDb db) =>
        {
            // One UPDATE runs in the database without loading the row, and only a pending row
            // changes; the reply is 200 even when nothing matched.
            await db.FollowUps.Where(f => f.Id == id && f.Status == "pending")
                .ExecuteUpdateAsync(s => s.SetProperty(f => f.Status, "cancelled"));
            return Results.Ok();
        });
        followUps.MapPost("/{id:long}/resume", async (long id, CrmDb db) =>
        {
            // Any status except sent becomes pending with DueAt set to now, so the follow-up is
            // due at once.
            await db.FollowUps.Where(f => f.Id == id && f.Status != "sent")
                .ExecuteUpdateAsync(s => s.SetProperty(f => f.DueAt, DateTime.UtcNow)
                    .SetProperty(f => f.Status, "pending"));
            return Results.Ok();
        });

        var seq = app.MapGroup("/sequences");

        // Sequences are ordered by name; the query puts no order on the included steps.
        seq.MapGet("/", (CrmDb db) => db.Sequences.Include(s => s.Steps).OrderBy(s => s.Name).ToListAsync());

        seq.MapPost("/", async (Sequence s, CrmDb db) =>
        {
            // Ids are zeroed so the database assigns keys. Steps are renumbered in request order,
            // so three steps sent as Order 5, 9, 2 are stored as 1, 2, 3.
            s.Id = 0;
            var n = 1; foreach (var st in s.Steps) { st.Id = 0; st.Order = n++; }
            db.Sequences.Add(s);
            await db.SaveChangesAsync();
            return s;
        });

        seq.MapPost("/{id:long}", async (long id, Sequence s, CrmDb db) =>
        {
            var cur = await db.Sequences.Include(x => x.Steps).FirstOrDefaultAsync(x => x.Id == id);
            if (cur is null) return Results.NotFound();
            cur.Name = s.Name; cur.Enabled = s.Enabled; cur.StopOnReply = s.StopOnReply;
            // Editing replaces every step: the old rows are removed and new ones built with fresh
            // keys and Order 1..n, copying only DelayHours, Message, DocumentId and UseAi.
            db.SequenceSteps.RemoveRange(cur.Steps);
            var n = 1;
            cur.Steps = s.Steps.Select(st => new SequenceStep
            {
                Order = n++, DelayHours = st.DelayHours, Message = st.Message,
                DocumentId = st.DocumentId, UseAi = st.UseAi
            }).ToList();
            await db.SaveChangesAsync();
            return Results.Ok(cur);
        });

        seq.MapDelete("/{id:long}", async (long id, CrmDb db) =>
        {
            // Deletes in the database directly and answers 204 whether or not the id existed.
            await db.Sequences.Where(s => s.Id == id).ExecuteDeleteAsync();
            return Results.NoContent();
        });

        // Enroll the selected contacts into a sequence
        seq.MapPost("/{id:long}/enroll", async (long id, EnrollInput r, CrmDb db) =>
        {
            var added = 0;
            // Distinct means a repeated contact id is tried once. A contact counts as added when
            // EnrollAsync returns more than 0, and the one SaveChangesAsync after the loop saves
            // whatever the context tracks from all enrollments at once.
            foreach (var cid in r.ContactIds.Distinct())
                if (await SequenceService.EnrollAsync(db, cid, id) > 0) added++;
            await db.SaveChangesAsync();
            return new { added };
        });

        var tpl = app.MapGroup("/templates");
        // Templates are ordered by Category, then by Title within each category.
        tpl.MapGet("/", (CrmDb db) => db.Templates.OrderBy(t => t.Category).ThenBy(t => t.Title).ToListAsync());
        tpl.MapPost("/", async (Template t, CrmDb db) =>
        {
            // Zeroing Id makes the database assign a new key even if the body carried one.
            t.Id = 0; db.Templates.Add(t); await db.SaveChangesAsync(); return t;
        });
        tpl.MapPost("/{id:long}", async (long id, Template t, CrmDb db) =>
        {
            var cur = await db.Templates.FindAsync(id);
            if (cur is null) return Results.NotFound();
            // Only these four fields are copied; the stored Id is kept.
            cur.Title = t.Title; cur.Body = t.Body; cur.Category = t.Category; cur.Shortcut = t.Shortcut;
            await db.SaveChangesAsync();
            return Results.Ok(cur);
        });

        tpl.MapDelete("/{id:long}", async (long id, CrmDb db) =>
        {
            await db.Templates.Where(t => t.Id == id).ExecuteDeleteAsync();
            return Results.NoContent();
        });

        var bc = app.MapGroup("/broadcasts");

        // Newest broadcasts first.
        bc.MapGet("/", (CrmDb db) => db.Broadcasts.OrderByDescending(b => b.CreatedAt).ToListAsync());

        // How big is the audience right now?
        bc.MapPost("/preview", async (BroadcastInput r, CrmDb db) =>
            new { count = await Audience(db, r).CountAsync() });

        bc.MapPost("/", async (BroadcastInput r, CrmDb db) =>
        {
            // The audience is fixed now as a list of contact ids; later contact changes do not
            // alter who receives this broadcast.
            var ids = await Audience(db, r).Select(c => c.Id).ToListAsync();
            if (ids.Count == 0)
                return Results.BadRequest(new { error = "No recipients match (opted-out contacts and groups are excluded)" });
            // AccountId is optional and is checked only when given.
            if (r.AccountId is long acc && !await db.Accounts.AnyAsync(a => a.Id == acc))
                return Results.BadRequest(new { error = "Unknown WhatsApp number" });

            // Safety floors - the human-like pacing is the whole point
            const int floorMin = 5;
            // Pacing is clamped: with MinDelaySeconds 2 and MaxDelaySeconds 3 the stored delays
            // are 5 and 5. BatchSize and DailyCap can't go below 0, the batch pause can't go below
            // 1 minute, and OnlyEngaged defaults to true.
            var min = Math.Max(floorMin, r.MinDelaySeconds ?? 20);
            var b = new Broadcast
            {
                Name = r.Name, Message = r.Message, DocumentId = r.DocumentId,
                TagFilter = r.TagFilter, StageFilter = r.StageFilter, Total = ids.Count,
                MinDelaySeconds = min, MaxDelaySeconds = Math.Max(min, r.MaxDelaySeconds ?? 60),
                AccountId = r.AccountId, ScheduledAt = r.ScheduledAt?.ToUniversalTime(),
                BatchSize = Math.Max(0, r.BatchSize ?? 25), BatchPauseMinutes = Math.Max(1, r.BatchPauseMinutes ?? 10),
                DailyCap = Math.Max(0, r.DailyCap ?? 200), WindowStart = r.WindowStart, WindowEnd = r.WindowEnd,
                OnlyEngaged = r.OnlyEngaged ?? true
            };
            db.Broadcasts.Add(b);
            // The first save gives the broadcast its generated Id, which the recipient rows need
            // as their BroadcastId.
            await db.SaveChangesAsync();
            db.BroadcastRecipients.AddRange(ids.Select(id => new BroadcastRecipient
            { BroadcastId = b.Id, ContactId = id }));
            await db.SaveChangesAsync();
            return Results.Ok(b);
        });

        // The action comes from the route, and each case is guarded by the current status. For
        // example, "start" on a running broadcast falls to default and returns 400 "Cannot start a
        // running broadcast".
        bc.MapPost("/{id:long}/{action}", async (long id, string action, CrmDb db) =>
        {
            var b = await db.Broadcasts.FindAsync(id);
            if (b is null) return Results.NotFound();
            switch (action)
            {
                // When ScheduledAt is null the comparison is false, so the broadcast goes straight
                // to running, and StartedAt is set only the first time.
                case "start" when b.Status is "draft" or "paused":
                    // Scheduled sends wait for their time before the drip starts
                    if (b.ScheduledAt > DateTime.UtcNow) b.Status = "scheduled";
                    else { b.Status = "running"; b.StartedAt ??= DateTime.UtcNow; }
                    b.NextSendAt = null;   // resume pacing from now
                    break;
                case "pause" when b.Status is "running" or "scheduled":
                    b.Status = "paused"; break;
                // Any status except done can be cancelled, so a draft or scheduled broadcast can
                // be cancelled too.
                case "cancel" when b.Status != "done":
                    b.Status = "cancelled"; b.FinishedAt = DateTime.UtcNow; break;
                default:
                    return Results.BadRequest(new { error = $"Cannot {action} a {b.Status} broadcast" });
            }
            await db.SaveChangesAsync();
            return Results.Ok(b);
        });

        bc.MapGet("/{id:long}/recipients", async (long id, CrmDb db) =>
        {
            // Recipients come back in Id order, which is the order they were added at creation.
            var rows = await db.BroadcastRecipients.Include(r => r.Contact)
                .Where(r => r.BroadcastId == id).OrderBy(r => r.Id).ToListAsync();
            return rows.Select(r => new { r.Id, r.Status, r.SentAt, r.Error,
                Contact = Dto.Contact(r.Contact) });
        });

        bc.MapDelete("/{id:long}", async (long id, CrmDb db) =>
        {
            // A running broadcast is left in place, and the reply is still 204.
            if (await db.Broadcasts.AnyAsync(b => b.Id == id && b.Status == "running"))
                return Results.NoContent();
            // The broadcast delete re-checks the status so one that started in between is kept,
            // and its recipients go only once the broadcast itself is gone.
            if (await db.Broadcasts.Where(b => b.Id == id && b.Status != "running").ExecuteDeleteAsync() > 0)
                await db.BroadcastRecipients.Where(r => r.BroadcastId == id).ExecuteDeleteAsync();
            return Results.NoContent();
        });

        app.MapGet("/settings", async (SettingsService ss) =>
        {
            var settings = await ss.GetAsync();
            var aiKey = await ss.GetAiKeyAsync();
            // The AI key itself is never returned, only whether a non-blank one is stored.
            return new { settings, hasAiKey = !string.IsNullOrWhiteSpace(aiKey),
                stages = Stages.All, webhookEvents = WebhookService.EventNames };
        });
    }

    /// <summary>
    /// The uploaded types a browser displays without running script; HTML, SVG and the rest are
    /// only sent as downloads, so an upload can't run script on the app's origin.
    /// </summary>
    private static bool ShowsInline(string mime) =>
        (mime.StartsWith("image/") && !mime.StartsWith("image/svg")) || mime.StartsWith("video/")
        || mime.StartsWith("audio/") || mime.StartsWith("application/pdf");
}
