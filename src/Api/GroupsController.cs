/*
 * Serves tenant-scoped group endpoints: one imports a group's members as leads through
 * IGroupService, the other lists the tenant's stored groups together with how many leads point at
 * each. Both return 400 before touching any data when the tenant can't be resolved.
 */
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Extensions;
using WaCrm.Api.Services;
using WaCrm.Domain.Entities;

namespace WaCrm.Api.Api;

/// <summary>
/// Group endpoints (/api/groups + group import).
/// </summary>
public static class GroupsController
{
    public static RouteGroupBuilder MapGroupsEndpoints(this RouteGroupBuilder group)
    {
        // A supplied AccountId must belong to the tenant, or the request ends with 404 before the
        // service is called; a null AccountId goes to the service unchecked.
        group.MapPost("/import", async (AppDbContext db, HttpContext http, GroupImportInput input, IGroupService groupService, string? tenant_id) =>
        {
            var tid = http.ResolveTenantId(tenant_id);
            if (tid is null) return Results.Problem("tenant not resolved", statusCode: 400);
            if (input.AccountId is not null
                && !await db.Accounts.AnyAsync(a => a.Id == input.AccountId.Value && a.TenantId == tid))
                return Results.NotFound();
            // IncludeAdminsOnly defaults to false when omitted.
            var result = await groupService.ImportAsync(new GroupImportRequest(
                input.GroupId,
                input.AccountId,
                input.Tag,
                input.Stage,
                input.IncludeAdminsOnly ?? false));
            // A null result is reported as a disconnected session with 400; otherwise the three
            // counts and the lead ids are returned.
            return result is null
                ? Results.Problem("session not connected", statusCode: 400)
                : Results.Ok(new { result.Imported, result.WithPhone, result.Skipped, leads = result.LeadIds });
        });

        group.MapGet("/groups", async (AppDbContext db, HttpContext http, string? tenant_id) =>
        {
            var tid = http.ResolveTenantId(tenant_id);
            if (tid is null) return Results.Problem("tenant not resolved", statusCode: 400);
            // Groups never synced sort by their creation time, so the most recent activity comes
            // first.
            var groups = await db.Groups
                .Where(g => g.TenantId == tid)
                .OrderByDescending(g => g.LastSyncedAt ?? g.CreatedAt)
                .ToListAsync();
            // Lead counts are computed per GroupJid in one grouped query rather than once per
            // group; leads with no GroupJid are left out.
            var counts = await db.Leads
                .Where(l => l.TenantId == tid && l.GroupJid != null)
                .GroupBy(l => l.GroupJid!)
                .Select(g => new { Jid = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.Jid, x => x.Count);
            return Results.Ok(groups.Select(g => new
            {
                g.Id, g.Jid, g.Stage, g.Founder, g.Masters,
                g.LastSyncedAt, g.CreatedAt,
                LeadCount = counts.TryGetValue(g.Jid, out var c) ? c : 0,
            }));
        });

        return group;
    }
}
