using System.IO;
using System.Text.Json;

namespace DraveLix.Wpf;

/// <summary>
/// Files of a game folder already proven by SHA-256. A file counts as verified only while its hash,
/// size and last write time still match, so a file changed by hand is hashed again.
/// </summary>
internal sealed class FileVerificationCache
{
    private const string StateDirectoryName = ".dravelix";
    private const string CacheFileName = "verification-cache.json";
    private readonly string _path;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    private FileVerificationCache(string path) => _path = path;

    /// <summary>A missing or unreadable cache loads empty; the files are then simply hashed again.</summary>
    public static FileVerificationCache Load(string installDirectory)
    {
        var cache = new FileVerificationCache(CachePath(installDirectory));
        try
        {
            if (File.Exists(cache._path))
                foreach (var (path, entry) in JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(cache._path)) ?? [])
                    cache._entries[path] = entry;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            cache._entries.Clear();
        }
        return cache;
    }

    public bool IsVerified(string path, FileInfo info, string sha256)
        => _entries.TryGetValue(path, out var entry)
           && string.Equals(entry.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
           && entry.Size == info.Length
           && entry.LastWriteTimeUtc == info.LastWriteTimeUtc;

    public void Record(string path, FileInfo info, string sha256)
        => _entries[path] = new Entry(sha256, info.Length, info.LastWriteTimeUtc);

    /// <summary>IOException and UnauthorizedAccessException reach the callers, which catch them.</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temporary = _path + ".part";
        File.WriteAllText(temporary, JsonSerializer.Serialize(_entries));
        File.Move(temporary, _path, true);
    }

    public static void Clear(string installDirectory)
    {
        var path = CachePath(installDirectory);
        if (File.Exists(path))
            File.Delete(path);
    }

    private static string CachePath(string installDirectory)
        => Path.Combine(installDirectory, StateDirectoryName, CacheFileName);

    private sealed record Entry(string Sha256, long Size, DateTime LastWriteTimeUtc);
}
