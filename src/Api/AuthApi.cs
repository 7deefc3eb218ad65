using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using WaCrm.Api.Data;

namespace WaCrm.Api.Api;

/// <summary>Sign-in, the first admin, self sign-up, the team of a workspace and (SaaS) the
/// super-admin's workspaces. The cookie carries the claims the gate in Program.cs reads.</summary>
public static class AuthApi
{
    /// <summary>
    /// One shared hasher writes every hash here, and login and the password change verify against
    /// it.
    /// </summary>
    private static readonly PasswordHasher<AppUser> Hasher = new();
    /// <summary>
    /// The exact role names Role() accepts; the match is case-sensitive, so "Admin" is refused.
    /// </summary>
    private static readonly string[] Roles = ["owner", "admin", "agent"];

    /// <summary>
    /// The auth and team routes are always mapped. The admin routes are mapped only in SaaS mode,
    /// because of the early return before them.
    /// </summary>
    public static void Map(WebApplication app, AppOptions appOpt)
    {
        var auth = app.MapGroup("/api/auth");

        auth.MapPost("/setup", async (SetupInput r, CrmDb db, HttpContext http) =>
        {
            // SaaS setup creates the platform's super admin, so it needs the configured token.
            if (appOpt.IsSaas && string.IsNullOrEmpty(appOpt.SetupToken))
                throw new UnauthorizedAccessException("Setup is closed: App:SetupToken is not set");
            // Once a token is configured it is required in either mode. Without one, self-hosted
            // setup stays open until the first user exists.
            if (!string.IsNullOrEmpty(appOpt.SetupToken) && r.SetupToken != appOpt.SetupToken)
                throw new UnauthorizedAccessException("Wrong setup token");
            // IgnoreQueryFilters counts users in every workspace, so setup succeeds once for the
            // whole database, not once per workspace.
            if (await db.Users.IgnoreQueryFilters().AnyAsync())
                return Results.Json(new { error = "Setup is already done. Sign in instead." }, statusCode: 409);

            // The user is checked before the workspace is stored, so a refused setup stores nothing.
            var user = NewUser(0, r.Email, r.Name, "owner", r.Password);
            Tenant tenant;
            if (appOpt.IsSaas)
            {
                // SaaS setup saves the workspace first, so its generated Id exists before the user
                // row points at it.
                tenant = new Tenant { Name = Required(r.Workspace, "Workspace") };
                db.Tenants.Add(tenant);
                await db.SaveChangesAsync();
            }
            else
            {
                // Self-hosted mode always uses workspace 1. FirstAsync throws if that row is
                // missing.
                tenant = await db.Tenants.FirstAsync(t => t.Id == 1);
                if (!string.IsNullOrWhiteSpace(r.Workspace)) tenant.Name = r.Workspace.Trim();
            }
            user.TenantId = tenant.Id;
            // Only SaaS setup makes a super admin. Nothing else in this file sets IsSuperAdmin.
            user.IsSuperAdmin = appOpt.IsSaas;
            db.Users.Add(user);
            await db.SaveChangesAsync();
            await SignInAsync(http, user);
            return Results.Ok(Me(user, tenant));
        });

        auth.MapPost("/signup", async (SignupInput r, CrmDb db, HttpContext http) =>
        {
            // Sign-up needs both SaaS mode and AllowSignup.
            if (!appOpt.IsSaas || !appOpt.AllowSignup) throw new UnauthorizedAccessException("Sign-up is closed");
            // The email check and NewUser, which can throw on a short password, both run before
            // the first save, so a refused sign-up stores nothing.
            await EnsureFreeEmailAsync(db, r.Email);
            var user = NewUser(0, r.Email, r.Name, "owner", r.Password);
            var tenant = new Tenant
            {
                Name = Required(r.Workspace, "Workspace"), Plan = "trial",
                TrialEndsAt = DateTime.UtcNow.AddDays(appOpt.TrialDays),
            };
            db.Tenants.Add(tenant);
            await db.SaveChangesAsync();
            user.TenantId = tenant.Id;
            db.Users.Add(user);
            await db.SaveChangesAsync();
            await SignInAsync(http, user);
            return Results.Ok(Me(user, tenant));
        });

        auth.MapPost("/login", async (LoginInput r, CrmDb db, HttpContext http) =>
        {
            var email = (r.Email ?? "").Trim().ToLowerInvariant();
            // No workspace is known before sign-in, so the lookup spans every workspace. This
            // relies on emails being unique across them.
            var user = await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Email.ToLower() == email);
            // An unknown email and a wrong password get the same 401 text. Only Failed is refused,
            // so SuccessRehashNeeded still signs in.
            if (user == null || Hasher.VerifyHashedPassword(user, user.PasswordHash, r.Password ?? "") == PasswordVerificationResult.Failed)
                return Results.Json(new { error = "Wrong email or password" }, statusCode: 401);
            var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == user.TenantId);
            // A missing workspace row counts as disabled, because the pattern needs a non-null
            // tenant with Active true.
            if (!user.Active || tenant is not { Active: true })
                return Results.Json(new { error = "Your account or workspace is disabled" }, statusCode: 401);
            await SignInAsync(http, user);
            return Results.Ok(Me(user, tenant));
        });

        auth.MapPost("/logout", async (HttpContext http) =>
        {
            // The scheme name must match the one SignInAsync uses.
            await http.SignOutAsync("Cookies");
            return Results.Ok();
        });

        auth.MapGet("/me", async (ClaimsPrincipal p, CrmDb db) =>
        {
            var user = await CurrentUserAsync(p, db);
            if (user == null) return Results.Unauthorized();
            // FirstAsync throws if the user's workspace row no longer exists.
            var tenant = await db.Tenants.FirstAsync(t => t.Id == user.TenantId);
            return Results.Ok(Me(user, tenant));
        }).RequireAuthorization();

        auth.MapPost("/password", async (PasswordInput r, ClaimsPrincipal p, CrmDb db) =>
        {
            var user = await CurrentUserAsync(p, db);
            if (user == null) return Results.Unauthorized();
            if (Hasher.VerifyHashedPassword(user, user.PasswordHash, r.Current ?? "") == PasswordVerificationResult.Failed)
                return Results.BadRequest(new { error = "The current password is wrong" });
            // Hash enforces the 8-character minimum. A shorter new password throws, and nothing is
            // saved.
            user.PasswordHash = Hash(user, r.New);
            await db.SaveChangesAsync();
            return Results.Ok();
        }).RequireAuthorization();

        /* ---------------- TEAM (the current workspace's users) ---------------- */
        var team = app.MapGroup("/api/team").RequireAuthorization();

        // Unlike the auth lookups, this keeps the query filters on.
        team.MapGet("/", async (CrmDb db) =>
            (await db.Users.OrderBy(u => u.Id).ToListAsync()).Select(User));

        team.MapPost("/", async (TeamInput r, CrmDb db) =>
        {
            await EnsureFreeEmailAsync(db, r.Email);
            // With no current scope set, the new user goes to workspace 1.
            var user = NewUser(TenantScope.Current ?? 1, r.Email, r.Name, Role(r.Role), r.Password);
            // Active defaults to true when omitted.
            user.Active = r.Active ?? true;
            db.Users.Add(user);
            await db.SaveChangesAsync();
            return User(user);
        });

        team.MapPut("/{id:long}", async (long id, TeamInput r, CrmDb db) =>
        {
            var user = await db.Users.FirstOrDefaultAsync(u => u.Id == id);
            if (user == null) return Results.NotFound();
            // Blank or null fields leave the stored values alone. The password is replaced only
            // when non-empty, and it must then pass the 8-character rule.
            if (!string.IsNullOrWhiteSpace(r.Name)) user.Name = r.Name.Trim();
            if (!string.IsNullOrWhiteSpace(r.Role)) user.Role = Role(r.Role);
            if (r.Active is { } a) user.Active = a;
            if (!string.IsNullOrEmpty(r.Password)) user.PasswordHash = Hash(user, r.Password);
            await db.SaveChangesAsync();
            return Results.Ok(User(user));
        });

        /* ---------------- SUPER ADMIN (SaaS): every workspace ---------------- */
        if (!appOpt.IsSaas) return;
        var admin = app.MapGroup("/api/admin/tenants").RequireAuthorization();

        admin.MapGet("/", async (CrmDb db) =>
        {
            var tenants = await db.Tenants.OrderBy(t => t.Id).ToListAsync();
            // All users are loaded once and counted in memory, which avoids one query per
            // workspace.
            var users = await db.Users.IgnoreQueryFilters().ToListAsync();
            return tenants.Select(t => new
            {
                t.Id, t.Name, t.Plan, t.Active, t.MaxNumbers, t.MaxDailyMessages, t.TrialEndsAt, t.Notes,
                users = users.Count(u => u.TenantId == t.Id),
                owner = users.Where(u => u.TenantId == t.Id && u.Role == "owner").Select(u => u.Email).FirstOrDefault(),
            });
        });

        admin.MapPost("/", async (TenantInput r, CrmDb db) =>
        {
            // Both checks run before the first save, so a refused request stores no workspace.
            await EnsureFreeEmailAsync(db, r.OwnerEmail);
            var owner = NewUser(0, r.OwnerEmail, r.OwnerName, "owner", r.OwnerPassword);
            var tenant = new Tenant { Name = Required(r.Name, "Name") };
            Apply(tenant, r);
            db.Tenants.Add(tenant);
            await db.SaveChangesAsync();
            owner.TenantId = tenant.Id;
            db.Users.Add(owner);
            await db.SaveChangesAsync();
            return Results.Ok(new { tenant, owner = User(owner) });
        });

        admin.MapPut("/{id:long}", async (long id, TenantInput r, CrmDb db) =>
        {
            var tenant = await db.Tenants.FirstOrDefaultAsync(t => t.Id == id);
            if (tenant == null) return Results.NotFound();
            // A blank name keeps the current one, while Apply handles the other fields.
            if (!string.IsNullOrWhiteSpace(r.Name)) tenant.Name = r.Name.Trim();
            Apply(tenant, r);
            await db.SaveChangesAsync();
            return Results.Ok(tenant);
        });
    }

    // ---- helpers -------------------------------------------------------------

    private static void Apply(Tenant t, TenantInput r)
    {
        // Null leaves a field as it is.
        if (!string.IsNullOrWhiteSpace(r.Plan)) t.Plan = r.Plan.Trim();
        if (r.Active is { } a) t.Active = a;
        // MaxNumbers is at least 1 and MaxDailyMessages at least 0. For example, 0 gives 1 and -5
        // gives 0.
        if (r.MaxNumbers is { } n) t.MaxNumbers = Math.Max(1, n);
        if (r.MaxDailyMessages is { } m) t.MaxDailyMessages = Math.Max(0, m);
        // An Unspecified time is treated as server local time when converted.
        if (r.TrialEndsAt is { } e) t.TrialEndsAt = e.ToUniversalTime();
        // An empty string clears Notes, whereas a blank Plan is ignored.
        if (r.Notes != null) t.Notes = r.Notes;
    }

    /// <summary>
    /// Callers that create the workspace in the same request pass 0 and set TenantId once the
    /// workspace is saved.
    /// </summary>
    private static AppUser NewUser(long tenantId, string email, string name, string role, string password)
    {
        var user = new AppUser
        {
            TenantId = tenantId, Email = Required(email, "Email").ToLowerInvariant(),
            Name = string.IsNullOrWhiteSpace(name) ? email.Trim() : name.Trim(), Role = role,
        };
        // The hash is computed after the fields are set because the hasher takes the user.
        user.PasswordHash = Hash(user, password);
        return user;
    }

    /// <summary>
    /// Length counts UTF-16 chars. "1234567" throws and "12345678" passes.
    /// </summary>
    private static string Hash(AppUser user, string? password) =>
        (password ?? "").Length >= 8 ? Hasher.HashPassword(user, password!)
            : throw new ArgumentException("The password needs at least 8 characters");

    private static string Required(string? value, string what) =>
        string.IsNullOrWhiteSpace(value) ? throw new ArgumentException(what + " is required") : value.Trim();

    /// <summary>
    /// A null role is not in Roles, so it throws like any unknown name.
    /// </summary>
    private static string Role(string? role) =>
        Roles.Contains(role) ? role! : throw new ArgumentException("Role must be owner, admin or agent");

    private static async Task EnsureFreeEmailAsync(CrmDb db, string? email)
    {
        // Emails are unique across every workspace, since login looks a user up by email alone.
        var e = Required(email, "Email").ToLowerInvariant();
        if (await db.Users.IgnoreQueryFilters().AnyAsync(u => u.Email == e))
            throw new InvalidOperationException("That email is already in use");
    }

    /// <summary>
    /// A missing or non-numeric id claim gives null, which the callers turn into 401.
    /// </summary>
    private static async Task<AppUser?> CurrentUserAsync(ClaimsPrincipal p, CrmDb db) =>
        long.TryParse(p.FindFirstValue(ClaimTypes.NameIdentifier), out var uid)
            ? await db.Users.IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == uid)
            : null;

    private static Task SignInAsync(HttpContext http, AppUser u)
    {
        var claims = new List<Claim>
        {
            new(ClaimTypes.NameIdentifier, u.Id.ToString()),
            new(ClaimTypes.Name, u.Name),
            new(ClaimTypes.Email, u.Email),
            new(ClaimTypes.Role, u.Role),
            new("tid", u.TenantId.ToString()),
        };
        // The "super" claim is added only for super admins. Everyone else's cookie lacks it
        // entirely.
        if (u.IsSuperAdmin) claims.Add(new Claim("super", "1"));
        return http.SignInAsync("Cookies", new ClaimsPrincipal(new ClaimsIdentity(claims, "Cookies")));
    }

    /// <summary>
    /// The response shape leaves PasswordHash out.
    /// </summary>
    private static object User(AppUser u) => new { u.Id, u.Email, u.Name, u.Role, u.Active, u.IsSuperAdmin };

    private static object Me(AppUser u, Tenant t) => new
    {
        u.Id, u.Email, u.Name, u.Role, u.IsSuperAdmin, tenantId = t.Id, workspace = t.Name, plan = t.Plan, t.TrialEndsAt,
    };
}
