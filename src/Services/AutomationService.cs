using Microsoft.EntityFrameworkCore;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;

namespace WaCrm.Api.Services;

/// <summary>
/// What happens when a customer writes: auto-reply rules, the AI answer, opt-outs and
/// per-contact analysis. Keeping this in one place means the rules editor's "Test rule" and the
/// real thing can never disagree.
/// </summary>
public class AutomationService(IServiceScopeFactory scopes, SettingsService settings, AiService ai,
    Lazy<OutboxService> outbox, Notifier notify, WebhookService hooks,
    EngineManager wa, ILogger<AutomationService> log)
{
    /// <summary>Per-contact debounce: only the latest inbound message in a burst gets a reply.</summary>
    private readonly ConcurrentDictionary<long, long> _latest = new();
    private readonly ConcurrentDictionary<long, SemaphoreSlim> _locks = new();
    private readonly ConcurrentDictionary<long, DateTime> _lastScored = new();

    public void OnInbound(long contactId, long messageId)
    {
        // Record this message as the newest for the contact before the delayed task starts. The
        // task compares against this value after its pause.
        _latest[contactId] = messageId;
        _ = Task.Run(async () =>
        {
            try
            {
                var s = await settings.GetAsync();
                // A short human-looking pause so replies don't land the same millisecond (and so a
                // burst of messages gets one answer to the whole thought).
                var min = Math.Max(1, s.ReplyDelayMinSeconds);
                var max = Math.Max(min, s.ReplyDelayMaxSeconds);
                // Random.Next has an exclusive upper bound, hence max + 1. With min 2 and max 5
                // the pause is 2 to 5 whole seconds. Min is raised to at least 1, and max is never
                // below min.
                await Task.Delay(TimeSpan.FromSeconds(Random.Shared.Next(min, max + 1)));
                // Debounce check. Only the handler whose message is still the newest for this
                // contact goes on. Three bubbles in a row start three handlers, and only the third
                // one replies.
                if (!_latest.TryGetValue(contactId, out var latest) || latest != messageId)
                    return; // a newer message arrived; that handler will answer for all of them
                // One semaphore per contact serialises processing. A handler that passed the
                // debounce cannot overlap another one still sending for the same contact.
                // Semaphores are kept for the life of the service.
                var gate = _locks.GetOrAdd(contactId, _ => new SemaphoreSlim(1, 1));
                await gate.WaitAsync();
                try { await ProcessAsync(contactId); }
                finally { gate.Release(); }
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Automation failed for contact {Id}", contactId);
                await notify.Toast("error", "Auto-reply failed: " + ex.Message, contactId);
            }
        });
    }

    private async Task ProcessAsync(long contactId)
    {
        var s = await settings.GetAsync();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var c = await db.Contacts.FirstAsync(x => x.Id == contactId);
        var history = await db.Messages.Where(m => m.ContactId == contactId)
            .OrderByDescending(m => m.Timestamp).Take(30).ToListAsync();
        history.Reverse();
        // The customer's latest thought may be several bubbles ("اهلا"/"حاب اشترك اليوم" — that's
        // how a lot of Arabic speakers write), so judge the whole run of messages.
        var latest = history.AsEnumerable().Reverse().TakeWhile(m => !m.FromMe).Reverse().ToList();
        if (latest.Count == 0) return;
        var text = string.Join("\n", latest.Select(m => m.Body)).Trim();

        // "Stop"-style opt-outs short-circuit everything — including AI.
        var said = NormalizeText(text).TrimEnd('?', '!', '.', '؟', ' ');
        if (Split(s.OptOutKeywords).Any(k => said == NormalizeText(k)))
        {
            c.OptOut = true;
            // Opting out cancels every pending follow-up in one SQL update, outside the change
            // tracker, before the contact change is saved.
            await db.FollowUps.Where(f => f.ContactId == c.Id && f.Status == "pending")
                .ExecuteUpdateAsync(u => u.SetProperty(f => f.Status, "cancelled").SetProperty(f => f.Error, "Opted out"));
            await db.SaveChangesAsync();
            await notify.ContactChanged(c);
            if (!string.IsNullOrWhiteSpace(s.OptOutReply))
                await outbox.Value.SendAsync(new SendRequest
                {
                    ContactId = c.Id,
                    Text = s.OptOutReply,
                    Origin = "rule"
                });
            return;
        }
        // Coming back: if they say they're here, they're here.
        if (c.OptOut && said == "start")
        {
            c.OptOut = false;
            await db.SaveChangesAsync(); await notify.ContactChanged(c);
        }

        // Auto-replies need the global switch, a ready session for the contact's account, no
        // manual or timed pause, and group permission when the chat is a group.
        var canAuto = s.AutoReplyEnabled
                      && (wa.ForContact(c.AccountId)?.IsReady ?? false)
                      && !c.BotPaused && (c.BotPausedUntil == null || c.BotPausedUntil <= DateTime.UtcNow)
                      && (!c.IsGroup || s.ReplyInGroups);
        // Reply budget: stops a loop between two bots, or a bot arguing with a flood.
        if (canAuto)
        {
            var hourAgo = DateTime.UtcNow.AddHours(-1);
            // Only rule and AI messages count toward the hourly budget. Manual replies never use
            // it up.
            var sentThisHour = await db.Messages.CountAsync(m =>
                m.ContactId == c.Id && m.FromMe
                && (m.Origin == "rule" || m.Origin == "ai") && m.Timestamp > hourAgo);
            if (sentThisHour >= s.MaxAutoRepliesPerHour)
            {
                log.LogInformation("Auto-reply limit reached for {Contact}", c.DisplayName);
                canAuto = false;
            }
        }

        if (canAuto)
        {
            // The first matching rule wins. The AI answers only when no rule fired.
            var ruleAnswered = await TryRulesAsync(db, c, text, history, s);
            if (!ruleAnswered && s.AiEnabled && s.AiAutoReply)
                await AiReplyAsync(db, c, history, s, null);
        }

        // Lead scoring runs off the conversation too (debounced per contact).
        if (s.AiEnabled && s.AiLeadScoring && !c.IsGroup
            && (!_lastScored.TryGetValue(c.Id, out var last) || DateTime.UtcNow - last > TimeSpan.FromMinutes(10)))
        {
            _lastScored[c.Id] = DateTime.UtcNow;
            // A missing AI configuration is silently ignored. Any other failure is only logged,
            // because the reply has already gone out.
            try { await AnalyzeAsync(c.Id); } catch (AiNotConfiguredException) { }
            catch (Exception ex) { log.LogWarning(ex, "Lead scoring failed"); }
        }
    }

    // ---------------- Rules ----------------

    public static IEnumerable<string> Split(string? s)
        => (s ?? "").Split(new[] { ',', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(x => x.Length > 0);

    /// <summary>Evaluate one rule against a message — used by rule saving's "test" button and replies.</summary>
    public static bool Matches(AutoReplyRule r, string text, bool isFirstMessage, bool withinHours)
    {
        switch (r.MatchType)
        {
            case "welcome": return isFirstMessage;
            case "away": return !withinHours;
            case "any": return true;
            case "regex":
                // Keywords is used as a pattern with a 200 ms timeout. An invalid pattern or a
                // timeout counts as no match instead of failing the handler.
                try { return Regex.IsMatch(text, r.Keywords, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200)); }
                catch { return false; }
            case "exact":
            {
                // Unlike the opt-out check, the Arabic comma is also stripped here.
                var whole = NormalizeText(text).TrimEnd('?', '!', '.', '؟', '،', ' ');
                return Split(r.Keywords).Any(k => whole == NormalizeText(k));
            }
            default: // contains
            {
                var norm = NormalizeText(text);
                // Arabic words carry attached prefixes, so Arabic keywords match anywhere in the
                // text; other scripts must start at a word boundary so "hi" doesn't fire on "this".
                return Split(r.Keywords).Select(NormalizeText).Where(k => k.Length > 0).Any(k =>
                    HasArabic(k)
                        ? norm.Contains(k, StringComparison.Ordinal)
                        : Regex.IsMatch(norm, @"(?<![\p{L}\p{N}])" + Regex.Escape(k), RegexOptions.None,
                            TimeSpan.FromMilliseconds(200)));
            }
        }
    }

    private static bool HasArabic(string s) => s.Any(ch => ch is >= '\u0600' and <= '\u06FF');

    /// <summary>
    /// Fold the letter clusters Arabic spelling variation lives in, so a keyword matches however
    /// the customer typed it (اهلا/اهلآ, إبحث/ابحث, معي/معى all land the same way). Lowercases
    /// for Latin scripts too.
    /// </summary>
    public static string NormalizeText(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var ch in s.Trim().ToLowerInvariant())
        {
            // Harakat, superscript alef and tatweel are dropped outright, so the result can be
            // shorter than the input.
            if (ch is >= '\u064B' and <= '\u065F' or '\u0670' or '\u0640') continue; // tashkeel, tatweel
            b.Append(ch switch
            {
                'آ' or 'أ' or 'إ' or '\u0671' => 'ا',
                'ى' => 'ي',
                'ة' => 'ه',
                'ؤ' => 'و',
                'ئ' => 'ي',
                _ => ch
            });
        }
        return b.ToString();
    }

    /// <summary>Fill {name}/{first_name}/{phone}/{business}. Unknown braces are left alone.</summary>
    public static string Render(string template, Contact c, AppSettings s)
    {
        var name = c.Name ?? c.PushName ?? "";
        var first = (name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()) ?? "";
        return template
            .Replace("{name}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{first_name}", first, StringComparison.OrdinalIgnoreCase)
            .Replace("{phone}", c.Phone == null ? "" : "+" + c.Phone, StringComparison.OrdinalIgnoreCase)
            .Replace("{business}", s.BusinessName, StringComparison.OrdinalIgnoreCase)
            .Replace("  ", " ").Trim();
    }

    private async Task<bool> TryRulesAsync(CrmDb db, Contact c, string text, List<Message> history, AppSettings s)
    {
        // Priority first, then Id, gives a stable order when priorities are equal.
        var rules = await db.Rules.Where(r => r.Enabled).OrderBy(r => r.Priority).ThenBy(r => r.Id).ToListAsync();
        if (rules.Count == 0) return false;
        // "Welcome" means the start of their conversation. They often write several bubbles at
        // once ("هلا" / "اريد اشترك"), which is still one first message — so count the whole run
        // of inbound messages at the moment they spoke: how many there are now vs how many there
        // were before any of us replied.
        var burstCount = history.AsEnumerable().Reverse().TakeWhile(m => !m.FromMe).Count();
        var isFirst = !await db.Messages.AnyAsync(m => m.ContactId == c.Id && m.FromMe) &&
                      await db.Messages.CountAsync(m => m.ContactId == c.Id && !m.FromMe) <= burstCount;
        var within = SettingsService.IsWithinHours(s.Hours, DateTime.UtcNow);

        foreach (var r in rules)
        {
            if (c.IsGroup && !r.ReplyInGroups) continue;
            if (!Matches(r, text, isFirst, within)) continue;
            // The cooldown is measured from the activity this rule last logged for the contact.
            var kind = $"rule:{r.Id}";
            // The cooldown is counted from the rule's own "rule:{Id}" activity for this contact. A
            // value of zero or less disables it.
            var cooldown = DateTime.UtcNow.AddMinutes(-Math.Max(0, r.CooldownMinutes));
            if (r.CooldownMinutes > 0 && await db.Activities.AnyAsync(a =>
                    a.ContactId == c.Id && a.Kind == kind && a.CreatedAt > cooldown))
                continue;
            await FireRuleAsync(db, c, r, history, s);
            return true;
        }
        return false;
    }

    private async Task FireRuleAsync(CrmDb db, Contact c, AutoReplyRule r, List<Message> history, AppSettings s)
    {
        string? reply;
        if (r.UseAi)
        {
            var docs = await db.Documents.AsNoTracking().ToListAsync();
            reply = await ai.DraftAsync(c, history, docs, r.AiInstruction ?? r.Response);
        }
        else reply = Render(r.Response, c, s);

        if (!string.IsNullOrWhiteSpace(reply))
            await outbox.Value.SendAsync(new SendRequest
            {
                ContactId = c.Id,
                Text = reply!,
                Origin = "rule",
                SimulateTyping = true
            });
        // A rule's document is sent even when the text reply is empty.
        if (r.DocumentId is long did)
            await outbox.Value.SendAsync(new SendRequest { ContactId = c.Id, DocumentId = did, Origin = "rule" });

        // Telemetry — shown on the rule card so "is this rule pulling its weight?" has an answer.
        r.Hits++;
        r.LastHitAt = DateTime.UtcNow;
        // The answer may have sat in a queue for seconds: what the visitor's latest tag/stage say
        // NOW wins over the snapshot we started building the reply from.
        await db.Entry(c).ReloadAsync();
        var oldStage = c.Stage;
        if (!string.IsNullOrWhiteSpace(r.SetStage) && Stages.All.Contains(r.SetStage)) c.Stage = r.SetStage;
        if (!string.IsNullOrWhiteSpace(r.AddTag) && !c.Tags.Contains(r.AddTag))
            c.Tags = [..c.Tags, r.AddTag!];
        db.Activities.Add(new Activity { ContactId = c.Id, Kind = $"rule:{r.Id}", Text = $"Auto-reply rule \"{r.Name}\" answered" });
        if (r.StartSequenceId is long sid) await SequenceService.EnrollAsync(db, c.Id, sid);
        await db.SaveChangesAsync();
        await AfterContactChangeAsync(c, oldStage);
    }

    // ---------------- AI ----------------

    public async Task AiReplyAsync(CrmDb db, Contact c, List<Message> history, AppSettings s, string? instruction)
    {
        var docs = await db.Documents.AsNoTracking().ToListAsync();
        var decision = await ai.DecideAsync(c, history, docs, instruction);

        if (!string.IsNullOrWhiteSpace(decision.Reply))
            await outbox.Value.SendAsync(new SendRequest
            {
                ContactId = c.Id,
                Text = decision.Reply!.Trim(),
                Origin = "ai",
                SimulateTyping = true
            });
        var sentDocs = 0;
        if (s.AiCanSendDocuments)
            foreach (var did in decision.DocumentIds.Distinct().Where(id => docs.Any(d => d.Id == id)).Take(2))
            {
                await outbox.Value.SendAsync(new SendRequest { ContactId = c.Id, DocumentId = did, Origin = "ai" });
                sentDocs++;
            }

        // The contact may have changed while the model was answering: their latest state wins
        // over what the model remembers.
        await db.Entry(c).ReloadAsync();
        var oldStage = c.Stage;
        // Closed deals (Won/Lost) are never moved by the model, and only stages listed in
        // Stages.All are accepted.
        if (s.AiCanUpdateStage && decision.Stage != null && Stages.All.Contains(decision.Stage) && !IsClosed(c.Stage))
            c.Stage = decision.Stage;
        // Tags are trimmed and lowercased and kept only at 1 to 39 characters. Duplicates are
        // skipped.
        foreach (var t in decision.Tags.Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length is > 0 and < 40))
            if (!c.Tags.Contains(t)) c.Tags = [..c.Tags, t];
        if (decision.Handoff)
        {
            c.BotPaused = true;
            db.Activities.Add(new Activity { ContactId = c.Id, Kind = "handoff", Text = "AI asked for a human: " + decision.HandoffReason });
            await notify.Toast("warning", $"{c.DisplayName} needs you: {decision.HandoffReason}", c.Id);
            hooks.Publish("handoff.requested", new { contact = Dto.Contact(c), reason = decision.HandoffReason });
        }
        // A follow-up is scheduled only for 1 hour to 60 days out, with a message, and only when
        // the contact has no pending one already.
        if (s.AiCanScheduleFollowUps && decision.FollowUpHours is > 0 and <= 24 * 60 && !string.IsNullOrWhiteSpace(decision.FollowUpMessage)
            && !await db.FollowUps.AnyAsync(f => f.ContactId == c.Id && f.Status == "pending"))
            db.FollowUps.Add(new FollowUp
            {
                ContactId = c.Id,
                DueAt = DateTime.UtcNow.AddHours(decision.FollowUpHours!.Value),
                Message = decision.FollowUpMessage,
                Origin = "ai",
                Note = "Scheduled by AI after the conversation",
                CancelOnReply = true
            });
        db.Activities.Add(new Activity { ContactId = c.Id, Kind = "ai", Text = "AI replied" + (sentDocs > 0 ? " with documents" : "") });
        await db.SaveChangesAsync();
        await AfterContactChangeAsync(c, oldStage);
    }

    private static bool IsClosed(string stage) => stage is "Won" or "Lost";

    public async Task<LeadInsight> AnalyzeAsync(long contactId, CancellationToken ct = default)
    {
        var s = await settings.GetAsync();
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var c = await db.Contacts.FirstAsync(x => x.Id == contactId, ct);
        var history = await db.Messages.Where(m => m.ContactId == contactId)
            .OrderByDescending(m => m.Timestamp).Take(40).ToListAsync(ct);
        history.Reverse();

        var insight = await ai.AnalyzeAsync(c, history, ct);
        var oldStage = c.Stage;
        c.AiSummary = insight.Summary;
        c.AiNextAction = insight.NextAction;
        // The model's score is clamped to the range 0 to 100.
        c.LeadScore = Math.Clamp(insight.Score, 0, 100);
        if (s.AiCanUpdateStage && insight.Stage != null && Stages.All.Contains(insight.Stage) && !IsClosed(c.Stage))
            c.Stage = insight.Stage;
        foreach (var t in insight.Tags.Select(t => t.Trim().ToLowerInvariant()).Where(t => t.Length is > 0 and < 40))
            if (!c.Tags.Contains(t)) c.Tags = [..c.Tags, t];
        c.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await AfterContactChangeAsync(c, oldStage);
        return insight;
    }

    // ---------------- Side effects shared by all contact changes ----------------

    private async Task AfterContactChangeAsync(Contact c, string? oldStage)
    {
        await notify.ContactChanged(c);
        // A stage webhook fires only on an actual change, compared with the stage read after the
        // reload.
        if (oldStage != c.Stage)
            hooks.Publish("lead.stage_changed", new { contact = Dto.Contact(c), from = oldStage, to = c.Stage });
    }
}
