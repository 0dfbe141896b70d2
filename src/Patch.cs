namespace Launcher;

using System.IO;
using System.Text.Json;

/// The patch manifest — which game files the client wants, with hashes.
/// Keys are camelCase; paths are relative to the game folder with forward
/// slashes.
public sealed record PatchManifest(
    int SchemaVersion,
    string Version,
    LauncherRelease? Launcher,
    IReadOnlyList<PatchFile> Files,
    IReadOnlyList<string> Delete);

/// The launcher update, listed separately from the game-file patch.
public sealed record LauncherRelease(string Version, string Url, long Size, string Sha256);

public sealed record PatchFile(string Path, string Url, long Size, string Sha256);

/// Parse + validate operations that don't need the network or the UI:
/// schema check, strictly relative safe paths, and resolving a path strictly
/// inside the game directory.
public static class PatchJson
{
    public const int SchemaVersion = 1;
    public const string ManifestName = "patch_manifest.json";

    /// <summary>
    /// The Web defaults give camelCase names and case-insensitive reading. Serialize and Parse
    /// share these options, so output parses back.
    /// </summary>
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string Serialize(PatchManifest manifest) =>
        JsonSerializer.Serialize(manifest, Options);

    public static PatchManifest Parse(string json)
    {
        // JSON "null" yields null here. Malformed JSON throws JsonException, not
        // InvalidDataException.
        var m = JsonSerializer.Deserialize<PatchManifest>(json, Options)
                ?? throw new InvalidDataException("Empty manifest.");
        if (m.SchemaVersion != SchemaVersion)
            throw new InvalidDataException($"Unsupported manifest schema {m.SchemaVersion}.");
        // An absent "files" key leaves this null despite the non-nullable type.
        if (m.Files == null)
            throw new InvalidDataException("Manifest has no file list.");
        foreach (var f in m.Files)
        {
            CheckRelativePath(f.Path);
            CheckHash(f.Sha256, f.Path);
            // A size of zero is allowed, for empty files.
            if (f.Size < 0 || string.IsNullOrEmpty(f.Url))
                throw new InvalidDataException($"Bad entry for {f.Path}.");
        }
        // Same path-safety for deletions.
        foreach (var d in m.Delete ?? [])
            CheckRelativePath(d);
        if (m.Launcher != null)
        {
            CheckHash(m.Launcher.Sha256, "launcher");
            // Version.TryParse needs two to four numeric parts: "1.2" passes, "1" fails.
            if (!Version.TryParse(m.Launcher.Version, out _))
                throw new InvalidDataException($"Bad launcher version {m.Launcher.Version}.");
        }
        return m;
    }

    /// Map a manifest path onto disk, refusing anything that isn't strictly
    /// inside gameDir (and no \,:, absolute or .. tricks).
    public static string Resolve(string gameDir, string relative)
    {
        CheckRelativePath(relative);
        // The trailing separator stops a sibling like "C:\Games2\x" from passing the prefix test
        // for "C:\Games".
        var full = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(full, relative.Replace('/', Path.DirectorySeparatorChar)));
        // The check runs again on the normalized result, so the combined path is still confined.
        // Windows paths ignore case, hence OrdinalIgnoreCase.
        if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"Path escapes the game directory: {relative}");
        return target;
    }

    static void CheckRelativePath(string path)
    {
        // Empty segments reject "a//b" and a trailing "/". "." and ".." segments reject traversal.
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\\') || path.Contains(':') ||
            path.StartsWith('/') || path.Split('/').Any(p => p is "" or "." or ".."))
            throw new InvalidDataException($"Bad manifest path: {path}");
    }

    static void CheckHash(string? sha256, string what)
    {
        // Only lowercase hex passes, so an uppercase digest is refused. 64 characters is 32 bytes.
        if (sha256 == null || sha256.Length != 64 || !sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
            throw new InvalidDataException($"Bad SHA256 for {what}.");
    }
}

/// Progress of the file currently being applied.
public sealed record PatchProgress(string File, long DoneBytes, long TotalBytes);
