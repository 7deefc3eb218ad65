using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace WaCrm.Api.Tests;

public class NumbersTests(WaFixture app) : IClassFixture<WaFixture>
{
    private const string Phone = "971500000001";

    [Fact]
    public async Task Link_by_QR_syncs_contacts_checks_numbers_and_survives_restarts()
    {
        var wa = app.WhatsApp;
        // Not linked yet: WhatsApp jobs answer 503.
        await app.Api.GetAsync("/api/wa/check/971500000099").Ok(503);

        // The phone already has a saved contact and a chat before the CRM links to it.
        await wa.Post("control/contacts", new { phone = Phone, number = "971500000099", name = "Zed Saved", business = true });
        await wa.Post("control/messages", new { phone = Phone, from = "971500000077", text = "hello", notifyName = "Maya" });

        await app.Api.Post("/api/wa/start", new { }).Ok();
        var qr = await WaFixture.Until(() => app.Status(null), s => s.GetProperty("status").GetString() == "WaitingForQr" && s.GetProperty("qrCode").ValueKind == JsonValueKind.String);
        Assert.StartsWith("data:image/png;base64,", qr.GetProperty("qrImage").GetString());
        // An old QR code is refused by the phone.
        await wa.Http.PostAsJsonAsync("control/link", new { qr = "2@old", phone = Phone }).Ok(409);
        await wa.Post("control/link", new { qr = qr.GetProperty("qrCode").GetString(), phone = Phone, pushname = "Shop" });
        var ready = await WaFixture.Until(() => app.Status(null), s => s.GetProperty("status").GetString() == "Ready");
        Assert.Equal(Phone + "@c.us", ready.GetProperty("me").GetProperty("wid").GetString());

        // The number's phone and name are stored just after it turns Ready.
        var account = await WaFixture.Until(async () => (await app.Api.GetAsync("/api/wa/accounts").Ok()).EnumerateArray().First(a => a.GetProperty("isDefault").GetBoolean()),
            a => a.GetProperty("phone").ValueKind == JsonValueKind.String);
        Assert.Equal((Phone, "Shop"), (account.GetProperty("phone").GetString(), account.GetProperty("pushName").GetString()));

        // The chats and contacts arrive in the CRM as contacts.
        var contacts = await WaFixture.Until(async () => await app.Api.GetAsync("/api/contacts").Ok(), c => c.GetArrayLength() == 2);
        Assert.Contains(contacts.EnumerateArray(), c => c.GetProperty("name").GetString() == "Zed Saved" && c.GetProperty("isBusiness").GetBoolean());
        Assert.Contains(contacts.EnumerateArray(), c => c.GetProperty("phone").GetString() == "971500000077" && c.GetProperty("unreadCount").GetInt32() == 1);

        Assert.True((await app.Api.GetAsync("/api/wa/check/0500000099").Ok()).GetProperty("exists").GetBoolean());
        Assert.False((await app.Api.GetAsync("/api/wa/check/971500000055").Ok()).GetProperty("exists").GetBoolean());

        // Stop, then start again: the linked session is kept and no QR is needed.
        Assert.Equal("Stopped", (await app.Api.Post("/api/wa/stop", new { }).Ok()).GetProperty("status").GetString());
        await app.Api.Post("/api/wa/start", new { }).Ok();
        await WaFixture.Until(() => app.Status(null), s => s.GetProperty("status").GetString() == "Ready");
        await app.Api.Post("/api/wa/stop", new { }).Ok();

        // A server restart starts the saved session by itself.
        using var restarted = app.WithWebHostBuilder(b => b.UseSetting("WhatsApp:AutoStart", "true"));
        var again = restarted.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("https://localhost") });
        await WaFixture.Until(async () => await again.GetAsync("/api/wa/status").Ok(), s => s.GetProperty("status").GetString() == "Ready");

        // The phone removes its linked devices: the saved session turns LoggedOut.
        await wa.Post("control/unlink", new { phone = Phone });
        await WaFixture.Until(async () => await again.GetAsync("/api/wa/status").Ok(), s => s.GetProperty("status").GetString() == "LoggedOut");
    }

    [Fact]
    public async Task Pairing_code_links_a_second_number_and_log_out_unlinks_it()
    {
        var id = (await app.Api.Post("/api/wa/accounts", new { name = "Sales" }).Ok()).GetProperty("id").GetInt64();
        await app.Api.Post($"/api/wa/accounts/{id}/start", new { pairPhone = "+971 50 000 0002" }).Ok();
        var waiting = await WaFixture.Until(() => app.Status(id), s => s.GetProperty("pairCode").ValueKind == JsonValueKind.String);
        Assert.Equal("WaitingForPairCode", waiting.GetProperty("status").GetString());

        await app.WhatsApp.Post("control/pair", new { phone = "971500000002", code = waiting.GetProperty("pairCode").GetString(), pushname = "Sales desk" });
        await WaFixture.Until(() => app.Status(id), s => s.GetProperty("status").GetString() == "Ready");
        var account = await WaFixture.Until(async () => (await app.Api.GetAsync("/api/wa/accounts").Ok()).EnumerateArray().First(a => a.GetProperty("id").GetInt64() == id),
            a => a.GetProperty("phone").GetString() == "971500000002");
        Assert.Equal("Sales desk", account.GetProperty("pushName").GetString());

        Assert.Equal("LoggedOut", (await app.Api.Post($"/api/wa/accounts/{id}/logout", new { }).Ok()).GetProperty("status").GetString());
        // The phone no longer lists that device as linked.
        Assert.DoesNotContain((await app.WhatsApp.Get("control/devices")).EnumerateArray(), d => d.GetProperty("phone").GetString() == "971500000002");
    }
}

public class NumberRulesTests(DesktopFixture app) : IClassFixture<DesktopFixture>
{
    [Fact]
    public async Task Add_edit_delete_numbers_with_the_plan_limit_the_last_number_and_the_default()
    {
        var c = app.Client();
        var first = (await WaFixture.Until(async () => await c.GetAsync("/api/wa/accounts").Ok(), a => a.GetArrayLength() == 1))[0];
        var second = await c.Post("/api/wa/accounts", new { name = "Sales", dailyLimit = 50 }).Ok();
        Assert.False(second.GetProperty("isDefault").GetBoolean());
        var id2 = second.GetProperty("id").GetInt64();

        var edited = await c.PutAsJsonAsync($"/api/wa/accounts/{id2}", new { name = "Support", color = "#000000", dailyLimit = 10, enabled = false, isDefault = true }).Ok();
        Assert.Equal(("Support", "#000000", 10, false, true), (edited.GetProperty("name").GetString(), edited.GetProperty("color").GetString(),
            edited.GetProperty("dailyLimit").GetInt32(), edited.GetProperty("enabled").GetBoolean(), edited.GetProperty("isDefault").GetBoolean()));
        Assert.False((await c.GetAsync("/api/wa/accounts").Ok()).EnumerateArray().First(a => a.GetProperty("id").GetInt64() == first.GetProperty("id").GetInt64()).GetProperty("isDefault").GetBoolean());

        // Deleting the default promotes the other number; the last number stays.
        await c.DeleteAsync($"/api/wa/accounts/{id2}").Ok(204);
        Assert.True((await c.GetAsync("/api/wa/accounts").Ok()).EnumerateArray().Single().GetProperty("isDefault").GetBoolean());
        await c.DeleteAsync($"/api/wa/accounts/{first.GetProperty("id").GetInt64()}").Ok(400);

        // The plan's number limit.
        using (var scope = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.CreateScope(app.Services))
        {
            var db = Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<WaCrm.Api.Data.CrmDb>(scope.ServiceProvider);
            (await db.Tenants.FindAsync(1L))!.MaxNumbers = 1;
            await db.SaveChangesAsync();
        }
        await c.Post("/api/wa/accounts", new { name = "One too many" }).Ok(409);
    }
}
