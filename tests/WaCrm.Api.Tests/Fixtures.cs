using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

namespace WaCrm.Api.Tests;

/// <summary>Desktop edition with a signed-in owner.</summary>
public class OwnerFixture : CrmFactory, IAsyncLifetime
{
    public HttpClient Api { get; private set; } = null!;

    public OwnerFixture() : base("Desktop") { }
    protected OwnerFixture(params (string, string?)[] settings) : base("Desktop", settings) { }

    public async Task InitializeAsync()
    {
        Api = Client();
        await Api.Post("/api/auth/setup", new { setupToken = "", workspace = "Shop", name = "Owner", email = "owner@shop.test", password = "owner-pass" }).Ok();
    }

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;

    /// <summary>Reads or changes the database directly, inside the desktop workspace.</summary>
    public async Task<T> Db<T>(Func<WaCrm.Api.Data.CrmDb, Task<T>> use)
    {
        using var scope = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(Services);
        using var _ = WaCrm.Api.Data.TenantScope.Use(1);
        return await use(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<WaCrm.Api.Data.CrmDb>(scope.ServiceProvider));
    }
}

/// <summary>Desktop edition whose engine drives Chromium against the WhatsApp Web stand-in.</summary>
public class WaFixture : OwnerFixture
{
    public const string Phone = "971500000001";
    public StandIn WhatsApp { get; }

    public WaFixture() : this(new StandIn("whatsapp-web/server.js")) { }

    private WaFixture(StandIn wa) : base(
        ("WhatsApp:WebUrl", wa.Url),
        ("WhatsApp:BrowserPath", Path.Combine(StandIn.Root, "stubs", "whatsapp-web", "chromium.sh"))) => WhatsApp = wa;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        WhatsApp.Dispose();
    }

    private readonly SemaphoreSlim _link = new(1, 1);

    /// <summary>The default number linked to the stand-in phone (once), typing simulation off.</summary>
    public async Task Linked()
    {
        await _link.WaitAsync();
        try
        {
            if ((await Status(null)).GetProperty("status").GetString() == "Ready") return;
            await Api.PutAsJsonAsync("/api/settings", new { simulateTyping = false }).Ok();
            await LinkByQr(null, Phone, "Shop");
        }
        finally { _link.Release(); }
    }

    /// <summary>Waits until the condition holds, re-reading it every 250 ms.</summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var v = await read();
            if (done(v)) return v;
            if (DateTime.UtcNow > end) throw new TimeoutException("Still not there: " + v);
            await Task.Delay(250);
        }
    }

    /// <summary>Starts a number (the default one when id is null) and links it by scanning its QR
    /// code with the stand-in phone; answers the Ready status.</summary>
    public async Task<JsonElement> LinkByQr(long? id, string phone, string pushname)
    {
        var prefix = id is null ? "/api/wa" : $"/api/wa/accounts/{id}";
        await Api.Post(prefix + "/start", new { }).Ok();
        var waiting = await Until(() => Status(id), s => s.GetProperty("status").GetString() == "WaitingForQr" && s.GetProperty("qrCode").ValueKind == JsonValueKind.String);
        await WhatsApp.Post("control/link", new { qr = waiting.GetProperty("qrCode").GetString(), phone, pushname });
        return await Until(() => Status(id), s => s.GetProperty("status").GetString() == "Ready");
    }

    public async Task<JsonElement> Status(long? id) => id is null
        ? await Api.GetAsync("/api/wa/status").Ok()
        : (await Api.GetAsync("/api/wa/accounts").Ok()).EnumerateArray().First(a => a.GetProperty("id").GetInt64() == id).GetProperty("status");
}

/// <summary>WhatsApp Web and Claude stand-ins, an AI key saved, short reply delays.</summary>
public class AiFixture : WaFixture
{
    public StandIn Claude { get; } = new("anthropic/server.js");

    public AiFixture() => Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", Claude.Url.TrimEnd('/'));

    /// <summary>Saves these settings over the test defaults (no typing, 1 s reply delay, AI on).</summary>
    public Task SaveSettings(object? extra = null)
    {
        var s = new Dictionary<string, object?> { ["simulateTyping"] = false, ["replyDelayMinSeconds"] = 1, ["replyDelayMaxSeconds"] = 1, ["aiLeadScoring"] = false };
        if (extra != null)
            foreach (var p in extra.GetType().GetProperties()) s[p.Name] = p.GetValue(extra);
        return Api.PutAsJsonAsync("/api/settings", s).Ok();
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Claude.Dispose();
    }
}
