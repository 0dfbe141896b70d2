/*
 * Tests how crash reports are bundled and when a crash is offered to the player. Each file gets a
 * last-write time counted back from a fixed UTC instant, so the choice of the newest dump and logs
 * and the seven-day window do not depend on the real clock. Write is checked through the entry
 * list it returns and by reading the zip back. UnreportedDump is checked by whether it returns the
 * planted dump.
 */
using System.IO.Compression;

namespace Launcher.Tests;

public class CrashReportTests
{
    static readonly DateTime Now = new(2025, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Sets the file's last-write time to Now minus the given hours and returns the path, so a file
    /// can be created and aged in one expression.
    /// </summary>
    static string Aged(string path, double hoursAgo)
    {
        File.SetLastWriteTimeUtc(path, Now.AddHours(-hoursAgo));
        return path;
    }

    [Fact]
    public void Write_packs_the_newest_dump_and_the_five_newest_logs_of_both_folders()
    {
        using var appData = new TempDir();
        using var game = new TempDir();
        // The appData dump is 30 hours old and the game dump, one folder deeper, 2 hours old. The
        // newest dump wins even from a subfolder, and its .txt report comes with it.
        Aged(appData.File("Crashes/old.dmp", "old dump"), 30);
        Aged(appData.File("Crashes/old.txt", "old report"), 30);
        Aged(game.File("Crashes/2025-03/new.dmp", "new dump"), 2);
        Aged(game.File("Crashes/2025-03/new.txt", "new report"), 2);
        for (var i = 1; i <= 4; i++) Aged(appData.File($"Logs/launcher{i}.log", "launcher"), i * 2 - 1);
        for (var i = 1; i <= 3; i++) Aged(game.File($"logs/client{i}.txt", "client"), i * 2);
        var zipPath = appData.File("Reports/report.zip");

        var included = CrashReport.Write(zipPath, appData.Path, game.Path, "summary text");

        // Launcher logs are 1, 3, 5 and 7 hours old and client logs 2, 4 and 6. The five newest
        // across both folders therefore interleave as launcher1, client1, launcher2, client2,
        // launcher3, which drops client3 and launcher4.
        string[] expected = ["crash/new.dmp", "crash/new.txt", "logs/launcher1.log", "logs/client1.txt", "logs/launcher2.log", "logs/client2.txt", "logs/launcher3.log"];
        Assert.Equal(expected, included);
        using var zip = ZipFile.OpenRead(zipPath);
        // summary.txt is added after the listed files and is not part of the returned list.
        Assert.Equal([.. expected, "summary.txt"], zip.Entries.Select(e => e.FullName));
        using var reader = new StreamReader(zip.GetEntry("crash/new.dmp")!.Open());
        Assert.Equal("new dump", reader.ReadToEnd());
        using var summary = new StreamReader(zip.GetEntry("summary.txt")!.Open());
        // The summary is the given text, an Included: line, then each entry indented by two
        // spaces. Line endings are normalised so the comparison holds on any platform.
        Assert.Equal("summary text\nIncluded:\n" + string.Concat(expected.Select(n => "  " + n + "\n")),
            summary.ReadToEnd().ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// A 24-hour-old dump is offered unless it was already offered; an 8-day-old dump is not
    /// offered.
    /// </summary>
    [Theory]
    [InlineData(24, false, true)]
    [InlineData(24, true, false)]
    [InlineData(8 * 24, false, false)]
    public void A_crash_is_offered_once_and_only_for_seven_days(int hoursAgo, bool offered, bool expected)
    {
        using var appData = new TempDir();
        using var game = new TempDir();
        var dump = Aged(game.File("Crashes/c.dmp", "dump"), hoursAgo);
        // Passing the dump's own write time in ticks marks it as already offered; 0 means nothing
        // was offered yet.
        var lastOffered = offered ? File.GetLastWriteTimeUtc(dump).Ticks : 0;

        var found = CrashReport.UnreportedDump(appData.Path, game.Path, lastOffered, Now);

        Assert.Equal(expected ? dump : null, found?.FullName);
    }
}
