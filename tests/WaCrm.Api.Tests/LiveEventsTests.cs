/*
 * Checks that live events pushed over the /hubs/crm SignalR hub stay inside their own workspace in
 * SaaS mode. The fixture runs the application with a setup token and the WhatsApp Web server, and
 * creates the platform super admin once. Each listener has its root sign-in create a new tenant,
 * then signs in as that tenant's owner and reuses the session cookie for both API calls and a
 * long-polling hub connection that queues every status, contact and message event it hears. One
 * workspace links a number, receives a message and adds a contact, while the other must hear only
 * its own contact.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace WaCrm.Api.Tests;

/// <summary>SaaS with the WhatsApp Web stand-in and a super admin.</summary>
public class SaasWaFixture : CrmFactory, IAsyncLifetime
{
    public StandIn WhatsApp { get; }

    public SaasWaFixture() : this(new StandIn("whatsapp-web/server.js")) { }

    /// <summary>
    /// SaaS mode needs the setup token, which InitializeAsync passes when creating the super admin.
    /// </summary>
    private SaasWaFixture(StandIn wa) : base("Saas", ("App:SetupToken", "t0ken"), ("WhatsApp:WebUrl", wa.Url),
        ("WhatsApp:BrowserPath", Path.Combine(StandIn.Root, "stubs", "whatsapp-web", "chromium.sh"))) => WhatsApp = wa;

    /// <summary>
    /// Setup runs once per fixture and creates the "Platform" workspace with the root user that
    /// later creates tenants.
    /// </summary>
    public async Task InitializeAsync() =>
        await Client().Post("/api/auth/setup", new { setupToken = "t0ken", workspace = "Platform", name = "Root", email = "root@live.test", password = "root-pass-1" }).Ok();

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        WhatsApp.Dispose();
    }
}

public class LiveEventsTests(SaasWaFixture app) : IClassFixture<SaasWaFixture>
{
    /// <summary>
    /// Heard is a concurrent queue because hub callbacks enqueue on other threads while the test
    /// polls it.
    /// </summary>
    private record Listener(HttpClient Api, HubConnection Hub, ConcurrentQueue<(string Event, JsonElement Data)> Heard);

    /// <summary>A workspace owner's API client and a /hubs/crm connection on the same sign-in.</summary>
    private async Task<Listener> Owner(string name)
    {
        var root = app.Client();
        await root.Post("/api/auth/login", new { email = "root@live.test", password = "root-pass-1" }).Ok();
        await root.Post("/api/admin/tenants", new { name, ownerEmail = $"{name}@live.test", ownerName = name, ownerPassword = "owner-pass-1" }).Ok();
        // Cookie handling is turned off so that the session cookie can be read by hand and shared
        // with the hub connection.
        var api = app.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost"), HandleCookies = false });
        var login = await api.Post("/api/auth/login", new { email = $"{name}@live.test", password = "owner-pass-1" });
        // Keeps only the name=value part of each Set-Cookie header, dropping its attributes.
        var cookie = string.Join("; ", login.Headers.GetValues("Set-Cookie").Select(v => v.Split(';')[0]));
        api.DefaultRequestHeaders.Add("Cookie", cookie);
        var hub = new HubConnectionBuilder().WithUrl(new Uri("https://localhost/hubs/crm"), o =>
        {
            // Routes the hub's HTTP through the in-memory test server; long polling is plain HTTP,
            // so it works over that handler.
            o.HttpMessageHandlerFactory = _ => app.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            o.Headers["Cookie"] = cookie;
        }).Build();
        var heard = new ConcurrentQueue<(string, JsonElement)>();
        // status and contact events carry one argument; message carries two, and only the first is
        // queued.
        foreach (var e in new[] { "status", "contact" }) hub.On<JsonElement>(e, d => heard.Enqueue((e, d)));
        hub.On<JsonElement, JsonElement>("message", (m, _) => heard.Enqueue(("message", m)));
        await hub.StartAsync();
        return new Listener(api, hub, heard);
    }

    [Fact]
    public async Task A_connection_hears_its_own_workspace_only()
    {
        var alpha = await Owner("alpha");
        var beta = await Owner("beta");
        try
        {
            var id = (await alpha.Api.Post("/api/wa/accounts", new { name = "Alpha line" }).Ok()).GetProperty("id").GetInt64();
            await alpha.Api.Post($"/api/wa/accounts/{id}/start", new { }).Ok();
            // FirstOrDefault yields a default JsonElement with ValueKind Undefined while no QR has
            // been heard, so Until keeps polling until an Object arrives.
            var qr = await WaFixture.Until(() => Task.FromResult(alpha.Heard.Select(h => h.Data).FirstOrDefault(d => d.TryGetProperty("qrCode", out var q) && q.ValueKind == JsonValueKind.String)),
                d => d.ValueKind == JsonValueKind.Object);
            // Linking the heard QR code to the phone moves alpha's line to Ready, which the next
            // wait observes as a status event.
            await app.WhatsApp.Post("control/link", new { qr = qr.GetProperty("qrCode").GetString(), phone = "971500000777", pushname = "Alpha" });
            await WaFixture.Until(() => Task.FromResult(alpha.Heard.Any(h => h.Event == "status" && h.Data.GetProperty("status").GetString() == "Ready")), x => x);

            // An incoming message to alpha's linked number must reach alpha's hub as a message
            // event.
            await app.WhatsApp.Post("control/messages", new { phone = "971500000777", from = "971500000888", text = "Hello alpha" });
            await WaFixture.Until(() => Task.FromResult(alpha.Heard.Any(h => h.Event == "message" && h.Data.GetProperty("body").GetString() == "Hello alpha")), x => x);
            await alpha.Api.Post("/api/contacts", new { name = "Alpha lead", phone = "971500000999" }).Ok();
            await WaFixture.Until(() => Task.FromResult(alpha.Heard.Any(h => h.Event == "contact" && h.Data.GetProperty("name").GetString() == "Alpha lead")), x => x);

            // Beta hears its own events and none of alpha's.
            await beta.Api.Post("/api/contacts", new { name = "Beta lead", phone = "971500000998" }).Ok();
            await WaFixture.Until(() => Task.FromResult(beta.Heard.Any(h => h.Event == "contact" && h.Data.GetProperty("name").GetString() == "Beta lead")), x => x);
            // Beta must have heard no status or message events at all, and no contact named "Alpha
            // lead".
            Assert.DoesNotContain(beta.Heard, h => h.Event is "status" or "message" || h.Data.GetProperty("name").GetString() == "Alpha lead");
            await alpha.Api.Post($"/api/wa/accounts/{id}/stop", new { }).Ok();
        }
        finally
        {
            // The hubs are disposed in finally, so a failed wait still closes both connections.
            await alpha.Hub.DisposeAsync();
            await beta.Hub.DisposeAsync();
        }
    }
}
