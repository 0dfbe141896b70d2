/*
 * Tests the client side of patching against a real publish served by PatchServer. Each test writes
 * a source folder, publishes it with ManifestBuilder, then fetches the manifest and installs into
 * a separate game folder. The class owns four temp folders, one HttpClient and a server started on
 * first use, all disposed after each test. It also covers how PatchJson rejects bad manifests and
 * resolves paths.
 */
namespace Launcher.Tests;

public sealed class PatchServiceTests : IDisposable
{
    readonly TempDir _source = new(), _publish = new(), _game = new(), _local = new();
    readonly HttpClient _http = new();
    PatchServer? _server;

    /// <summary>Publishes the source folder and returns a service reading it from the patch server.</summary>
    async Task<PatchService> PublishAsync(string version)
    {
        await ManifestBuilder.BuildAsync(_source.Path, _publish.Path, version, null, [], default);
        // The server starts on the first publish and keeps serving the same folder, so later
        // publishes appear under the same URL.
        _server ??= new PatchServer(_publish.Path);
        // The hash cache lives in its own folder, so every service made in one test shares it.
        return new PatchService(_http, _server.ManifestUrl, new HashCache(_local.File("hashcache.json")));
    }

    /// <summary>
    /// Maps a manifest path to its blob in the publish folder, so a test can alter what the server
    /// sends.
    /// </summary>
    string BlobOf(PatchManifest manifest, string path) =>
        Path.Combine(_publish.Path, manifest.Files.Single(f => f.Path == path).Url);

    public void Dispose()
    {
        _server?.Dispose();
        _http.Dispose();
        foreach (var dir in new[] { _source, _publish, _game, _local }) dir.Dispose();
    }

    [Fact]
    public async Task Installs_into_an_empty_folder_then_finds_nothing_outdated()
    {
        _source.File("TClient.exe", "client bytes");
        _source.File("Data/a.pak", new string('a', 200_000));
        // An empty file in a nested folder checks that both the folder and a zero-byte file are
        // created.
        _source.File("Data/Maps/empty.map", "");
        var service = await PublishAsync("1.0");

        var manifest = await service.GetManifestAsync(default);
        var outdated = await service.FindOutdatedAsync(manifest, _game.Path, false, null, default);
        await service.ApplyAsync(manifest, outdated, _game.Path, null, default);

        Assert.Equal("1.0", manifest.Version);
        // In an empty folder every file is outdated, listed in manifest order.
        Assert.Equal(["Data/a.pak", "Data/Maps/empty.map", "TClient.exe"], outdated.Select(f => f.Path));
        foreach (var f in manifest.Files)
            Assert.Equal(File.ReadAllBytes(_source.File(f.Path)), File.ReadAllBytes(_game.File(f.Path)));
        // Downloads pass through .part files, and none remain once applied.
        Assert.Empty(Directory.GetFiles(_game.Path, "*.part", SearchOption.AllDirectories));
        Assert.Empty(await service.FindOutdatedAsync(manifest, _game.Path, false, null, default));
    }

    [Fact]
    public async Task A_same_size_damaged_file_is_found_only_when_verifying_all()
    {
        _source.File("Data/a.pak", "original");
        _source.File("TClient.exe", "client");
        var service = await PublishAsync("1.0");
        var manifest = await service.GetManifestAsync(default);
        await service.ApplyAsync(manifest, manifest.Files, _game.Path, null, default);
        var pak = _game.File("Data/a.pak");
        var written = File.GetLastWriteTimeUtc(pak);

        File.WriteAllText(pak, "damaged!");
        // Size and write time are as before, so only a full verify notices the changed content.
        File.SetLastWriteTimeUtc(pak, written);

        Assert.Empty(await service.FindOutdatedAsync(manifest, _game.Path, false, null, default));
        Assert.Equal(["Data/a.pak"], (await service.FindOutdatedAsync(manifest, _game.Path, true, null, default)).Select(f => f.Path));
    }

    [Fact]
    public async Task A_blob_not_matching_its_hash_is_refused_and_retired_files_stay_until_every_download_landed()
    {
        _source.File("old.txt", "retired");
        _source.File("TClient.exe", "client");
        await PublishAsync("1.0");
        File.Delete(_source.File("old.txt"));
        _source.File("TClient.exe", "client 2");
        var service = await PublishAsync("2.0");
        var manifest = await service.GetManifestAsync(default);
        _game.File("old.txt", "retired");
        var blob = BlobOf(manifest, "TClient.exe");
        var good = File.ReadAllBytes(blob);
        // The served TClient.exe no longer matches its manifest hash.
        File.WriteAllText(blob, "tampered");

        // The failed apply leaves neither the file nor its .part. old.txt, dropped in 2.0, is
        // still there because not every download landed.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.ApplyAsync(manifest, manifest.Files, _game.Path, null, default));
        Assert.False(File.Exists(_game.File("TClient.exe")));
        Assert.False(File.Exists(_game.File("TClient.exe.part")));
        Assert.True(File.Exists(_game.File("old.txt")));

        File.WriteAllBytes(blob, good);
        await service.ApplyAsync(manifest, manifest.Files, _game.Path, null, default);
        Assert.Equal("client 2", File.ReadAllText(_game.File("TClient.exe")));
        // Once every download succeeds, the 2.0 delete list removes old.txt.
        Assert.False(File.Exists(_game.File("old.txt")));
    }

    [Fact]
    public async Task A_cut_download_resumes_from_its_part_file()
    {
        var bytes = new byte[300_000];
        new Random(7).NextBytes(bytes);
        File.WriteAllBytes(_source.File("Data/big.pak", ""), bytes);
        var service = await PublishAsync("1.0");
        var manifest = await service.GetManifestAsync(default);
        // The first 100000 bytes are already present as a part file, as if a download stopped
        // there.
        File.WriteAllBytes(_game.File("Data/big.pak.part", ""), bytes[..100_000]);
        // The server's copy is wrong where the part file is right: only a download that resumes
        // from the part file ends with the right hash.
        var served = (byte[])bytes.Clone();
        // The remaining 200000 bytes still match, so a Range request from offset 100000 completes
        // the file correctly.
        Array.Clear(served, 0, 100_000);
        File.WriteAllBytes(BlobOf(manifest, "Data/big.pak"), served);

        await service.ApplyAsync(manifest, manifest.Files, _game.Path, null, default);

        Assert.Equal(bytes, File.ReadAllBytes(_game.File("Data/big.pak")));
        Assert.False(File.Exists(_game.File("Data/big.pak.part")));
    }

    /// <summary>
    /// Each case breaks one rule: schema 2, a parent, rooted or drive path, a backslash, a doubled
    /// slash, an upper-case or short hash, or a delete entry that leaves the folder.
    /// </summary>
    [Theory]
    [InlineData(2, "a.txt", Good, null)]
    [InlineData(1, "../a.txt", Good, null)]
    [InlineData(1, "/etc/a.txt", Good, null)]
    [InlineData(1, "C:/a.txt", Good, null)]
    [InlineData(1, "Data\\\\a.txt", Good, null)]
    [InlineData(1, "Data//a.txt", Good, null)]
    [InlineData(1, "a.txt", "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789", null)]
    [InlineData(1, "a.txt", "abc", null)]
    [InlineData(1, "a.txt", Good, "../../boot.ini")]
    public void Parse_refuses_a_bad_schema_path_or_hash(int schema, string path, string sha, string? delete)
    {
        // Builds a manifest with one file entry and an optional delete entry. The $$ raw string
        // takes interpolations in double braces, so single braces stay literal JSON.
        static string Json(int schema, string path, string sha, string? delete) => $$"""
            {"schemaVersion": {{schema}}, "version": "1.0",
             "files": [{"path": "{{path}}", "url": "files/x", "size": 1, "sha256": "{{sha}}"}],
             "delete": [{{(delete is null ? "" : $"\"{delete}\"")}}]}
            """;

        // A well-formed manifest parses first, so each failure below comes from the one field that
        // changed.
        Assert.Equal("a.txt", PatchJson.Parse(Json(1, "a.txt", Good, "gone.txt")).Files[0].Path);
        Assert.Throws<InvalidDataException>(() => PatchJson.Parse(Json(schema, path, sha, delete)));
    }

    /// <summary>
    /// A valid hash is 64 lower-case hex characters.
    /// </summary>
    const string Good = "abcdef0123456789abcdef0123456789abcdef0123456789abcdef0123456789";

    [Fact]
    public void Resolve_keeps_paths_inside_the_game_folder()
    {
        var game = Path.Combine(_game.Path, "Game");

        Assert.Equal(Path.Combine(game, "Data", "a.pak"), PatchJson.Resolve(game, "Data/a.pak"));
        // A path that climbs out through .. is refused even though it lands in Game2, whose name
        // begins with the game folder's name.
        Assert.Throws<InvalidDataException>(() => PatchJson.Resolve(game, "Data/../../Game2/a.pak"));
    }
}
