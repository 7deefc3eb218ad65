/*
 * Exposes tenant-scoped create, read, update and delete endpoints for WhatsApp accounts on a route
 * group. Every handler first resolves the tenant id, returns 400 when it can't, and then filters
 * accounts by that tenant. Whenever an account becomes the default, create and update clear the
 * default flag on the tenant's other accounts in the same save. Delete refuses the default
 * account, and for other accounts it evicts the session and drops its backup row before removing
 * the account.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Extensions;
using WaCrm.Api.Services;
using WaCrm.Domain.Entities;

namespace WaCrm.Api.Api;

/// <summary>
/// Multi-WhatsApp account management. Each account is tied to an isolated
/// Baileys session (keyed by session_id) and may carry its own proxy.
/// </summary>
public static class AccountsController
{
    /// <summary>
    /// Registers five endpoints on the supplied group and returns the same builder so calls can be
    /// chained; the paths are relative to wherever the caller mounts the group.
    /// </summary>
    public static RouteGroupBuilder MapAccountsEndpoints(this RouteGroupBuilder group)
    {
        // Read-only listing powers operator pickers (inbox compose "send from",
        // campaign step account). Mutations stay admin-only.
        group.MapGet("/", async (AppDbContext db, HttpContext http, string? tenant_id) =>
        {
            var tid = http.ResolveTenantId(tenant_id);
            if (tid is null) return Results.Problem("tenant not resolved", statusCode: 400);
            // Sorting by CreatedAt gives pickers a stable oldest-first order.
            return Results.Ok(await db.Accounts.Where(a => a.TenantId == tid)
                .OrderBy(a => a.CreatedAt).ToListAsync());
        });
        group.MapPost("/", async (AppDbContext db, HttpContext http, AccountInput input, string? tenant_id) =>
        {
            var tid = http.ResolveTenantId(tenant_id);
            if (tid is null) return Results.Problem("tenant not resolved", statusCode: 400);
            // The session id is seeded with a fresh GUID, not the name, so two accounts with the
            // same name never share a session; a rename through PATCH leaves it unchanged.
            var sessionId = "acct_" + HashPrefix(Guid.NewGuid().ToString());
            // Omitted fields fall back to a daily limit of 200, not default and enabled, while
            // Name and Color are taken exactly as sent.
            var account = new Account
            {
                TenantId = tid.Value,
                Name = input.Name,
                Color = input.Color,
                DailyLimit = input.DailyLimit ?? 200,
                IsDefault = input.IsDefault ?? false,
                Enabled = input.Enabled ?? true,
                SessionId = sessionId,
                CreatedAt = DateTime.UtcNow,
            };
            if (account.IsDefault)
            {
                // The new account isn't in the context yet, so this query returns only existing
                // accounts; clearing their flag and adding the new one are written by the single
                // SaveChangesAsync below.
                var others = await db.Accounts.Where(a => a.TenantId == tid).ToListAsync();
                foreach (var o in others) o.IsDefault = false;
            }
            db.Accounts.Add(account);
            await db.SaveChangesAsync();
            // The Location path uses the Id as it stands after the save.
            return Results.Created($"/api/accounts/{account.Id}", account);
        });

        group.MapGet("/{id:long}", async (AppDbContext db, HttpContext http, long id, string? tenant_id) =>
        {
            var tid = http.ResolveTenantId(tenant_id);
            if (tid is null) return Results.Problem("tenant not resolved", statusCode: 400);
            var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == id && a.TenantId == tid);
            return account is null ? Results.NotFound() : Results.Ok(account);
        });

        group.MapPatch("/{id:long}", async (AppDbContext db, HttpContext http, long id, AccountInput input, string? tenant_id) =>
        {
            var tid = http.ResolveTenantId(tenant_id);
            if (tid is null) return Results.Problem("tenant not resolved", statusCode: 400);
            var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == id && a.TenantId == tid);
            if (account is null) return Results.NotFound();
            // Name and Color are always replaced by the request values, while DailyLimit and
            // Enabled change only when supplied.
            account.Name = input.Name;
            account.Color = input.Color;
            if (input.DailyLimit is not null) account.DailyLimit = input.DailyLimit.Value;
            if (input.Enabled is not null) account.Enabled = input.Enabled.Value;
            // Only an explicit true touches the default flag; false or null leaves it as is, so
            // the default moves only by promoting another account.
            if (input.IsDefault is true)
            {
                // This account is excluded from the clearing and then flagged explicitly below.
                var others = await db.Accounts.Where(a => a.TenantId == tid && a.Id != id).ToListAsync();
                foreach (var o in others) o.IsDefault = false;
                account.IsDefault = true;
            }
            account.UpdatedAt = DateTime.UtcNow;
            await db.SaveChangesAsync();
            return Results.Ok(account);
        });

        group.MapDelete("/{id:long}", async (AppDbContext db, HttpContext http, long id, SessionOrchestrator orchestrator, string? tenant_id) =>
        {
            var tid = http.ResolveTenantId(tenant_id);
            if (tid is null) return Results.Problem("tenant not resolved", statusCode: 400);
            var account = await db.Accounts.FirstOrDefaultAsync(a => a.Id == id && a.TenantId == tid);
            if (account is null) return Results.NotFound();
            // Refusing with 409 keeps the tenant from losing its default; non-default accounts go
            // on to deletion.
            if (account.IsDefault)
                return Results.Problem("cannot delete the default account; promote another account first", statusCode: 409);
            // The account's WhatsApp identity belongs to it: wipe the on-disk
            // session on the worker, then remove the authoritative
            // session_backups row so the next sweep doesn't resurrect it.
            if (!string.IsNullOrEmpty(account.SessionId))
            {
                await orchestrator.EvictAsync(account.SessionId);
                var backup = await db.SessionBackups.FirstOrDefaultAsync(b => b.SessionId == account.SessionId);
                if (backup is not null) db.SessionBackups.Remove(backup);
            }
            // The backup removal and the account removal are written together by the same
            // SaveChangesAsync.
            db.Accounts.Remove(account);
            await db.SaveChangesAsync();
            return Results.NoContent();
        });
        return group;
    }

    /// <summary>
    /// Hashes the UTF-8 seed with SHA-256 and keeps only the first 4 bytes as 8 lowercase hex
    /// characters, so each session id is "acct_" plus 8 characters, 13 in all.
    /// </summary>
    private static string HashPrefix(string seed)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        return Convert.ToHexString(bytes.AsSpan(0, 4)).ToLowerInvariant();
    }
}
