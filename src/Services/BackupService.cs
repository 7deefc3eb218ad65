using System.IO.Compression;
using System.Text.Json;
using Npgsql;

namespace WaCrm.Api.Services;

/// <summary>
/// Settings for the zip-compressed backups of the PostgreSQL database and the local
/// document files - so losing the database does not mean losing the CRM.
///
/// pg_dump ships with PostgreSQL, so backups are only offered where it can be
/// found in the configured folder.
///</summary>
public class BackupOptions
{
    /// <summary>How many archives to keep. Oldest are deleted first.</summary>
    public int Keep { get; set; } = 14;

    /// <summary>How often the background pass creates one.</summary>
    public double EveryHours { get; set; } = 24;

    /// <summary>The folder holding pg_dump.</summary>
    public string? PgBin { get; set; }

    /// <summary>Where to write and read the archives. Defaults to the storage folder.</summary>
    public string? Dir { get; set; }
}

public record BackupInfo(string Name, long Size, DateTime CreatedAt);

public class BackupService : BackgroundService
{
    private readonly IConfiguration _cfg;
    private readonly StorageService _storage;
    private readonly ILogger<BackupService> _log;
    private readonly BackupOptions _opt;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public BackupService(IConfiguration cfg, StorageService storage, ILogger<BackupService> log)
    {
        _cfg = cfg;
        _storage = storage;
        _log = log;
        _opt = cfg.GetSection("Backup").Get<BackupOptions>() ?? new BackupOptions();
    }

    public string Folder => Path.GetFullPath(
        _opt.Dir ?? Path.Combine(_storage.Root, "backups"));

    public bool Available => PgDump != null;
    public string? LastError { get; private set; }

    /// <summary>The full path of pg_dump in the configured folder, or null when it is not there.</summary>
    private string? PgDump
    {
        get
        {
            var name = OperatingSystem.IsWindows() ? "pg_dump.exe" : "pg_dump";
            if (!string.IsNullOrWhiteSpace(_opt.PgBin) && File.Exists(Path.Combine(_opt.PgBin, name)))
                return Path.Combine(_opt.PgBin, name);

            return null;
        }
    }

    public IReadOnlyList<BackupInfo> List()
    {
        if (!Directory.Exists(Folder)) return [];
        var dir = new DirectoryInfo(Folder);
        return dir.GetFiles("wacrm-backup-*.zip")
            .OrderByDescending(f => f.CreationTimeUtc)
            .Select(f => new BackupInfo(f.Name, f.Length, f.CreationTimeUtc))
            .ToList();
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Without pg_dump the background service ends at once and never schedules anything.
        if (!Available) return;   // nothing to do - pg_dump was not found

        // Give the database a moment to come up before the first look.
        await Task.Delay(TimeSpan.FromMinutes(2), ct);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var newest = List().FirstOrDefault();
                // The pass runs hourly but only dumps when the newest archive is older than
                // EveryHours, so a restart does not make an extra backup. Precision is therefore
                // about an hour.
                if (newest == null || DateTime.UtcNow - newest.CreatedAt > TimeSpan.FromHours(_opt.EveryHours))
                    await CreateAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Scheduled backup failed");
            }

            await Task.Delay(TimeSpan.FromHours(1), ct);
        }
    }

    /// <summary>Dumps the database and archives alongside the local documents.</summary>
    public async Task<BackupInfo> CreateAsync(CancellationToken ct = default)
    {
        var pgDump = PgDump ?? throw new InvalidOperationException("Backups are only available in the desktop app.");
        // One backup at a time: a manual request and the scheduled pass share the temp folder
        // pattern, the target folder and the pruning.
        await _gate.WaitAsync(ct);
        var work = Path.Combine(Path.GetTempPath(), "wacrm-backup-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(work);
            Directory.CreateDirectory(Folder);

            var builder = new NpgsqlConnectionStringBuilder(_cfg.GetConnectionString("Crm"));
            var dumpFile = Path.Combine(work, "database.dump");
            var psi = new System.Diagnostics.ProcessStartInfo(pgDump)
            {
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            foreach (var arg in new[]
            {
                "-h", builder.Host ?? "localhost",
                "-p", builder.Port.ToString(),
                "-U", builder.Username ?? "wacrm",
                "-Fc",                       // custom format: compressed, restorable with pg_restore
                "-f", dumpFile,
                builder.Database ?? "wacrm"
            })
                psi.ArgumentList.Add(arg);
            // The password goes through PGPASSWORD so pg_dump never prompts for it and it stays
            // out of the argument list.
            psi.Environment["PGPASSWORD"] = builder.Password ?? "";

            using (var proc = System.Diagnostics.Process.Start(psi)!)
            {
                // A cancelled backup ends pg_dump too, before its temp folder is deleted.
                using var kill = ct.Register(() => proc.Kill(true));
                // Stderr is read to the end before waiting for exit, so pg_dump cannot block on a
                // full stderr pipe while this side waits.
                var err = await proc.StandardError.ReadToEndAsync(ct);
                await proc.WaitForExitAsync(ct);
                if (proc.ExitCode != 0) throw new InvalidOperationException("pg_dump failed: " + err.Trim());
            }

            var docs = Path.Combine(_storage.Root, "documents");
            await File.WriteAllTextAsync(Path.Combine(work, "manifest.json"),
                JsonSerializer.Serialize(new
                {
                    app = "Talroria WhatsApp CRM",
                    version = 1,
                    createdAt = DateTime.UtcNow,
                    contents = new[] { "database", docs is not null && Directory.Exists(docs) ? "documents" : null }
                            .Where(x => x != null),
                    restore = "Restore from the tray icon: Restore a backup..."
                }), ct);

            // Local time is used for the name, while ordering and age checks use file creation
            // time in UTC.
            var name = $"wacrm-backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip";
            var target = Path.Combine(Folder, name);
            using (var zip = ZipFile.Open(target + ".part", ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(dumpFile, "database.dump", CompressionLevel.Optimal);
                zip.CreateEntryFromFile(Path.Combine(work, "manifest.json"), "manifest.json");
                if (Directory.Exists(docs))
                    foreach (var file in Directory.EnumerateFiles(docs, "*", SearchOption.AllDirectories))
                        zip.CreateEntryFromFile(file, "documents/" + Path.GetRelativePath(docs, file).Replace('\\', '/'),
                            CompressionLevel.Fastest);
            }
            // The archive is written under a .part name and only renamed once complete, so List
            // and the pruning pattern never see a half-written zip.
            File.Move(target + ".part", target);

            // Keep only the newest N.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("wacrm-backup-*.zip")
                         .OrderByDescending(f => f.CreationTimeUtc).Skip(Math.Max(1, _opt.Keep)))
                old.Delete();

            LastError = null;
            var fi = new FileInfo(target);
            _log.LogInformation("Backup written: {File} ({Size} bytes)", target, fi.Length);
            return new BackupInfo(fi.Name, fi.Length, fi.CreationTimeUtc);
        }
        catch (Exception ex)
        {
            // LastError keeps the last failure message for callers to show; a later successful
            // backup clears it.
            LastError = ex.Message;
            throw;
        }
        finally
        {
            // A failed archive's .part file goes too; a finished one was already renamed.
            try { foreach (var part in Directory.EnumerateFiles(Folder, "wacrm-backup-*.zip.part")) File.Delete(part); } catch { /* best effort */ }
            _gate.Release();
            // The temp folder goes whether the backup succeeded or not; a failed delete is ignored
            // so it cannot hide the original exception.
            try { Directory.Delete(work, true); } catch { /* best effort */ }
        }
    }
}
