using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;
using WaCrm.Api.Services;
using static WaCrm.Api.Services.Dto;

namespace WaCrm.Api.Api;

public static partial class CrmApi
{
    /// <summary>Pipeline/team metrics. Headline "today" + 7-day trend are computed in the workspace timezone
    /// and converted to UTC bounds for the query; the timestamps returned are unchanged instants.</summary>
    public static async Task<object> GetDashboard(CrmDb db, SettingsService ss)
    {
        TimeZoneInfo tz;
        // An unknown or invalid time zone id falls back to the server's local zone instead of
        // failing the dashboard.
        try { tz = TimeZoneInfo.FindSystemTimeZoneById((await ss.GetAsync()).Hours.TimeZone); }
        catch { tz = TimeZoneInfo.Local; }
        var localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
        var localToday = localNow.Date;
        // The local midnight converted to UTC is the lower bound for every "today" count. Example:
        // midnight in a UTC+2 zone becomes 22:00 UTC the previous day.
        var today = DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(localToday, tz), DateTimeKind.Utc);
        // Six days back plus today gives seven local days for the trend.
        var week = today.AddDays(-6);
        // Uses the current offset for the whole seven days, so a day that crossed a
        // daylight-saving change buckets its messages one hour off at the day edges. Example:
        // UTC+2 gives 120, so 23:30 UTC lands on the next local day.
        var offsetMinutes = tz.GetUtcOffset(DateTime.UtcNow).TotalMinutes;
        // Stage pass: count and deal value per stage, in SQL.
        var byStage = await db.Contacts.Where(c => !c.IsGroup)
            .GroupBy(c => c.Stage).Select(g => new { stage = g.Key, count = g.Count(), value = g.Sum(x => x.DealValue ?? 0m) }).ToListAsync();
        // Volume, grouped by day in SQL.
        var volumeByDay = await db.Messages.Where(m => m.Timestamp >= week)
            .GroupBy(m => new { d = m.Timestamp.AddMinutes(offsetMinutes).Date, m.FromMe })
            .Select(g => new { day = g.Key.d, fromMe = g.Key.FromMe, count = g.Count() }).ToListAsync();
        // Counts only outbound messages from the seven-day window, grouped by origin.
        var originCounts = await db.Messages.Where(m => m.FromMe && m.Timestamp >= week)
            .GroupBy(m => m.Origin).Select(g => new { origin = g.Key, count = g.Count() }).ToListAsync();
        // Top leads to act on — engaged, in-pipeline, not lost (a lead sitting in "Won" isn't a prospect). SQL order +Take.
        var topLeads = await db.Contacts.Where(c => !c.IsGroup && c.LeadScore != null && c.Stage != "Won" && c.Stage != "Lost")
            .OrderByDescending(c => c.LeadScore).Take(8).ToListAsync();
        // Customers who wrote last and are still waiting, longest-waiting first.
        var attention = await db.Contacts.Where(c => !c.IsGroup && c.LastInboundAt != null
            && (c.LastOutboundAt == null || c.LastInboundAt > c.LastOutboundAt))
            .OrderBy(c => c.LastInboundAt).Take(8).ToListAsync();
        var totalContacts = await db.Contacts.CountAsync(c => !c.IsGroup);
        var contactsToday = await db.Contacts.CountAsync(c => !c.IsGroup && c.CreatedAt >= today);
        var messagesToday = await db.Messages.CountAsync(m => !m.FromMe && m.Timestamp >= today);
        var outboundToday = await db.Messages.CountAsync(m => m.FromMe && m.Timestamp >= today);
        var automationsToday = await db.Messages.CountAsync(m => m.FromMe && m.Timestamp >= today && (m.Origin == "rule" || m.Origin == "ai"));
        // Uses the same filter as the attention list, so the count and the list agree; the list
        // only shows the first eight.
        var awaitingReply = await db.Contacts.CountAsync(c => !c.IsGroup && c.LastInboundAt != null
            && (c.LastOutboundAt == null || c.LastInboundAt > c.LastOutboundAt));
        // Counts pending follow-ups due before the end of the local day, including overdue ones.
        var openFollowUps = await db.FollowUps.CountAsync(f => f.Status == "pending" && f.DueAt <= today.AddDays(1));
        // Unlike the stage pass, these two sums include group contacts. A contact with no deal
        // value counts as zero.
        var inPipeline = await db.Contacts.Where(c => c.Stage != "Lost" && c.Stage != "Won").SumAsync(c => c.DealValue ?? 0m);
        var wonValue = await db.Contacts.Where(c => c.Stage == "Won").SumAsync(c => c.DealValue ?? 0m);
        return new
        {
            totalContacts,
            contactsToday,
            messagesToday,
            outboundToday,
            automationsToday,
            awaitingReply,
            openFollowUps,
            inPipeline,
            wonValue,
            stages = byStage,
            volume = volumeByDay,
            originMix = originCounts,
            topLeads = topLeads.Select(Contact),
            attention = attention.Select(Contact),
        };
    }
}
