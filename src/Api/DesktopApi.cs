/*
 * Registers endpoints under /api for reading and activating the license and for listing and
 * creating backups; each handler gets its service by parameter injection and returns that
 * service's result as the response.
 */
using WaCrm.Api.Services;

namespace WaCrm.Api.Api;

// Desktop-only endpoints: licensing and backups.
public record LicenseInput(string? Key);

public static class DesktopApi
{
    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api");

        api.MapGet("/license", async (LicenseService lic) => await lic.StatusAsync());
        // A missing key becomes an empty string, so ActivateAsync never receives null.
        api.MapPost("/license", async (LicenseInput r, LicenseService lic) => await lic.ActivateAsync(r.Key ?? ""));

        // List the backups; create one on demand.
        api.MapGet("/backups", (BackupService b) => new
        {
            available = b.Available,
            folder = b.Available ? b.Folder : null,
            lastError = b.LastError,
            backups = b.List()
        });
        api.MapPost("/backups", async (BackupService b) => await b.CreateAsync());
    }
}

public record ExtTextInput(string To, string Text, string Name, string ExternalRef, string? From = null);
