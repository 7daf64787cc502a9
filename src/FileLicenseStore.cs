/*
 * Saves the license as indented JSON in a file, or keeps it only in memory, behind the
 * ILicenseStore interface. The file store never throws. A missing or unreadable file reads back as
 * null, and failed writes or deletes are ignored. The constructor that takes a product id builds
 * the same path under the user profile that LicenseClient uses by default.
 */
using System.Text.Json;

namespace Ixnovan.License;

/// <summary>JSON 文件存储（默认），存放位置可自定义。</summary>
public sealed class FileLicenseStore : ILicenseStore
{
    public string Path { get; }
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public FileLicenseStore(string path) => Path = path;
    public FileLicenseStore(int productId) : this(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixnovan", $"{productId}.json")) { }

    public License? Get()
    {
        // Any failure, such as a missing file, a bad path or malformed JSON, becomes null, so
        // callers cannot tell "no license" apart from "unreadable license".
        try { return JsonSerializer.Deserialize<License>(File.ReadAllText(Path), Json); }
        catch { return null; }
    }

    public void Set(License license)
    {
        try
        {
            // The directory is created first because the default ~/.ixnovan folder may not exist
            // yet.
            var dir = System.IO.Path.GetDirectoryName(Path);
            // GetDirectoryName returns null or empty for a bare file name, and the current
            // directory is then used as is.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(Path, JsonSerializer.Serialize(license, Json));
        }
        catch { /* 写失败别崩 */ }
    }

    public void Clear()
    {
        // File.Delete does not throw when the file is absent, and other failures are swallowed as
        // well.
        try { File.Delete(Path); } catch { }
    }
}

/// <summary>内存存储，不落盘。</summary>
public sealed class MemoryLicenseStore : ILicenseStore
{
    /// <summary>
    /// Holds the license for the lifetime of this instance only.
    /// </summary>
    private License? _license;
    public MemoryLicenseStore(License? license = null) { _license = license; }

    public License? Get() => _license;
    public void Set(License license) => _license = license;
    public void Clear() => _license = null;
}
