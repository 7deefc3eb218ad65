using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Xunit;

namespace WaCrm.Api.Tests;

/// <summary>SaaS with a setup token; the platform's super admin is set up before any test runs.</summary>
public class SaasFixture() : CrmFactory("Saas", ("App:SetupToken", "let-me-in")), IAsyncLifetime
{
    public async Task InitializeAsync() =>
        await Client().Post("/api/auth/setup", new { setupToken = "let-me-in", workspace = "Platform", name = "Root", email = "root@platform.test", password = "root-pass-1" }).Ok();

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;
}

public class SaasGateTests(SaasFixture app) : IClassFixture<SaasFixture>
{
    private static async Task<HttpClient> SignIn(HttpClient c, string email, string password)
    {
        await c.Post("/api/auth/login", new { email, password }).Ok();
        return c;
    }

    [Fact]
    public async Task Unsigned_api_calls_and_setup_without_the_token_are_refused()
    {
        var c = app.Client();
        await c.GetAsync("/api/contacts").Ok(401);
        await c.Post("/api/auth/setup", new { setupToken = "guess", workspace = "X", name = "X", email = "x@x.test", password = "whatever-1" }).Ok(403);
        // With the right token too, once the first admin exists.
        await c.Post("/api/auth/setup", new { setupToken = "let-me-in", workspace = "X", name = "X", email = "x@x.test", password = "whatever-1" }).Ok(409);
        // Health stays open.
        await c.GetAsync("/api/health").Ok();
    }

    [Fact]
    public async Task Signup_is_refused_unless_allowed_and_then_opens_a_trial_workspace()
    {
        var body = new { workspace = "Shop", name = "Sue", email = "sue@shop.test", password = "sue-pass-1" };
        await app.Client().Post("/api/auth/signup", body).Ok(403);

        using var open = app.WithWebHostBuilder(b => b.UseSetting("App:AllowSignup", "true").UseSetting("App:TrialDays", "7"));
        var c = open.CreateClient(new() { BaseAddress = new Uri("https://localhost") });
        var me = await c.Post("/api/auth/signup", body).Ok();
        Assert.Equal(("Shop", "trial", "owner"), (me.GetProperty("workspace").GetString(), me.GetProperty("plan").GetString(), me.GetProperty("role").GetString()));
        Assert.InRange(me.GetProperty("trialEndsAt").GetDateTime(), DateTime.UtcNow.AddDays(6.9), DateTime.UtcNow.AddDays(7.1));
        // Signed in at once, inside the new workspace.
        await c.GetAsync("/api/contacts").Ok();
        await c.Post("/api/auth/signup", body with { workspace = "Other" }).Ok(409);
        // A refused sign-up stores no workspace.
        await c.Post("/api/auth/signup", body with { workspace = "Short", email = "short@shop.test", password = "abc" }).Ok(400);
        var root = await SignIn(app.Client(), "root@platform.test", "root-pass-1");
        Assert.DoesNotContain((await root.GetAsync("/api/admin/tenants").Ok()).EnumerateArray(), t => t.GetProperty("name").GetString() == "Short");
    }

    [Fact]
    public async Task Super_admin_creates_a_workspace_whose_owner_signs_in_and_manages_the_team()
    {
        var root = await SignIn(app.Client(), "root@platform.test", "root-pass-1");
        await root.Post("/api/admin/tenants", new
        {
            name = "Bakery", plan = "pro", maxNumbers = 3, ownerEmail = "owner@bakery.test", ownerName = "Olga", ownerPassword = "olga-pass-1",
        }).Ok();
        Assert.Contains((await root.GetAsync("/api/admin/tenants").Ok()).EnumerateArray(),
            t => t.GetProperty("name").GetString() == "Bakery" && t.GetProperty("owner").GetString() == "owner@bakery.test");

        var owner = await SignIn(app.Client(), "owner@bakery.test", "olga-pass-1");
        var me = await owner.GetAsync("/api/auth/me").Ok();
        Assert.Equal(("Bakery", false), (me.GetProperty("workspace").GetString(), me.GetProperty("isSuperAdmin").GetBoolean()));
        // Only a super admin reaches /api/admin.
        await owner.GetAsync("/api/admin/tenants").Ok(403);

        var agentRow = await owner.Post("/api/team", new { email = "ed@bakery.test", name = "Ed", role = "agent", password = "ed-pass-12" }).Ok();
        Assert.Single((await owner.GetAsync("/api/team").Ok()).EnumerateArray(), u => u.GetProperty("email").GetString() == "ed@bakery.test");

        var agent = await SignIn(app.Client(), "ed@bakery.test", "ed-pass-12");
        await agent.GetAsync("/api/contacts").Ok();
        // Admin-only paths: refused even to read for some, refused to change for the rest.
        await agent.GetAsync("/api/team").Ok(403);
        await agent.PostAsJsonAsync("/api/rules", new { name = "x" }).Ok(403);

        await owner.PutAsJsonAsync($"/api/team/{agentRow.GetProperty("id").GetInt64()}", new { email = "", name = "", role = "", password = "", active = false }).Ok();
        // Deactivated: the live cookie stops working and signing in again is refused.
        await agent.GetAsync("/api/contacts").Ok(401);
        await app.Client().Post("/api/auth/login", new { email = "ed@bakery.test", password = "ed-pass-12" }).Ok(401);
    }

    [Fact]
    public async Task A_number_of_another_workspace_is_not_found()
    {
        var root = await SignIn(app.Client(), "root@platform.test", "root-pass-1");
        foreach (var name in new[] { "north", "south" })
            await root.Post("/api/admin/tenants", new { name, maxNumbers = 2, ownerEmail = $"{name}@ws.test", ownerName = name, ownerPassword = "owner-pass-1" }).Ok();
        var north = await SignIn(app.Client(), "north@ws.test", "owner-pass-1");
        var south = await SignIn(app.Client(), "south@ws.test", "owner-pass-1");

        var id = (await north.Post("/api/wa/accounts", new { name = "North line" }).Ok()).GetProperty("id").GetInt64();
        Assert.Empty((await south.GetAsync("/api/wa/accounts").Ok()).EnumerateArray());
        await south.PutAsJsonAsync($"/api/wa/accounts/{id}", new { name = "Mine now" }).Ok(404);
        await south.Post($"/api/wa/accounts/{id}/start", new { }).Ok(404);
        await south.DeleteAsync($"/api/wa/accounts/{id}").Ok(404);
        Assert.Equal("North line", (await north.GetAsync("/api/wa/accounts").Ok())[0].GetProperty("name").GetString());
    }

    [Fact]
    public async Task External_API_keys_stay_in_their_workspace_and_a_disabled_workspace_is_refused()
    {
        var root = await SignIn(app.Client(), "root@platform.test", "root-pass-1");
        var ext = new Dictionary<string, HttpClient>();
        long eastId = 0;
        foreach (var name in new[] { "east", "west" })
        {
            var t = await root.Post("/api/admin/tenants", new { name, ownerEmail = $"{name}@ext.test", ownerName = name, ownerPassword = "owner-pass-1" }).Ok();
            if (name == "east") eastId = t.GetProperty("tenant").GetProperty("id").GetInt64();
            var owner = await SignIn(app.Client(), $"{name}@ext.test", "owner-pass-1");
            ext[name] = app.CreateClient();
            ext[name].DefaultRequestHeaders.Add("X-Api-Key", (await owner.Post("/api/api-keys", new { name = "site" }).Ok()).GetProperty("key").GetString());
        }
        await ext["east"].Post("/ext/v1/contacts", new { phone = "971501230001", name = "East only" }).Ok();
        await ext["west"].GetAsync("/ext/v1/contacts/971501230001").Ok(404);
        Assert.Equal("East only", (await ext["east"].GetAsync("/ext/v1/contacts/971501230001").Ok()).GetProperty("name").GetString());

        await root.PutAsJsonAsync($"/api/admin/tenants/{eastId}", new { active = false }).Ok();
        await ext["east"].GetAsync("/ext/v1/status").Ok(403);
        await ext["west"].GetAsync("/ext/v1/status").Ok();
        // SaaS has no licence to check.
        Assert.Equal("saas", (await Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<WaCrm.Api.Services.LicenseService>(app.Services).StatusAsync()).State);
    }
}
