namespace WaCrm.Api.Services;

public class StorageService
{
    public string Root { get; }
    public StorageService(IConfiguration cfg)
    {
        // Resolved to an absolute path once so FullPath can compare combined paths against it by
        // prefix.
        Root = Path.GetFullPath(cfg["WhatsApp:DataDir"] ?? "data");
    }


    public async Task<string> SaveAsync(byte[] bytes, string fileName, string folder)
    {
        // Keeps only the last path segment and replaces invalid characters, so a supplied name
        // can't climb out of the folder.
        var safe = string.Concat(Path.GetFileName(fileName).Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        if (string.IsNullOrWhiteSpace(safe)) safe = "file";
        // The GUID prefix keeps two uploads with the same name from overwriting each other.
        var rel = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMM"), $"{Guid.NewGuid():N}_{safe}");
        var full = Path.Combine(Root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        await File.WriteAllBytesAsync(full, bytes);
        return rel;
    }

    public string FullPath(string rel)
    {
        var p = Path.GetFullPath(Path.Combine(Root, rel));
        // Rejects relative paths like "../x" that resolve outside Root after normalization; the
        // trailing separator keeps a sibling folder such as "data-old" from passing as "data".
        if (!p.StartsWith(Path.TrimEndingDirectorySeparator(Root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException();
        return p;
    }
}
