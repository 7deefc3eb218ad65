/*
 * Integration tests for a host started in desktop mode: startup and health, the first-user setup
 * and sign-in flow, and the licence endpoint on a fresh install. All tests in the class share one
 * DesktopFixture, so users and settings created by one test are visible to the others.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WaCrm.Api.Data;
using Xunit;

namespace WaCrm.Api.Tests;

public class DesktopFixture() : CrmFactory("Desktop");

public class StartAndSignInTests(DesktopFixture app) : IClassFixture<DesktopFixture>
{
    [Fact]
    public async Task Start_migrates_seeds_the_desktop_workspace_and_answers_health()
    {
        var c = app.Client();
        Assert.Equal("running", (await c.GetAsync("/").Ok()).GetProperty("status").GetString());
        var health = await c.GetAsync("/api/health").Ok();
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("desktop", health.GetProperty("mode").GetString());

        using var scope = app.Services.CreateScope();
        // SingleAsync fails if startup created no tenant or more than one, so this also checks
        // that exactly one tenant was seeded.
        var tenant = await scope.ServiceProvider.GetRequiredService<CrmDb>().Tenants.SingleAsync();
        Assert.Equal((1L, "desktop"), (tenant.Id, tenant.Plan));
    }

    [Fact]
    public async Task Setup_login_me_password_change_and_logout()
    {
        var admin = app.Client();
        // Setup is given an empty setup token. The mixed-case email is later matched by both
        // lowercase and uppercase logins, so email comparison is case-insensitive.
        await admin.Post("/api/auth/setup", new { setupToken = "", workspace = "Acme Trading", name = "Ann", email = "Ann@Acme.test", password = "first-pass" }).Ok();
        // Only while no user exists.
        await admin.Post("/api/auth/setup", new { setupToken = "", workspace = "Again", name = "Bob", email = "bob@acme.test", password = "first-pass" }).Ok(409);

        var c = app.Client();
        await c.GetAsync("/api/auth/me").Ok(401);
        await c.Post("/api/auth/login", new { email = "ann@acme.test", password = "wrong-pass" }).Ok(401);
        await c.Post("/api/auth/login", new { email = "ANN@ACME.TEST", password = "first-pass" }).Ok();
        var me = await c.GetAsync("/api/auth/me").Ok();
        Assert.Equal(("Acme Trading", "owner", 1L), (me.GetProperty("workspace").GetString(), me.GetProperty("role").GetString(), me.GetProperty("tenantId").GetInt64()));

        // A wrong current password is refused with 400 and leaves the first password in place for
        // the next call.
        await c.Post("/api/auth/password", new { current = "not-it", @new = "second-pass" }).Ok(400);
        await c.Post("/api/auth/password", new { current = "first-pass", @new = "second-pass" }).Ok();
        await c.Post("/api/auth/logout", new { }).Ok();
        await c.GetAsync("/api/auth/me").Ok(401);

        // After the change the old password no longer signs in and the new one does.
        await c.Post("/api/auth/login", new { email = "ann@acme.test", password = "first-pass" }).Ok(401);
        await c.Post("/api/auth/login", new { email = "ann@acme.test", password = "second-pass" }).Ok();
    }

    [Fact]
    public async Task A_fresh_install_is_on_trial_and_a_key_that_is_not_valid_is_refused_and_not_stored()
    {
        var c = app.Client();
        var lic = await c.GetAsync("/api/license").Ok();
        // A fresh install reports a trial with 14 days left.
        Assert.Equal(("trial", 14), (lic.GetProperty("state").GetString(), lic.GetProperty("daysLeft").GetInt32()));

        Assert.Contains("not a Talroria WhatsApp CRM licence key", (await c.Post("/api/license", new { key = "hello" }).Ok(400)).GetProperty("error").GetString());
        // A key with the expected prefix that is still not valid gets a different, fixed message
        // than text that is not a key at all.
        Assert.Equal("The licence key is not valid.", (await c.Post("/api/license", new { key = "WCRM1.eyJuYW1lIjoieCJ9.AAAA" }).Ok(400)).GetProperty("error").GetString());
        using var scope = app.Services.CreateScope();
        using var _ = TenantScope.Use(1);
        // Neither refused key was written to tenant 1's settings, and the licence state stays
        // trial.
        Assert.False(await scope.ServiceProvider.GetRequiredService<CrmDb>().Settings.AnyAsync(s => s.Key == "license"));
        Assert.Equal("trial", (await c.GetAsync("/api/license").Ok()).GetProperty("state").GetString());
    }
}
