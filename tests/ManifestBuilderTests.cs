/*
 * Tests publishing. ManifestBuilder scans a game folder, skips launcher, temporary, log and
 * ignored files, and stores each kept file as a blob under files/ named by its SHA-256. It then
 * writes the manifest, a history copy and the launcher, and numbers each publish by date and
 * count. Successive builds into one output folder are checked for changed files, the delete list
 * and untouched blobs, and a plan made before another publish is refused.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Launcher.Tests;

public class ManifestBuilderTests
{
    /// <summary>
    /// Returns the lower-case hex SHA-256 of the UTF-8 text, the form used for manifest hashes and
    /// blob names.
    /// </summary>
    static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    /// <summary>
    /// A blob lives under files, then the first two hex characters, then the full hash.
    /// </summary>
    static string Blob(string outDir, string sha) => Path.Combine(outDir, "files", sha[..2], sha);

    [Fact]
    public async Task Publishes_a_game_folder_then_only_what_changed()
    {
        using var game = new TempDir();
        using var publish = new TempDir();
        var outDir = publish.Path;
        game.File("TClient.exe", "client");
        game.File("Data/a.pak", "same");
        game.File("Data/b.pak", "same");
        game.File("old.txt", "old");
        // None of these reach the manifest: launcher exes under both names, part, new and old
        // files, logs, dumps, imgui.ini, the logs, Cache and _backups folders, and files matched
        // by .patchignore.
        foreach (var skipped in new[] { "talvoLio.exe", "evnoTraLauncher.exe", "x.part", "y.new", "z.old", "game.log", "c.dmp",
                     "imgui.ini", "logs/today.txt", "Cache/shader.bin", "_backups/a.pak", "secret.txt", "Data/keep.bak" })
            game.File(skipped, "not shipped");
        game.File("Tools/editor.exe", "tool");
        game.File("Data/dev.pak", "dev");
        // The ignore file mixes a comment, a blank line, a plain name, a wildcard and a line with
        // a leading space. All three patterns take effect, since secret.txt, Data/keep.bak and
        // Data/dev.pak are left out.
        game.File(".patchignore", "# private\n\nsecret.txt\n*.bak\n Data/dev.pak\n");
        string[] excludes = ["Tools/"];
        var launcher = typeof(ManifestBuilderTests).Assembly.Location;
        // With no previous version, NextVersion gives the first version of the day, which the
        // first build must use.
        var today = ManifestBuilder.NextVersion(null, DateTime.Now);

        var first = await ManifestBuilder.BuildAsync(game.Path, outDir, null, launcher, excludes, default);

        Assert.Equal(today, first.Version);
        // Paths use forward slashes and are sorted ignoring case, so old.txt comes before
        // TClient.exe. Tools/ is dropped by the excludes, and .patchignore itself is not listed.
        Assert.Equal(["Data/a.pak", "Data/b.pak", "old.txt", "TClient.exe"], first.Files.Select(f => f.Path));
        var client = first.Files[3];
        // TClient.exe holds 6 bytes, and its URL points at its blob.
        Assert.Equal((6L, Sha("client"), $"files/{Sha("client")[..2]}/{Sha("client")}"), (client.Size, client.Sha256, client.Url));
        Assert.Equal("client", File.ReadAllText(Blob(outDir, Sha("client"))));
        Assert.Empty(first.Delete);
        Assert.Equal(FileVersionInfo.GetVersionInfo(launcher).FileVersion, first.Launcher!.Version);
        Assert.Equal(File.ReadAllBytes(launcher), File.ReadAllBytes(Path.Combine(outDir, ManifestBuilder.LauncherFileName)));
        Assert.Equal(File.ReadAllBytes(launcher), File.ReadAllBytes(Path.Combine(outDir, ManifestBuilder.LegacyLauncherFileName)));
        Assert.Equal(first.Version, PatchJson.Parse(File.ReadAllText(Path.Combine(outDir, "history", today + ".json"))).Version);

        var unchangedBlob = Blob(outDir, Sha("client"));
        // An old timestamp on an unchanged blob shows later whether the rebuild rewrote it.
        File.SetLastWriteTimeUtc(unchangedBlob, new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        game.File("Data/a.pak", "changed");
        File.Delete(game.File("Data/b.pak"));
        File.Delete(game.File("old.txt"));
        game.File("Data/new.pak", "new");

        var second = await ManifestBuilder.BuildAsync(game.Path, outDir, null, null, excludes, default);

        // A second publish on the same day replaces the trailing count 1 with 2.
        Assert.Equal(today[..^1] + "2", second.Version);
        Assert.Equal(["Data/a.pak", "Data/new.pak", "TClient.exe"], second.Files.Select(f => f.Path));
        Assert.Equal(Sha("changed"), second.Files[0].Sha256);
        Assert.Equal(["Data/b.pak", "old.txt"], second.Delete);
        // With no launcher given, the previous launcher entry is carried over.
        Assert.Equal(first.Launcher, second.Launcher);
        Assert.Equal("new", File.ReadAllText(Blob(outDir, Sha("new"))));
        // The blob kept its old timestamp, so blobs that already exist are not written again.
        Assert.Equal(2001, File.GetLastWriteTimeUtc(unchangedBlob).Year);
        Assert.Equal(PatchJson.Serialize(second), File.ReadAllText(Path.Combine(outDir, PatchJson.ManifestName)));

        // A file that comes back leaves the delete list; one removed earlier stays on it for players further behind.
        game.File("Data/b.pak", "back");
        var third = await ManifestBuilder.BuildAsync(game.Path, outDir, "7.0", null, excludes, default);

        // b.pak is back and leaves the delete list, while old.txt stays on it from the earlier
        // publish.
        Assert.Equal(["old.txt"], third.Delete);
        Assert.Equal("7.0", ManifestBuilder.ReadPublished(outDir)!.Version);
    }

    /// <summary>
    /// The date part comes from the given time. A previous version from the same day counts up,
    /// even past 9, while another day or an unparsable count starts again at 1.
    /// </summary>
    [Theory]
    [InlineData("2024.05.06.9", "2024.05.06.10")]
    [InlineData("2024.05.05.3", "2024.05.06.1")]
    [InlineData("2024.05.06.x", "2024.05.06.1")]
    public void Version_counts_publishes_of_the_day(string previous, string expected) =>
        Assert.Equal(expected, ManifestBuilder.NextVersion(previous, new DateTime(2024, 5, 6, 23, 59, 0)));

    [Fact]
    public async Task Publish_refuses_a_plan_when_another_publish_came_between()
    {
        using var game = new TempDir();
        using var publish = new TempDir();
        game.File("a.txt", "a");
        await ManifestBuilder.BuildAsync(game.Path, publish.Path, "1.0", null, [], default);
        game.File("a.txt", "b");
        // The plan is made against the 1.0 publish, and the 3.0 publish then changes what is
        // published underneath it.
        var plan = await ManifestBuilder.PlanAsync(game.Path, publish.Path, "2.0", null, [], null, null, default);

        await ManifestBuilder.BuildAsync(game.Path, publish.Path, "3.0", null, [], default);

        // Publishing the stale plan throws and leaves the newer publish as it was.
        Assert.Throws<InvalidDataException>(() => ManifestBuilder.Publish(plan));
        Assert.Equal("3.0", ManifestBuilder.ReadPublished(publish.Path)!.Version);
        Assert.False(File.Exists(Path.Combine(publish.Path, "history", "2.0.json")));
    }
}
