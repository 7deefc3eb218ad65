namespace WaCrm.Api.Services;

using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WaCrm.Api.Api;
using WaCrm.Api.Data;

public record LicenseStatus(string State, int? DaysLeft, string? LicensedTo, string? Expires, string MachineCode, string? Problem);

/// <summary>
/// The self-hosted product is licensed per install: a desk with 14 free
/// trial days, then a signed key bound to this server. The install identity is
/// a fixed 16-character code the buyer reads out so the key can be issued;
/// licence keys are short ECDSA-signed tokens.
/// </summary>
public class LicenseService(IServiceScopeFactory scopes, AppOptions app, StorageService storage, ILogger<LicenseService> log)
{
    public const int TrialDays = 14;

    /// <summary>The vendor's public key used to check licence signatures.</summary>
    const string PublicKeyPem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjR0c279MgJHHCbeP7qaF42WcQw5V
        D54jZb4rvIj6qsQnDVhXwRGTSWy+2SBMYHyT3FFCPhT9KT/T4VP6ZPek0g==
        -----END PUBLIC KEY-----
        """;

    LicenseStatus? _cached;
    DateTime _cachedAt;

    public string MachineCode { get; } = ComputeMachineCode();

    static string ComputeMachineCode()
    {
        string? raw = null;
        try
        {
            if (OperatingSystem.IsWindows())
                raw = Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            else if (File.Exists("/etc/machine-id"))
                raw = File.ReadAllText("/etc/machine-id").Trim();
        }
        catch { /* fall back below */ }
        // Falls back to the host name when no OS identity can be read, so renaming the host
        // changes the code and breaks a bound key.
        raw ??= Environment.MachineName;

        // The "talroria-wcrm|" prefix is part of every code; changing it gives every install a new
        // code and orphans every key already issued for the old one.
        var h = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("talroria-wcrm|" + raw));
        // 16 characters from a Crockford-ish alphabet — easy to read and type.
        var alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Only the first 16 of the 32 hash bytes are used. 256 is a multiple of 32, so b % 32
        // lands evenly on the alphabet; a longer or shorter alphabet would bias some letters.
        var chars = h.Take(16).Select(b => alphabet[b % alphabet.Length]).ToArray();
        return $"{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}-{new string(chars, 12, 4)}";
    }

    public async Task<LicenseStatus> StatusAsync(bool refresh = false)
    {
        if (app.IsSaas) return new LicenseStatus("saas", null, null, null, MachineCode, null);
        // Results are held for five minutes per service instance, so a trial ending or a key
        // expiring can take up to that long to show; refresh skips the cache.
        if (!refresh && _cached != null && DateTime.UtcNow - _cachedAt < TimeSpan.FromMinutes(5))
            return _cached;

        // License/trial is per-instance — it does not live in a tenant.
        using var ws = TenantScope.Use(1);
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();

        string? keyRaw = null;
        var row = await db.Settings.AsNoTracking().FirstOrDefaultAsync(s => s.Key == "license");
        if (row != null) keyRaw = row.Value;

        string? problem = null;
        if (!string.IsNullOrWhiteSpace(keyRaw))
        {
            var (licence, why) = Verify(keyRaw);
            if (licence != null)
            {
                // Rounds up to the next whole day, counted to midnight UTC at the start of the
                // expiry date; no expiry gives null days.
                int? days = licence.Expires is { } ex
                    ? (int)Math.Ceiling((ex.ToDateTime(TimeOnly.MinValue) - DateTime.UtcNow).TotalDays)
                    : null;
                return Remember(new LicenseStatus("licensed", days, licence.Name,
                    licence.Expires?.ToString("yyyy-MM-dd"), MachineCode, null));
            }
            // A stored key that fails verification does not block the trial; its reason is carried
            // into the trial or expired status.
            problem = why;
        }

        var started = await TrialStartAsync(db);
        // Whole elapsed days are floored: at 13.9 days left is 14 - 13 = 1, at exactly 14 days
        // left is 0 and the trial is expired.
        var left = TrialDays - (int)Math.Floor((DateTime.UtcNow - started).TotalDays);
        if (left > 0)
            return Remember(new LicenseStatus("trial", left, null, null, MachineCode, problem));
        return Remember(new LicenseStatus("expired", 0, null, null, MachineCode,
            problem ?? $"The {TrialDays}-day trial has ended. Enter a licence key to keep sending."));
    }

    LicenseStatus Remember(LicenseStatus s) { _cached = s; _cachedAt = DateTime.UtcNow; return s; }

    /// <summary>When this desk was installed. Anchored from three clocks so that
    /// resetting the database cannot restart the trial: the marker file beside
    /// the uploads, the stored install date, and "now" the first time anyone looks.
    /// The earliest value always wins.</summary>
    async Task<DateTime> TrialStartAsync(CrmDb db)
    {
        var marker = Path.Combine(storage.Root, ".installed");
        DateTime? fromFile = File.Exists(marker)
            && DateTime.TryParse(File.ReadAllText(marker).Trim(), null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed)
                ? parsed : null;

        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == "installed_at");
        DateTime? stored = row != null && DateTime.TryParse(row.Value, null,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var p) ? p : null;

        // The earliest of the three wins, so a lost file or a wiped settings row cannot move the
        // start later; the missing one is rewritten from the survivor below.
        var started = (new[] { fromFile, stored, DateTime.UtcNow }).Where(x => x != null).Min()!.Value;

        // Only written when absent or unparsable, so an existing earlier date is never
        // overwritten.
        if (stored == null)
        {
            db.Settings.Add(new Data.Setting { Key = "installed_at", Value = started.ToString("o") });
            await db.SaveChangesAsync();
        }
        if (fromFile == null)
        {
            Directory.CreateDirectory(storage.Root);
            await File.WriteAllTextAsync(marker, started.ToString("o"));
        }
        return started;
    }

    record Licence(string Name, string Machine, DateOnly? Expires);

    /// <summary>Check a signed key. Payload is {"name","machine","expires"} where
    /// machine is either the install code or "*" for a deployment key.</summary>
    (Licence? licence, string? problem) Verify(string key)
    {
        try
        {
            var parts = key.Trim().Split('.');
            // A key is three dot-separated parts: the "WCRM1" tag, the base64url JSON payload, and
            // the signature over the decoded payload bytes.
            if (parts.Length != 3 || parts[0] != "WCRM1") return (null, "That is not a Talroria WhatsApp CRM licence key.");

            var payload = FromB64(parts[1]);
            using var ec = System.Security.Cryptography.ECDsa.Create();
            ec.ImportFromPem(PublicKeyPem.AsSpan());
            if (!ec.VerifyData(payload, FromB64(parts[2]), System.Security.Cryptography.HashAlgorithmName.SHA256))
                return (null, "The licence key is not valid.");

            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            var machine = root.GetProperty("machine").GetString() ?? "";
            // The code match ignores case; "*" accepts any machine.
            if (!string.Equals(machine, MachineCode, StringComparison.OrdinalIgnoreCase) && machine != "*")
                return (null, $"This licence is for another computer ({machine}). This computer's code is {MachineCode}.");

            // A missing, non-string or unparsable expiry is treated as no expiry at all.
            DateOnly? expires = root.TryGetProperty("expires", out var expEl)
                && expEl.ValueKind == JsonValueKind.String
                && DateOnly.TryParse(expEl.GetString(), out var d) ? d : null;
            // The key still works on its expiry date and is refused from the next UTC day.
            if (expires != null && expires < DateOnly.FromDateTime(DateTime.UtcNow))
                return (null, "The licence expired on " + expires.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + ".");

            return (new Licence(root.GetProperty("name").GetString() ?? "", machine, expires), null);
        }
        catch (Exception e)
        {
            log.LogInformation("Licence key rejected: {Error}", e.Message);
            return (null, "The licence key is not valid.");
        }
    }

    /// <summary>Store a key after checking it locally. Returns the status, or
    /// throws with the reason the key was refused.</summary>
    public async Task<LicenseStatus> ActivateAsync(string key)
    {
        var (licence, why) = Verify(key);
        // The key is checked before anything is stored, so a refused key never replaces the one
        // already saved.
        if (licence == null) throw new ArgumentException(why);

        using var ws = TenantScope.Use(1);
        using var scope = scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<CrmDb>();
        var row = await db.Settings.FirstOrDefaultAsync(s => s.Key == "license");
        if (row == null) db.Settings.Add(new Data.Setting { Key = "license", Value = key.Trim() });
        else row.Value = key.Trim();
        await db.SaveChangesAsync();
        // Forces a fresh read so the cache does not keep reporting the old state after activation.
        return await StatusAsync(refresh: true);
    }

    /// <summary>Throws when a send is not allowed, so the API can say why.</summary>
    public async Task EnsureCanSendAsync()
    {
        var s = await StatusAsync();
        // Only "expired" blocks sending; "trial", "licensed" and "saas" all pass.
        if (s.State == "expired") throw new LicenseRequiredException(s.Problem ?? "A licence is required to send messages.");
    }

    static byte[] FromB64(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the '=' padding that base64url drops: a 6-character part gets 2, a multiple of
        // 4 gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}

public class LicenseRequiredException(string message) : InvalidOperationException(message);
