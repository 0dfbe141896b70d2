/*
 * Tests the launcher's self-update. It decides from the manifest whether a newer launcher exists,
 * downloads it from a local patch server and swaps it in beside the running exe, refuses a
 * download whose hash is wrong, and replaces an older installed copy with the running one. Two
 * real assemblies with different file versions act as the older and newer builds, and
 * ManifestBuilder publishes the newer one, so its blob and hash come from the real publish path.
 */
using System.ComponentModel;

namespace Launcher.Tests;

public class LauncherUpdateServiceTests
{
    // Two managed files of known, different file versions serve as launcher builds.
    static readonly string Older = typeof(LauncherUpdateServiceTests).Assembly.Location;   // 1.0.0.0
    static readonly string Newer = typeof(FactAttribute).Assembly.Location;                // xunit 2.9.x

    /// <summary>
    /// Connects a PatchService, with a new HttpClient and a hash cache inside the temp dir, to an
    /// update service for the given manifest URL and exe path.
    /// </summary>
    static LauncherUpdateService Service(Uri manifestUrl, string exe, TempDir dir) =>
        new(new PatchService(new HttpClient(), manifestUrl, new HashCache(dir.File("hashcache.json"))), manifestUrl, exe);

    /// <summary>
    /// Builds a manifest with no files or deletions in which only the launcher entry and its
    /// version vary.
    /// </summary>
    static PatchManifest Manifest(string? launcherVersion) => new(1, "2026.12.15.1",
        launcherVersion == null ? null : new LauncherRelease(launcherVersion, "launcher/x.exe", 1, new string('0', 64)), [], []);

    [Fact]
    public void An_update_is_available_only_for_a_newer_release()
    {
        using var dir = new TempDir();
        var service = Service(new Uri("http://localhost/patch_manifest.json"), dir.File("talvoLio.exe"), dir);
        var current = LauncherUpdateService.CurrentVersion;
        // A build number one above the running version counts as an update; the same version or no
        // launcher entry does not.
        Assert.True(service.IsUpdateAvailable(Manifest(new Version(current.Major, current.Minor, current.Build + 1).ToString())));
        Assert.False(service.IsUpdateAvailable(Manifest(current.ToString())));
        Assert.False(service.IsUpdateAvailable(Manifest(null)));
    }

    [Fact]
    public async Task The_update_replaces_the_exe_and_starts_it()
    {
        using var dir = new TempDir();
        dir.File("game/TClient.exe", "game");
        // Publishing with the newer assembly as launcher puts it and its hash in the output folder
        // that the server then serves.
        await ManifestBuilder.BuildAsync(dir.File("game"), dir.File("out"), null, Newer, [], CancellationToken.None);
        using var server = new PatchServer(dir.File("out"));
        var exe = dir.File("install/talvoLio.exe", "running launcher");
        var service = Service(server.ManifestUrl, exe, dir);
        // The release is read back through a separate PatchService, so it carries the URL and hash
        // the server publishes.
        var release = (await new PatchService(new HttpClient(), server.ManifestUrl, new HashCache(dir.File("cache.json")))
            .GetManifestAsync(CancellationToken.None)).Launcher!;

        // A Windows exe cannot start here: the start is the last step, and its failure comes through.
        await Assert.ThrowsAsync<Win32Exception>(() => service.UpdateAndRestartAsync(release, CancellationToken.None));

        // Although the start failed, the swap already happened: the new bytes are in place, the
        // previous exe is kept as .old and no .new is left.
        Assert.Equal(File.ReadAllBytes(Newer), File.ReadAllBytes(exe));
        Assert.Equal("running launcher", File.ReadAllText(exe + ".old"));
        Assert.False(File.Exists(exe + ".new"));
    }

    [Fact]
    public async Task A_download_that_does_not_match_its_hash_leaves_the_exe_alone()
    {
        using var dir = new TempDir();
        dir.File("game/TClient.exe", "game");
        var manifest = await ManifestBuilder.BuildAsync(dir.File("game"), dir.File("out"), null, Newer, [], CancellationToken.None);
        var blob = dir.File("out/" + manifest.Launcher!.Url);
        // Zeroing the blob keeps its size but breaks its hash.
        File.WriteAllBytes(blob, new byte[new FileInfo(blob).Length]);
        using var server = new PatchServer(dir.File("out"));
        var exe = dir.File("install/talvoLio.exe", "running launcher");

        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Service(server.ManifestUrl, exe, dir).UpdateAndRestartAsync(manifest.Launcher, CancellationToken.None));

        Assert.Equal("running launcher", File.ReadAllText(exe));
        // Only the original exe remains, so the refused download leaves no .new or .old behind.
        Assert.Equal(["talvoLio.exe"], Directory.GetFiles(dir.File("install")).Select(Path.GetFileName));
    }

    [Fact]
    public void Swap_keeps_the_old_exe_aside_until_DeleteOld()
    {
        using var dir = new TempDir();
        var exe = dir.File("talvoLio.exe", "current");
        dir.File("talvoLio.exe.old", "earlier");
        // An .old from an earlier update already exists and is replaced by the current exe.
        LauncherUpdateService.Swap(exe, dir.File("talvoLio.exe.new", "fresh"));
        Assert.Equal("fresh", File.ReadAllText(exe));
        Assert.Equal("current", File.ReadAllText(exe + ".old"));
        Assert.False(File.Exists(exe + ".new"));

        LauncherUpdateService.DeleteOld(exe);
        Assert.False(File.Exists(exe + ".old"));

        var missing = dir.File("other/talvoLio.exe");
        // With no exe yet, Swap just moves the new file in and creates no .old.
        LauncherUpdateService.Swap(missing, dir.File("other/talvoLio.exe.new", "first"));
        Assert.Equal("first", File.ReadAllText(missing));
        Assert.False(File.Exists(missing + ".old"));
    }

    [Fact]
    public void Supersede_replaces_an_older_installed_copy_only()
    {
        using var dir = new TempDir();
        var running = dir.File("Downloads/talvoLio.exe");
        var installed = dir.File("priviTra/talvoLio.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(running)!);
        Directory.CreateDirectory(Path.GetDirectoryName(installed)!);

        File.Copy(Newer, running);
        File.Copy(Older, installed);
        // The running copy is newer than the installed one, so it is copied over it and the
        // installed file is kept as .old.
        Assert.True(LauncherUpdateService.Supersede(running, installed));
        Assert.Equal(File.ReadAllBytes(Newer), File.ReadAllBytes(installed));
        Assert.Equal(File.ReadAllBytes(Older), File.ReadAllBytes(installed + ".old"));

        // Now the running copy is the older one: Supersede still returns true, but the installed
        // newer build stays as it was.
        File.Copy(Older, running, true);
        Assert.True(LauncherUpdateService.Supersede(running, installed));
        Assert.Equal(File.ReadAllBytes(Newer), File.ReadAllBytes(installed));
    }
}
