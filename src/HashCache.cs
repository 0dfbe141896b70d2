using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;

namespace Launcher;

/// <summary>
/// Remembers SHA-256 hashes of game files between updater scans.
///
/// Re-hashing is the expensive part of an update check. A hash only needs recomputing when
/// the file's fingerprint — path, size, last-write time — changes.
///
/// Trade-off: bytes altered with the timestamp restored defeat an unchanged mtime.
/// Verify All re-hashes everything regardless.
/// </summary>
public sealed class HashCache
{
    readonly string _file;
    /// <summary>
    /// Set is called from the parallel scan and download loops.
    /// </summary>
    readonly ConcurrentDictionary<string, Entry> _entries;

    sealed record Entry(long Size, long Ticks, string Sha256);

    public HashCache(string file)
    {
        _file = file;
        try
        {
            // Keys are full paths matched case-insensitively. A JSON null yields an empty cache.
            _entries = new ConcurrentDictionary<string, Entry>(
                JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(file))
                    ?? [],
                StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _entries = new(StringComparer.OrdinalIgnoreCase);   // absent or corrupt: rebuild as we go
        }
    }

    /// <summary>%LOCALAPPDATA%\priviTra\Launcher\hashcache.json — outside the game folder.</summary>
    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "priviTra", "Launcher", "hashcache.json");

    /// <summary>Cached SHA-256 when the file is unchanged since it was recorded; null otherwise.</summary>
    public string? Get(FileInfo info) =>
        _entries.TryGetValue(info.FullName, out var entry)
        && entry.Size == info.Length && entry.Ticks == info.LastWriteTimeUtc.Ticks
            ? entry.Sha256
            : null;

    /// <summary>
    /// Record a freshly computed (or freshly downloaded) hash against the file's current
    /// size and last-write time. Call after the last write the file will see.
    /// </summary>
    public void Set(FileInfo info, string sha256)
    {
        // FileInfo caches its stat from first access, which is stale after a download or move.
        info.Refresh();
        _entries[info.FullName] = new Entry(info.Length, info.LastWriteTimeUtc.Ticks, sha256);
    }

    public void Save()
    {
        try
        {
            // The folder may not exist on first run.
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // The copy is a snapshot taken for serializing.
            File.WriteAllText(_file, JsonSerializer.Serialize(new Dictionary<string, Entry>(_entries)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // never fail the update over the cache
        }
    }
}
