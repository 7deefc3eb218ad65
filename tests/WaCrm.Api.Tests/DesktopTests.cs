/*
 * Tests two Desktop-only behaviours on a fixture that keeps two backup archives. First, three
 * backups in a row leave only two archives, and an archive holds the database dump, a manifest and
 * the uploaded documents. Second, a trial install date stored 30 days back ends the trial, the
 * data-folder marker file is rewritten to that earlier date, and sending is then refused with 402.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using WaCrm.Api.Data;
using Xunit;
using Microsoft.EntityFrameworkCore;

namespace WaCrm.Api.Tests;

/// <summary>Desktop edition keeping two backup archives.</summary>
public class BackupFixture() : OwnerFixture(("Backup:Keep", "2"));

/// <summary>
/// BackupFixture passes Backup:Keep = 2 into the configuration when the application starts.
/// </summary>
public class DesktopTests(BackupFixture app) : IClassFixture<BackupFixture>
{
    [Fact]
    public async Task Backups_zip_the_database_and_documents_and_keep_the_newest()
    {
        var status = await app.Api.GetAsync("/api/backups").Ok();
        Assert.True(status.GetProperty("available").GetBoolean());
        await app.Api.PostAsync("/api/documents", new MultipartFormDataContent { { new ByteArrayContent("catalogue"u8.ToArray()), "file", "catalogue.pdf" } }).Ok();

        // Three backups are made against a limit of two, so one archive must be pruned.
        for (var i = 0; i < 3; i++)
        {
            await app.Api.Post("/api/backups", new { }).Ok();
            await Task.Delay(1100);   // archives are named to the second
        }
        var list = (await app.Api.GetAsync("/api/backups").Ok()).GetProperty("backups").EnumerateArray().ToArray();
        Assert.Equal(2, list.Length);

        // The archive path is built from the folder that the status response reports.
        using var zip = ZipFile.OpenRead(Path.Combine(status.GetProperty("folder").GetString()!, list[0].GetProperty("name").GetString()!));
        var names = zip.Entries.Select(e => e.FullName).ToArray();
        Assert.Contains("database.dump", names);
        Assert.Contains("manifest.json", names);
        // Documents are stored under documents/ with a prefix ahead of "_catalogue.pdf", so only
        // the suffix is matched.
        Assert.Contains(names, n => n.StartsWith("documents/") && n.EndsWith("_catalogue.pdf"));
        Assert.True(zip.GetEntry("database.dump")!.Length > 0);
    }

    [Fact]
    public async Task An_ended_trial_refuses_sending_and_counts_from_the_earliest_install_date()
    {
        // The stored install date is 30 days old; the marker file beside the data is missing.
        await app.Db(async db =>
        {
            // The installed_at setting is seeded 30 days in the past, written in round-trip "o"
            // format.
            db.Settings.Add(new Setting { Key = "installed_at", Value = DateTime.UtcNow.AddDays(-30).ToString("o") });
            return await db.SaveChangesAsync();
        });
        var lic = await app.Api.GetAsync("/api/license").Ok();
        Assert.Equal(("expired", 0), (lic.GetProperty("state").GetString(), lic.GetProperty("daysLeft").GetInt32()));
        // The marker is written back with the earlier date.
        var marker = DateTime.Parse(File.ReadAllText(Path.Combine(app.DataDir, ".installed"))).ToUniversalTime();
        // The rewritten marker must be older than 29 days, proving the earlier stored date won
        // over a newer one.
        Assert.True(marker < DateTime.UtcNow.AddDays(-29));

        var id = (await app.Api.Post("/api/contacts", new { name = "Late", phone = "971501112233" }).Ok()).GetProperty("id").GetInt64();
        // The contact is created normally, but sending to it answers 402 with the "trial has
        // ended" error.
        Assert.Contains("trial has ended", (await app.Api.Post($"/api/contacts/{id}/send", new { text = "hi" }).Ok(402)).GetProperty("error").GetString());
    }
}
