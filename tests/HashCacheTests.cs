/*
 * Checks that HashCache returns a stored hash while a file is unchanged and keeps it across a save
 * and reload of its JSON file. It forgets the hash once the file's content and write time change,
 * and a cache file that is not valid JSON loads as empty.
 */
namespace Launcher.Tests;

public class HashCacheTests
{
    [Fact]
    public void A_cached_hash_holds_until_the_file_changes_and_survives_a_restart()
    {
        using var dir = new TempDir();
        var file = dir.File("Data/a.pak", "12345678");
        var cacheFile = dir.File("cache/hashcache.json");
        var cache = new HashCache(cacheFile);
        cache.Set(new FileInfo(file), "hash-a");
        cache.Save();

        var reopened = new HashCache(cacheFile);
        Assert.Equal("hash-a", reopened.Get(new FileInfo(file)));

        // The new content has the same length, so only content and write time differ. The time is
        // moved 5 seconds on so it differs even where the clock is coarse.
        File.WriteAllText(file, "87654321");
        File.SetLastWriteTimeUtc(file, File.GetLastWriteTimeUtc(file).AddSeconds(5));
        Assert.Null(reopened.Get(new FileInfo(file)));
    }

    [Fact]
    public void A_damaged_cache_file_starts_empty()
    {
        using var dir = new TempDir();
        var file = dir.File("a.pak", "a");

        var cache = new HashCache(dir.File("hashcache.json", "{not json"));

        Assert.Null(cache.Get(new FileInfo(file)));
    }
}
