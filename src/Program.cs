/*
 * Configures and runs the web host for a CRM API that works either as a single-tenant desktop app
 * or as a multi-tenant hosted service, chosen by appOpt.IsSaas. Options are bound first, then
 * services and background workers are registered, and the database is migrated before the request
 * pipeline and routes are set up. A custom middleware picks the tenant for each /api or /hubs
 * request through TenantScope and rejects requests based on remote address, sign-in, role and
 * account status. Unhandled exceptions are turned into JSON errors whose status code depends on
 * the exception type.
 */
using System.Security.Claims;
using WaCrm.Api.Api;
using WaCrm.Api.Data;
using WaCrm.Api.Engine;
using WaCrm.Api.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration;

var appOpt = cfg.GetSection("App").Get<AppOptions>() ?? new AppOptions();
var engineOpt = cfg.GetSection("WhatsApp").Get<WaEngineOptions>() ?? new WaEngineOptions();
// GetFullPath resolves a relative DataDir against the working directory at startup, so every
// consumer of the singleton sees the same absolute path.
engineOpt.DataDir = Path.GetFullPath(engineOpt.DataDir);
Directory.CreateDirectory(engineOpt.DataDir);

// The connection string is read when the options are built on first resolve of CrmDb, so a missing
// value throws inside ensureDatabase, where it is logged and retried rather than stopping startup.
builder.Services.AddDbContext<CrmDb>(o =>
    o.UseNpgsql(cfg.GetConnectionString("Crm") ?? throw new InvalidOperationException("ConnectionStrings:Crm is not set")));

// Keys that protect the auth cookie are stored under the data directory, so issued cookies remain
// readable after a restart.
builder.Services.AddDataProtection()
    .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(engineOpt.DataDir, "keys")))
    .SetApplicationName("TalroriaWhatsAppCrm");

// Enums are sent as their names on both SignalR and HTTP JSON, and IgnoreCycles writes null for a
// back-reference instead of throwing.
builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter()));
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
    o.SerializerOptions.ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles;
});
builder.Services.AddHttpClient("webhooks", c => c.Timeout = TimeSpan.FromSeconds(15));
// AllowCredentials needs explicit origins, so the two localhost origins are used when Cors:Origins
// is not configured.
builder.Services.AddCors(o => o.AddDefaultPolicy(p => p.WithOrigins(cfg.GetSection("Cors:Origins").Get<string[]>() ?? new[] { "http://localhost:3000", "http://127.0.0.1:3000" }).AllowAnyHeader().AllowAnyMethod().AllowCredentials()));
// Multipart bodies are capped at 110 MiB (115,343,360 bytes), below Kestrel's overall 150 MiB
// (157,286,400 bytes) request limit.
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.MultipartBodyLengthLimit = 110 * 1024L * 1024);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 150L * 1024 * 1024);

builder.Services.AddAuthentication("Cookies").AddCookie(o =>
{
    o.Cookie.Name = "wacrm";
    o.Cookie.HttpOnly = true;
    o.Cookie.SameSite = SameSiteMode.Lax;
    // In SaaS mode the cookie is sent only over HTTPS; on the desktop it follows the request
    // scheme, so plain http on localhost still works.
    o.Cookie.SecurePolicy = appOpt.IsSaas ? CookieSecurePolicy.Always : CookieSecurePolicy.SameAsRequest;
    o.SlidingExpiration = true;
    // API callers get bare 401 and 403 status codes instead of the cookie handler's redirect to a
    // login page.
    o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = 401; return Task.CompletedTask; };
    o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = 403; return Task.CompletedTask; };
});
builder.Services.AddAuthorization();

// Forwarded headers are accepted only from loopback proxies, and the middleware is enabled only in
// SaaS mode.
builder.Services.Configure<ForwardedHeadersOptions>(o =>
{
    o.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedProto;
    o.KnownProxies.Add(System.Net.IPAddress.Loopback);
    o.KnownProxies.Add(System.Net.IPAddress.IPv6Loopback);
});

builder.Services.AddSingleton(appOpt);
builder.Services.AddSingleton(engineOpt);
builder.Services.AddSingleton<EngineManager>();
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddSingleton<BackupService>();
// Registered as a singleton and then as a hosted service through that same instance, so the
// injected BackupService is the one running in the background.
builder.Services.AddHostedService(sp => sp.GetRequiredService<BackupService>());
builder.Services.AddSingleton<StorageService>();
builder.Services.AddSingleton<SettingsService>();
builder.Services.AddSingleton<Notifier>();
builder.Services.AddSingleton<AiService>();
builder.Services.AddSingleton<WebhookService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<WebhookService>());

builder.Services.AddSingleton<OutboxService>();
// Resolving the Lazy's Value returns the same OutboxService singleton, so a consumer can depend on
// it without constructing it up front.
builder.Services.AddSingleton(sp => new Lazy<OutboxService>(() => sp.GetRequiredService<OutboxService>()));
builder.Services.AddSingleton<AutomationService>();
builder.Services.AddHostedService<IngestService>();
builder.Services.AddHostedService<FollowUpWorker>();
builder.Services.AddHostedService<BroadcastWorker>();
builder.Services.AddHostedService<EngineHost>();

var app = builder.Build();

// Database: apply the last known structure first, before WhatsApp starts writing.
string? dbError = null;
// Returns true once migrations have run and, on the desktop, a first tenant exists if none did;
// dbError records the last failure for /api/health.
async Task<bool> ensureDatabase()
{
    try
    {
        using var scope = app.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        await db.Database.MigrateAsync();
        if (!appOpt.IsSaas && !await db.Tenants.AnyAsync())
        {
            db.Tenants.Add(new Tenant { Name = "My Business", Plan = "desktop", MaxNumbers = 50, MaxDailyMessages = 1_000_000 });
            await db.SaveChangesAsync();
        }
        dbError = null;
        return true;
    }
    catch (Exception e)
    {
        dbError = e.GetBaseException().Message;
        app.Logger.LogError("Database not ready: {Error}", dbError);
        return false;
    }
}
var dbReady = await ensureDatabase();
// If the first attempt fails, the app still starts and retries every 15 seconds until it succeeds,
// which clears dbError.
if (!dbReady) _ = Task.Run(async () => { while (!await ensureDatabase()) await Task.Delay(TimeSpan.FromSeconds(15)); });

app.UseExceptionHandler(e => e.Run(async ctx =>
{
    var ex = ctx.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>()?.Error;
    // The first matching arm wins, so ArgumentNullException gives 400 through ArgumentException
    // and ObjectDisposedException gives 409 through InvalidOperationException.
    ctx.Response.StatusCode = ex switch
    {
        KeyNotFoundException => 404,
        ArgumentException or FormatException => 400,
        WaNotReadyException => 503,
        AiNotConfiguredException => 412,
        UnauthorizedAccessException => 403,
        LicenseRequiredException => 402,
        InvalidOperationException => 409,
        _ => 500,
    };
    await ctx.Response.WriteAsJsonAsync(new { error = ex?.Message ?? "Unexpected error" });
}));

if (appOpt.IsSaas) app.UseForwardedHeaders();
app.UseCors();
app.UseAuthentication();
app.UseAuthorization();

// Agents may read these paths but not write to them; StartsWithSegments matches whole segments, so
// /api/rules covers /api/rules/5 but not /api/rulesets.
var adminOnly = new[] { "/api/settings", "/api/api-keys", "/api/webhooks", "/api/wa/accounts", "/api/team", "/api/wa/export", "/api/wa/groups/import", "/api/contacts/export", "/api/contacts/import", "/api/broadcasts", "/api/rules", "/api/sequences" };
// Agents are refused these paths even for reads.
var adminOnlyEvenToRead = new[] { "/api/webhooks", "/api/api-keys", "/api/team", "/api/wa/groups", "/api/wa/export", "/api/contacts/export" };
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    if (!path.StartsWithSegments("/api") && !path.StartsWithSegments("/hubs"))
    { await next(); return; }

    if (!appOpt.IsSaas)
    {
        var rip = ctx.Connection.RemoteIpAddress;
        // A null remote address passes this check.
        if (rip != null && !System.Net.IPAddress.IsLoopback(rip))
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new { error = "The CRM API is only available on this computer. Use /ext/v1 with an API key." });
            return;
        }
        // Every desktop request runs as tenant 1.
        using (TenantScope.Use(1)) await next();
        return;
    }

    // SaaS mode: resolve the tenant from the cookie.
    if (path.StartsWithSegments("/api/auth") || path.StartsWithSegments("/api/health"))
    { using (TenantScope.Use(null)) await next(); return; }

    var principal = ctx.User;
    // A request needs an authenticated principal and a numeric "tid" claim.
    if (principal.Identity?.IsAuthenticated != true || !long.TryParse(principal.FindFirstValue("tid"), out var tid))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "Please sign in" });
        return;
    }
    if (path.StartsWithSegments("/api/admin"))
    {
        // Super-admin routes need the "super" claim set to "1" and run without a tenant; a refusal
        // returns 403 with no body.
        if (principal.FindFirstValue("super") != "1") { ctx.Response.StatusCode = 403; return; }
        using (TenantScope.Use(null)) await next();
        return;
    }

    var role = principal.FindFirstValue(ClaimTypes.Role);
    // Only GET counts as a read, so HEAD and OPTIONS are treated as writes.
    var isRead = HttpMethods.IsGet(ctx.Request.Method);
    // For example, an agent doing GET /api/rules passes, POST /api/rules gets 403, and GET
    // /api/team gets 403.
    if (role == "agent" && (adminOnlyEvenToRead.Any(p => path.StartsWithSegments(p)) || (!isRead && adminOnly.Any(p => path.StartsWithSegments(p)))))
    {
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsJsonAsync(new { error = "Only owners and admins can do this" });
        return;
    }

    var db = ctx.RequestServices.GetRequiredService<CrmDb>();
    // If the claim is missing or not numeric, uid stays 0 and the lookup below needs a user with
    // Id 0.
    long.TryParse(principal.FindFirstValue(ClaimTypes.NameIdentifier), out var uid);
    bool allowed;
    using (TenantScope.Use(null))
    {
        // The user and tenant are checked against the database on every request, so disabling
        // either one refuses a still-valid cookie straight away.
        allowed = await db.Users.AnyAsync(u => u.Id == uid && u.Active && u.TenantId == tid)
               && await db.Tenants.AnyAsync(t => t.Id == tid && t.Active);
    }
    if (!allowed)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "Your account or workspace is disabled" });
        return;
    }
    // The rest of the pipeline runs with this tenant, and the scope is disposed only after next
    // completes.
    using (TenantScope.Use(tid)) await next();
});

app.MapGet("/", () => Results.Ok(new { name = "Talroria WhatsApp CRM", status = "running" }));
// When in SaaS mode no tenant is current, engine and numbers are left out, so no tenant's accounts
// are shown.
app.MapGet("/api/health", (EngineManager wa) => new
{
    status = dbError is null ? "ok" : "error",
    database = dbError,
    mode = appOpt.IsSaas ? "saas" : "desktop",
    engine = appOpt.IsSaas && !TenantScope.Current.HasValue ? null : (WaStatus?)(wa.Default?.Status ?? WaStatus.Stopped),
    numbers = appOpt.IsSaas && !TenantScope.Current.HasValue ? Array.Empty<object>()
        : wa.Mine.Select(e => new { id = e.AccountId, status = e.Status }).ToArray(),
});
app.MapHub<CrmHub>("/hubs/crm");

// ---------------- Routes ----------------
AuthApi.Map(app, appOpt);
// Routes only for the desktop edition, mapped only when IsSaas is false.
if (!appOpt.IsSaas) DesktopApi.Map(app);  // desktop edition only
CrmApi.Map(app);                           // the CRM itself
ExternalApi.Map(app);                      // /ext/v1 for integrations

// Blocks until the host shuts down.
app.Run();
