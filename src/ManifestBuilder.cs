/*
 * Builds and publishes game patches to an output folder that holds content-addressed blobs, a
 * launcher and patch_manifest.json. PlanAsync hashes every non-excluded game file, optionally
 * using a HashCache, and compares the hashes with the last published manifest. It returns a
 * PatchPlan that carries the new manifest, the upload and delete lists, and the set of blobs
 * already present. Publish then checks that no other publish has happened since the plan was made.
 * It copies the missing blobs and the launcher with hash or size checks, and writes the manifest
 * last. BuildAsync runs both steps with no cache or progress.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace Launcher;

/// <summary>Builds a patch in two steps: <see cref="PlanAsync"/> hashes the game folder and compares it
/// with what is already published, and <see cref="Publish"/> writes what that plan needs.</summary>
public static class ManifestBuilder
{
    public const string LauncherFileName = "talvoLio.exe";
    public const string LegacyLauncherFileName = "evnoTraLauncher.exe";

    public const string IgnoreFileName = ".patchignore";

    /// <summary>
    /// Patterns follow the IsMatch rules, and both launcher names are kept out of the game file
    /// list.
    /// </summary>
    public static readonly string[] DefaultExcludes =
    [
        LauncherFileName, LegacyLauncherFileName,
        "*.part", "*.new", "*.old", "*.log", "*.dmp", "imgui.ini",
        "logs/", "Cache/", "_backups/",
    ];

    /// <summary>The last manifest written to <paramref name="outDir"/>, the base for incremental builds.</summary>
    public static PatchManifest? ReadPublished(string outDir)
    {
        string file = Path.Combine(outDir, "patch_manifest.json");
        return File.Exists(file) ? PatchJson.Parse(File.ReadAllText(file)) : null;
    }

    /// <summary>yyyy.MM.dd.N, where N is one past the previous version's counter for today, or 1.</summary>
    public static string NextVersion(string? previous, DateTime today)
    {
        // Example: if previous is today's prefix followed by ".3", the result ends in ".4". A
        // previous version from another day, or one whose counter has a sign or spaces
        // (NumberStyles.None rejects them), restarts at ".1".
        string date = today.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
        return previous is not null && previous.StartsWith(date + ".", StringComparison.Ordinal) &&
               int.TryParse(previous.AsSpan(date.Length + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int n)
            ? $"{date}.{n + 1}"
            : date + ".1";
    }

    /// <summary>Hash the game folder and compare it against what is published in <paramref name="outDir"/>.
    /// Nothing under <paramref name="outDir"/> is written here.</summary>
    public static async Task<PatchPlan> PlanAsync(
        string gameDir, string outDir, string? version, string? launcherExe,
        IEnumerable<string> excludes, HashCache? cache, IProgress<PatchProgress>? progress,
        CancellationToken ct)
    {
        // The trailing separator makes the slice below yield paths like "Data/a.pak" with no
        // leading separator; trimming first avoids a doubled one.
        string root = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Directory.Exists(root)) throw new DirectoryNotFoundException($"Game folder not found: {gameDir}");
        if (launcherExe is not null && !File.Exists(launcherExe)) throw new FileNotFoundException($"Launcher not found: {launcherExe}");

        PatchManifest? previous = ReadPublished(outDir);
        // Order does not matter here, since a file is dropped if any built-in, caller or
        // .patchignore pattern matches it.
        string[] patterns = [.. DefaultExcludes.Concat(excludes).Concat(ReadIgnoreFile(root))];
        // Relative paths always use '/', so patterns and manifest entries look the same on any OS.
        // Sorting case-insensitively keeps the manifest's file order stable between builds.
        List<(FileInfo Info, string Rel)> sources = [.. new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories)
            .Select(info => (info, Rel: info.FullName[root.Length..].Replace(Path.DirectorySeparatorChar, '/')))
            .Where(f => !patterns.Any(p => IsMatch(f.Rel, p)))
            .OrderBy(f => f.Rel, StringComparer.OrdinalIgnoreCase)];
        long total = sources.Sum(f => f.Info.Length);
        long done = 0;
        PatchFile[] hashed = new PatchFile[sources.Count];

        // Results are stored by index, so hashed keeps the sorted order however the four workers
        // finish. done is shared between workers, hence Interlocked, and progress reports may
        // arrive out of order.
        await Parallel.ForEachAsync(Enumerable.Range(0, sources.Count),
            new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct },
            async (i, token) =>
            {
                (FileInfo info, string rel) = sources[i];
                long size = info.Length;
                string sha = await HashAsync(info, cache, token);
                hashed[i] = new PatchFile(rel, BlobUrl(sha), size, sha);
                progress?.Report(new PatchProgress(rel, Interlocked.Add(ref done, size), total));
            });

        List<PatchFile> current = [.. hashed];

        // With no launcherExe, the previously published launcher entry is carried forward
        // unchanged.
        LauncherRelease? shippedLauncher = previous?.Launcher;
        if (launcherExe is not null)
        {
            var launcherInfo = new FileInfo(launcherExe);
            string launcherSha = await HashAsync(launcherInfo, cache, ct);
            // A launcher without a FileVersion resource stops the plan. Its URL is named by its
            // hash, so a changed launcher always gets a new path.
            shippedLauncher = new LauncherRelease(
                FileVersionInfo.GetVersionInfo(launcherExe).FileVersion
                    ?? throw new InvalidDataException($"{launcherExe} has no file version."),
                $"launcher/{launcherSha}.exe", launcherInfo.Length, launcherSha);
        }
        // Saved once, after the game files and the launcher have all been hashed.
        cache?.Save();

        HashSet<string> currentPaths = new(current.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> shipped = previous?.Files.ToDictionary(f => f.Path, f => f.Sha256, StringComparer.OrdinalIgnoreCase)
                                             ?? new(StringComparer.OrdinalIgnoreCase);
        // The manifest's delete list builds up over versions: paths shipped last time, plus paths
        // already listed for deletion, minus anything present again. A file removed two versions
        // ago stays listed until it reappears.
        PatchManifest manifest = new(PatchJson.SchemaVersion, version ?? NextVersion(previous?.Version, DateTime.Now),
            shippedLauncher, current,
            [.. shipped.Keys.Concat(previous?.Delete ?? []).Where(p => !currentPaths.Contains(p)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)]);

        // Upload holds files that are new or whose hash changed. Delete holds only this round's
        // removals, unlike the manifest's accumulated list.
        List<PatchFile> upload = [.. current.Where(f => !shipped.TryGetValue(f.Path, out string? s) || s != f.Sha256)];
        List<string> delete = [.. shipped.Keys.Where(p => !currentPaths.Contains(p)).OrderBy(p => p, StringComparer.OrdinalIgnoreCase)];
        HashSet<string> published = PublishedBlobs(outDir, previous);
        // Bytes are counted once per distinct hash, so two paths with identical content add their
        // size only once.
        long bytesToCopy = current.Where(f => !published.Contains(f.Sha256)).DistinctBy(f => f.Sha256).Sum(f => f.Size);
        if (shippedLauncher is not null && launcherExe is not null && shippedLauncher.Sha256 != previous?.Launcher?.Sha256) bytesToCopy += shippedLauncher.Size;
        return new PatchPlan(manifest, previous, root, launcherExe, outDir, upload, delete, bytesToCopy, published);
    }

    /// <summary>Blobs already published. Without a <paramref name="previous"/> manifest the blob store
    /// itself is the only evidence, where each blob is named by its 64-character hash.</summary>
    private static HashSet<string> PublishedBlobs(string outDir, PatchManifest? previous)
    {
        HashSet<string> blobs = new(StringComparer.OrdinalIgnoreCase);
        // When a manifest exists, only its file hashes count as published and the blob store is
        // not scanned.
        if (previous is not null) { blobs.UnionWith(previous.Files.Select(f => f.Sha256)); return blobs; }
        string root = Path.Combine(outDir, "files");
        // The 64-character filter drops leftover temporary files, since a hash plus ".tmp" is 68
        // characters.
        if (Directory.Exists(root)) blobs.UnionWith(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(Path.GetFileName).Where(n => n!.Length == 64)!);
        return blobs;
    }

    /// <summary>Writes the planned blobs, the launcher and then the manifest, in that
    /// order, so a game updater reading the manifest can never face a blob that is not there yet.</summary>
    public static void Publish(PatchPlan plan, CancellationToken ct = default, IProgress<PatchProgress>? progress = null)
    {
        PatchManifest manifest = plan.Manifest;
        // This compares the version on disk with the version the plan started from. Both are null
        // when nothing had been published, so a first publish passes.
        if (ReadPublished(plan.OutDir)?.Version != plan.Previous?.Version)
            throw new InvalidDataException("Another publish happened since this analysis: analyze again.");

        // A blob is addressed by its hash, so only blobs not yet published are copied; nothing is
        // removed when a file is deleted or replaced.
        List<PatchFile> missing = [.. manifest.Files.DistinctBy(f => f.Sha256).Where(f => !plan.PublishedBlobs.Contains(f.Sha256))];
        long total = missing.Sum(f => f.Size), done = 0;
        // Parallel.ForEach wraps failures in AggregateException. The catch rethrows the first
        // inner exception with its original stack, so callers see the InvalidDataException from
        // CopyBlob directly.
        try
        {
            Parallel.ForEach(missing, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, f =>
            {
                CopyBlob(Path.Combine(plan.GameDir, f.Path.Replace('/', Path.DirectorySeparatorChar)), BlobPath(plan.OutDir, f.Sha256), f.Sha256, f.Path);
                progress?.Report(new PatchProgress(f.Path, Interlocked.Add(ref done, f.Size), total));
            });
        }
        catch (AggregateException ex) { ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw(); }

        if (manifest.Launcher is not null && plan.LauncherExe is not null && plan.LauncherChanged)
        {
            string cached = Path.Combine(plan.OutDir, manifest.Launcher.Url.Replace('/', Path.DirectorySeparatorChar));
            // The launcher is first stored under its hash URL, then copied from that blob to both
            // fixed names at the output root.
            CopyBlob(plan.LauncherExe, cached, manifest.Launcher.Sha256, LauncherFileName);
            CopyOnTarget(cached, Path.Combine(plan.OutDir, LauncherFileName), manifest.Launcher.Size);
            CopyOnTarget(cached, Path.Combine(plan.OutDir, LegacyLauncherFileName), manifest.Launcher.Size);
        }

        string json = PatchJson.Serialize(manifest);
        // The history copy is written before the live manifest. A failure between the two writes
        // leaves the old manifest live, and the next plan still starts from it.
        string historyFile = Path.Combine(plan.OutDir, "history", manifest.Version + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(historyFile)!);
        File.WriteAllText(historyFile, json);
        string file = Path.Combine(plan.OutDir, "patch_manifest.json");
        // Writing to .tmp and then replacing means readers see either the whole old manifest or
        // the whole new one.
        File.WriteAllText(file + ".tmp", json);
        File.Move(file + ".tmp", file, true);
    }

    public static async Task<PatchManifest> BuildAsync(
        string gameDir, string outDir, string? version, string? launcherExe,
        IEnumerable<string> excludes, CancellationToken ct)
    {
        PatchPlan plan = await PlanAsync(gameDir, outDir, version, launcherExe, excludes, null, null, ct);
        Publish(plan, ct);
        return plan.Manifest;
    }

    /// <summary>Blank lines and #comments; .patchignore itself is always excluded so the launcher never installs it.</summary>
    private static IEnumerable<string> ReadIgnoreFile(string root)
    {
        string file = Path.Combine(root, IgnoreFileName);
        // Lines are trimmed before the '#' test, so indented comments are skipped too. The
        // appended bare name matches .patchignore in any folder.
        return (File.Exists(file) ? File.ReadAllLines(file) : [])
            .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).Append(IgnoreFileName);
    }

    /// <summary>trailing-slash folder prefix (logs/), extension (*.part), bare name, or full relative path</summary>
    public static bool IsMatch(string rel, string pattern) =>
        pattern.EndsWith('/') ? rel.StartsWith(pattern, StringComparison.OrdinalIgnoreCase) :
        pattern.StartsWith("*.") ? rel.EndsWith(pattern[1..], StringComparison.OrdinalIgnoreCase) :
        rel.Equals(pattern, StringComparison.OrdinalIgnoreCase) || Path.GetFileName(rel).Equals(pattern, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The first two hash characters form a shard folder: a hash starting "ab" lives under
    /// "files/ab/".
    /// </summary>
    private static string BlobUrl(string sha) => "files/" + sha[..2] + "/" + sha;
    private static string BlobPath(string outDir, string sha) => Path.Combine(outDir, "files", sha[..2], sha);

    private static async Task<string> HashAsync(FileInfo info, HashCache? cache, CancellationToken ct)
    {
        // On a cache hit the file is not read at all. A fresh hash is stored back so a later Save
        // can keep it.
        string? sha = cache?.Get(info);
        if (sha is not null) return sha;
        sha = await PatchService.HashFileAsync(info.FullName, ct);
        cache?.Set(info, sha);
        return sha;
    }

    private static void CopyBlob(string source, string blob, string sha256, string what)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(blob)!);
        string temp = blob + ".tmp";

        // The file is hashed while it is being copied, so the bytes checked are exactly the bytes
        // written. A file edited since the plan is caught here.
        using (var algorithm = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            using (var read = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
            using (var write = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024))
            {
                byte[] buffer = new byte[1024 * 1024];
                for (int n; (n = read.Read(buffer)) > 0;)
                {
                    algorithm.AppendData(buffer, 0, n);
                    write.Write(buffer, 0, n);
                }
            }
            // The check runs after the streams are closed, so the temp file can be deleted or
            // moved. The comparison is ordinal against lowercase hex, so sha256 must be lowercase
            // to match.
            if (Convert.ToHexString(algorithm.GetHashAndReset()).ToLowerInvariant() != sha256)
            {
                File.Delete(temp);
                throw new InvalidDataException($"{what} changed since the analysis: analyze again.");
            }
        }

        // Written to a temporary file and moved, so a crash mid-copy never leaves a torn blob at the final path.
        File.Move(temp, blob, true);
    }

    /// <summary>
    /// Only the length is checked here, not the hash. The copy goes through a .tmp file so the
    /// final name is replaced in one move.
    /// </summary>
    private static void CopyOnTarget(string source, string target, long size)
    {
        string temp = target + ".tmp";
        File.Copy(source, temp, true);
        if (new FileInfo(temp).Length != size) { File.Delete(temp); throw new InvalidDataException($"{Path.GetFileName(target)}: copy is incomplete, publish again."); }
        File.Move(temp, target, true);
    }
}
