using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;

namespace WaCrm.Api.Engine;

/// <summary>Holds every WhatsApp number's engine, loaded from the database.
/// Owns the single event queue the rest of the backend consumes.</summary>
public sealed class EngineManager : IAsyncDisposable
{
    private WaEngineOptions _opt;
    private IServiceScopeFactory _scopes;
    private ILoggerFactory _logs;
    private readonly ConcurrentDictionary<long, WaEngine> _engines = new();
    private readonly Channel<WaEvent> _events = Channel.CreateUnbounded<WaEvent>(new() { SingleReader = true });
    private readonly string _bridgeJs;
    private readonly SemaphoreSlim _gate = new(1, 1);   // LoadAsync runs one at a time
    private readonly ConcurrentDictionary<long, long> _tenantOf = new();   // account id -> tenant id
    private readonly ConcurrentDictionary<long, long> _defaultOf = new();   // tenant id -> default account id

    public EngineManager(WaEngineOptions opt, IServiceScopeFactory scopes, ILoggerFactory logs)
    {
        _opt = opt; _scopes = scopes; _logs = logs;
        _bridgeJs = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Engine", "talroria-bridge.js"));
    }

    public ChannelReader<WaEvent> Events => _events.Reader;
    public event Action<WaStatusSnapshot>? StatusChanged;

    /// <summary>Create an engine for each enabled account of an active tenant that does not have one
    /// yet, and drop engines whose account is gone. Safe to call repeatedly — only new accounts get
    /// an engine.</summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        // Serializes whole reloads so two callers cannot both seed an account or both dispose the
        // same removed engine.
        await _gate.WaitAsync(ct);
        try
        {
            // Clears the ambient tenant so the queries below read accounts and tenants of every
            // tenant.
            using (TenantScope.Use(null))   // engines are the one global thing
            {
                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<CrmDb>();

                // The accounts table is empty: seed one number, bound to the default tenant, so the
                // dashboard has something to connect. Only when that tenant actually exists.
                if (!await db.Accounts.AnyAsync(ct)
                    && await db.Tenants.AnyAsync(t => t.Id == 1, ct))
                {
                    // Seeded with the configured session name, so an existing browser profile
                    // under that name is reused.
                    db.Accounts.Add(new WaAccount {
                        TenantId = 1,
                        Name = "Main number",
                        SessionKey = _opt.SessionName,
                        IsDefault = true,
                    });
                    // Saved before the reload query so the seeded account gets its id and an
                    // engine in this same pass.
                    await db.SaveChangesAsync(ct);
                }

                // Numbers of suspended tenants stay off.
                var activeTenants = await db.Tenants.Where(t => t.Active).Select(t => t.Id).ToListAsync(ct);

                // Disabled accounts and accounts of inactive tenants are excluded, which also
                // makes them candidates for removal below.
                var accounts = await db.Accounts
                    .Where(a => a.Enabled && activeTenants.Contains(a.TenantId))
                    .ToListAsync(ct);
                // One default per tenant: keep the account marked IsDefault, else the first of theirs.
                _defaultOf.Clear();
                // Rebuilt from scratch each load; a tenant with no enabled account gets no entry,
                // and Default then falls back to Mine.
                foreach (var g in accounts.GroupBy(a => a.TenantId))
                    _defaultOf[g.Key] = (g.FirstOrDefault(a => a.IsDefault) ?? g.OrderBy(a => a.Id).First()).Id;
                // GetOrAdd keeps an existing engine, so a changed session key only applies after
                // the engine is dropped and recreated.
                foreach (var a in accounts) { _tenantOf[a.Id] = a.TenantId; Ensure(a.Id, a.SessionKey); }

                // Drop engines whose account was deleted, disabled or belongs to a suspended tenant.
                var known = accounts.Select(a => a.Id).ToHashSet();
                // Keys are copied with ToList so removal does not mutate the dictionary being
                // enumerated.
                foreach (var missing in _engines.Keys.Except(known).ToList())
                    if (_engines.TryRemove(missing, out var gone))
                    {
                        // Tenant mapping is removed only after disposal; until then TenantOf still
                        // resolves the old tenant.
                        await gone.DisposeAsync();
                        _tenantOf.TryRemove(missing, out _);
                    }

            }
        }
        finally { _gate.Release(); }
    }

    private WaEngine Ensure(long accountId, string sessionKey) =>
        _engines.GetOrAdd(accountId, id =>
        {
            // The factory may run more than once under a race, but only the stored engine is
            // returned.
            var e = new WaEngine(id, sessionKey, _opt, _events.Writer, _bridgeJs,
                _logs.CreateLogger("WaEngine[" + sessionKey + "]"));
            e.StatusChanged += s => StatusChanged?.Invoke(s);
            return e;
        });

    /// <summary>The tenant the calling request belongs to; 1 for engine/system work.</summary>
    private static long CurrentTenant => TenantScope.Current ?? 1;

    /// <summary>Every number engine this process runs (all tenants — used at startup).</summary>
    public IReadOnlyCollection<WaEngine> All => _engines.Values.ToList();

    /// <summary>Only the engines belonging to the current tenant.</summary>
    public IReadOnlyCollection<WaEngine> Mine =>
        _engines.Values.Where(e => TenantOf(e.AccountId) == CurrentTenant).ToList();

    /// <summary>
    /// Unknown accounts map to tenant 1, matching the system default used by CurrentTenant.
    /// </summary>
    public long TenantOf(long accountId) => _tenantOf.GetValueOrDefault(accountId, 1);

    /// <summary>The number by id, or null if it does not exist or belongs to another tenant.</summary>
    public WaEngine? Find(long accountId)
    {
        if (!_engines.TryGetValue(accountId, out var e)) return null;
        // With no tenant scope, every engine is visible; otherwise another tenant's number looks
        // absent.
        return TenantScope.Current is not null && TenantOf(accountId) != TenantScope.Current ? null : e;
    }

    public WaEngine Get(long accountId) =>
        Find(accountId) ?? throw new KeyNotFoundException($"WhatsApp number {accountId} not found");

    /// <summary>The current tenant's default number.</summary>
    public WaEngine? Default =>
        _defaultOf.TryGetValue(CurrentTenant, out var id) ? _engines.GetValueOrDefault(id) : Mine.FirstOrDefault();

    /// <summary>The number a contact should be messaged from: its own when ready, else the tenant's
    /// default, else any ready number of the tenant. The caller must already know the contact is visible.</summary>
    public WaEngine? ForContact(long? accountId)
    {
        // Order: contact's own ready number, the default if ready, any ready number, then the own
        // number or default even when not ready.
        if (accountId is { } a) { var e = Find(a); if (e is { IsReady: true }) return e; }
        var d = Default;
        if (d is { IsReady: true }) return d;
        return Mine.FirstOrDefault(e => e.IsReady)
            ?? (accountId is { } b ? Find(b) : null) ?? Default;
    }

    public bool AnyReady => _engines.Values.Any(e => e.IsReady);

    /// <summary>Stop tracking a number and log its session out.</summary>
    public async Task RemoveAsync(long accountId)
    {
        // Find runs first so a request cannot remove another tenant's number.
        if (Find(accountId) is not null && _engines.TryRemove(accountId, out var e))
        {
            // A removed default no longer counts, so Default falls back to another number.
            _defaultOf.TryRemove(KeyValuePair.Create(TenantOf(accountId), accountId));
            // Logout precedes disposal so the session is ended while the browser still runs.
            await e.LogoutAsync();
            await e.DisposeAsync();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Engines are disposed in sequence; an exception from one stops the rest and skips Clear.
        foreach (var e in _engines.Values) await e.DisposeAsync();
        _engines.Clear();
    }
}
