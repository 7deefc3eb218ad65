/*
 * Keeps per-workspace app settings and an encrypted AI key in settings rows, caching both in
 * memory by workspace id. The workspace comes from TenantScope.Current, defaulting to 1. GetAsync
 * and SaveAsync read or write the JSON "app" row, and SaveAsync replaces the cached copy.
 * GetAiKeyAsync decrypts the "ai_key" row and caches the result. SetAiKeyAsync encrypts or deletes
 * it and drops the cache entry. Each method opens its own scope under TenantScope.Use for the
 * resolved id, and IsWithinHours is a standalone check against business hours.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;

namespace WaCrm.Api.Services;

/// <summary>One `settings` row per workspace + a cache per workspace. The AI key is stored
/// encrypted (data protection); if a client's is empty, client 1 (the owner) falls back to the
/// machine environment variable for continuity — other clients never see that fallback.</summary>
public class SettingsService
{
    private const string AppKey = "app", AiKey = "ai_key";
    private readonly IServiceScopeFactory _scopes;
    private readonly IDataProtector _protector;
    private readonly ConcurrentDictionary<long, AppSettings> _cache = new();
    /// <summary>
    /// Null results are cached too, so a missing key is not looked up again until SetAiKeyAsync
    /// clears the entry.
    /// </summary>
    private readonly ConcurrentDictionary<long, string?> _aiKeys = new();

    private static long Tenant => TenantScope.Current ?? 1;

    public SettingsService(IServiceScopeFactory scopes, IDataProtectionProvider dp)
    {
        _scopes = scopes;
        // Only values protected under this same purpose string can be unprotected here.
        _protector = dp.CreateProtector("WaCrm.AiKey");
    }

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<AppSettings> GetAsync()
    {
        if (_cache.TryGetValue(Tenant, out var cached)) return cached;
        using var _ = TenantScope.Use(Tenant);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == AppKey);
        var s = row is null
            ? new AppSettings()
            : JsonSerializer.Deserialize<AppSettings>(row.Value, Json) ?? new AppSettings();
        // Two first reads may both load; the later write simply replaces an equal value.
        _cache[Tenant] = s;
        return s;
    }

    public async Task<AppSettings> SaveAsync(AppSettings s)
    {
        using var _ = TenantScope.Use(Tenant);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var row = await db.Settings.FirstOrDefaultAsync(x => x.Key == AppKey);
        var json = JsonSerializer.Serialize(s, Json);
        if (row is null) db.Settings.Add(new Setting { Key = AppKey, Value = json });
        else row.Value = json;
        await db.SaveChangesAsync();
        _cache[Tenant] = s;
        return s;
    }

    /// <summary>Anthropic key for AI replies: this workspace's saved one, then (client 1 only)
    /// the machine env var.</summary>
    public async Task<string?> GetAiKeyAsync()
    {
        if (_aiKeys.TryGetValue(Tenant, out var cached)) return cached;
        using var _ = TenantScope.Use(Tenant);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(x => x.Key == AiKey);
        string? key = null;
        // Any unprotect failure, such as a changed key ring, yields null rather than an error.
        try { key = row is null ? null : _protector.Unprotect(row.Value); } catch { key = null; }
        // Only workspace 1 falls back to the environment variable.
        key ??= Tenant == 1 ? Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") : null;
        _aiKeys[Tenant] = key;
        return key;
    }

    public async Task SetAiKeyAsync(string? key)
    {
        using var _ = TenantScope.Use(Tenant);
        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var row = await db.Settings.FirstOrDefaultAsync(x => x.Key == AiKey);
        if (string.IsNullOrWhiteSpace(key))
        {
            if (row is not null) db.Settings.Remove(row);
        }
        else
        {
            var val = _protector.Protect(key.Trim());
            if (row is null) db.Settings.Add(new Setting { Key = AiKey, Value = val });
            else row.Value = val;
        }
        await db.SaveChangesAsync();
        // Removed rather than overwritten, so the next read redoes the decryption and the
        // workspace 1 fallback after a key is cleared.
        _aiKeys.TryRemove(Tenant, out var _);
    }

    public static bool IsWithinHours(BusinessHours h, DateTime utcNow)
    {
        if (!h.Enabled) return true;
        TimeZoneInfo tz;
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(h.TimeZone); }
        catch { tz = TimeZoneInfo.Local; }
        var local = TimeZoneInfo.ConvertTimeFromUtc(utcNow, tz);
        // Days uses DayOfWeek numbering, where Sunday is 0.
        if (!h.Days.Contains((int)local.DayOfWeek)) return false;
        // Unparsable times count as open all day, once the day check has passed.
        if (!TimeSpan.TryParse(h.Open, out var open) || !TimeSpan.TryParse(h.Close, out var close))
            return true;
        var now = local.TimeOfDay;
        // Open 22:00 and close 06:00 wrap overnight: 23:00 and 05:00 are inside, 12:00 is not.
        // Equal open and close take the second branch and are always inside.
        return close > open ? now >= open && now < close : now >= open || now < close;
    }
}
