using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Launcher;

/// <summary>
/// Diffs and downloads game files against the patch server's manifest, with size + SHA-256
/// integrity checks. Freshly downloaded files are hashed. Files already on disk are checked
/// too, so a damaged file gets re-fetched.
/// </summary>
public sealed class PatchService : IPatchService
{
    const int Parallelism = 4;
    const int Attempts = 3;

    readonly HttpClient _http;
    readonly Uri _manifestUrl;
    readonly HashCache _cache;

    public PatchService(HttpClient http, Uri manifestUrl, HashCache cache)
    {
        _http = http;
        _manifestUrl = manifestUrl;
        _cache = cache;
    }

    public async Task<PatchManifest> GetManifestAsync(CancellationToken ct)
    {
        // Ask for a fresh copy rather than one served from a cache.
        using var request = new HttpRequestMessage(HttpMethod.Get, _manifestUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var resp = await _http.SendAsync(request, ct);
        resp.EnsureSuccessStatusCode();
        return PatchJson.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>
    /// Files that need to be (re)downloaded, judged by size + sha256. The on-disk hash comes
    /// from <see cref="HashCache"/> when the stat is unchanged. Only then does the launcher
    /// skip reading the whole file.
    /// </summary>
    public async Task<IReadOnlyList<PatchFile>> FindOutdatedAsync(PatchManifest manifest, string gameDir,
                                                                  bool verifyAll,
                                                                  IProgress<PatchProgress>? progress,
                                                                  CancellationToken ct)
    {
        var outdated = new ConcurrentBag<PatchFile>();
        // Progress counts bytes checked, not bytes hashed, so files skipped by the size test or
        // the cache still advance the bar.
        long total = manifest.Files.Sum(f => f.Size), done = 0;

        await Parallel.ForEachAsync(manifest.Files,
            new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
            async (f, token) =>
            {
                var info = new FileInfo(PatchJson.Resolve(gameDir, f.Path));
                if (!info.Exists || info.Length != f.Size)
                {
                    outdated.Add(f);   // missing or wrong size: skip hashing entirely
                }
                else
                {
                    // Verify All bypasses the cache, so every file of the right size is hashed
                    // from disk.
                    string? sha = verifyAll ? null : _cache.Get(info);   // null when not cached or stale
                    if (sha is not null)
                    {
                        if (sha != f.Sha256) outdated.Add(f);   // cache already says the bytes differ
                    }
                    else
                    {
                        sha = await HashFileAsync(info.FullName, token);
                        // The hash is recorded even on a mismatch, so an unchanged bad file is not
                        // re-hashed before it is replaced.
                        _cache.Set(info, sha);
                        if (sha != f.Sha256) outdated.Add(f);
                    }
                }
                // The body runs on up to four files at once, so the shared counter must be added
                // atomically.
                progress?.Report(new PatchProgress(f.Path, Interlocked.Add(ref done, f.Size), total));
            });

        _cache.Save();   // one write per scan instead of one per miss
        // ConcurrentBag has no defined order; sorting gives callers a stable list.
        return outdated.OrderBy(f => f.Path, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Downloads every given file into gameDir, verifying size + SHA-256 after each transfer.</summary>
    public async Task ApplyAsync(PatchManifest manifest, IReadOnlyList<PatchFile> files,
                                 string gameDir, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        long total = files.Sum(f => f.Size), done = 0;

        // The cache is updated per file as it lands, but holds back the Save() to a single
        // write at the end — the same discipline FindOutdatedAsync uses.
        try
        {
            await Parallel.ForEachAsync(files,
                new ParallelOptions { MaxDegreeOfParallelism = Parallelism, CancellationToken = ct },
                async (f, token) =>
                {
                    string target = PatchJson.Resolve(gameDir, f.Path);
                    await DownloadAsync(new Uri(_manifestUrl, f.Url), target, f.Size, f.Sha256,
                        n => progress?.Report(new PatchProgress(f.Path,
                            Math.Min(Interlocked.Add(ref done, n), total), total)), token);
                    // DownloadAsync returns only after size and hash matched, so the manifest hash
                    // describes the moved file.
                    _cache.Set(new FileInfo(target), f.Sha256);   // streamed sha256 == manifest sha256
                });
        }
        finally
        {
            // Runs on failure or cancel too, keeping hashes of files that did land.
            _cache.Save();
        }

        // Retired files go only after every download succeeded; an exception skips this loop. A
        // null list counts as empty.
        foreach (var rel in manifest.Delete ?? [])
        {
            var path = PatchJson.Resolve(gameDir, rel);
            // File.Delete refuses read-only files, so attributes are cleared first.
            if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
        }
    }

    /// <summary>
    /// Downloads to target + ".part" (resuming across attempts), then moves it into place.
    /// Resuming re-hashes the part that is already on disk before new bytes are appended.
    /// </summary>
    public async Task DownloadAsync(Uri url, string target, long size, string sha256,
                                    Action<long>? onBytes, CancellationToken ct)
    {
        string part = target + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // Bytes of this file already passed to onBytes: a retry, resumed or started over, reports
        // only what goes past them.
        long reported = 0;
        // Only success breaks out; the third failure is not caught and propagates.
        for (int attempt = 1; ; attempt++)
        {
            long at = 0;   // how far this attempt has got
            Action<long> count = n => { at += n; if (at > reported) { onBytes?.Invoke(at - reported); reported = at; } };
            try { await DownloadPartAsync(url, part, size, sha256, count, ct); break; }
            catch (Exception ex) when (attempt < Attempts && ex is HttpRequestException or IOException)
            {
                // Only HTTP and IO errors are retried. A size or hash mismatch throws
                // InvalidDataException, which the filter does not match, so it fails at once.
                await Task.Delay(700 * (1 << (attempt - 1)), ct);   // 0.7s, 1.4s between tries
            }
        }

        File.Move(part, target, overwrite: true);
    }

    async Task DownloadPartAsync(Uri url, string part, long size, string sha256,
                                 Action<long>? onBytes, CancellationToken ct)
    {
        long have = File.Exists(part) ? new FileInfo(part).Length : 0;
        // A leftover exactly the full size would request an empty range.
        if (have >= size) have = 0;   // nothing to resume (or a corrupt leftover)

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // An open-ended range asks for everything from byte "have" on.
        if (have > 0) req.Headers.Range = new RangeHeaderValue(have, null);
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();
        // A plain 200 sends the whole body, and Create below truncates the leftover.
        if (resp.StatusCode != HttpStatusCode.PartialContent) have = 0;   // server ignored Range: start over

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using var file = new FileStream(part, have > 0 ? FileMode.Open : FileMode.Create,
                                              FileAccess.ReadWrite, FileShare.None, 64 * 1024, useAsync: true);
        // The kept prefix is hashed first so the final hash covers the whole file.
        if (have > 0)
        {
            var buffer = new byte[64 * 1024];
            while (file.Position < have)
            {
                var r = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, have - file.Position)), ct);
                if (r <= 0) break;
                hash.AppendData(buffer, 0, r);
            }
            // Trims anything past the resume point, where appended bytes start.
            file.SetLength(have);
            // Counts resumed bytes so progress starts where the leftover ends.
            onBytes?.Invoke(have);
        }

        await using var body = await resp.Content.ReadAsStreamAsync(ct);
        var buf = new byte[64 * 1024];
        int read;
        while ((read = await body.ReadAsync(buf, ct)) > 0)
        {
            if (file.Position + read > size) break;   // server longer than the manifest promised: bail, then reject
            await file.WriteAsync(buf.AsMemory(0, read), ct);
            hash.AppendData(buf, 0, read);
            onBytes?.Invoke(read);
        }

        // The manifest hash is compared ordinally with lower-case hex, so it must be lower-case to
        // match.
        if (file.Length != size || Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha256)
        {
            // The stream holds the file with FileShare.None, so it must close before the delete.
            file.Dispose();
            File.Delete(part);   // corrupt/incomplete: next attempt starts clean
            throw new InvalidDataException($"Downloaded file does not match the manifest: {url}");
        }
    }

    /// <summary>SHA-256 as lower-case hex, streamed off disk in 1 MiB reads.</summary>
    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(file, ct)).ToLowerInvariant();
    }
}
