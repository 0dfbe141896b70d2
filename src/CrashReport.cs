/*
 * Builds a support zip from the newest crash dump, the dump's matching text report, the five
 * newest log files, and a plain-text summary. The summary covers versions, hardware, install
 * checks and selected registry settings. Dumps and logs are searched in a folder under local app
 * data and, when the game folder is known, in a folder beside the game. SaveAndShowAsync runs
 * Summary and Write on a worker thread, selects the finished zip in Explorer, and offers to open
 * the support page. UnreportedDump separately decides whether a recent crash should be offered.
 * Paths under the user profile are written with %USERPROFILE% in their place.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace Launcher;

// Gathers a dump, logs and environment into one anonymized zip; safe to collect when TClient will not start.
public static class CrashReport
{
    /// <summary>
    /// Dumps older than seven days are no longer offered.
    /// </summary>
    static readonly TimeSpan RecentCrash = TimeSpan.FromDays(7);
    const int LogCount = 5;
    public const string SupportUrl = "https://privitra.eu/panel/tickets";

    public static string AppData => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "priviTra");

    /// <summary>
    /// own names the subfolder under appData and beside the one under the game folder; for logs
    /// they differ in case, "Logs" and "logs".
    /// </summary>
    static IEnumerable<string> Folders(string appData, string? gameDir, string own, string beside)
    {
        yield return Path.Combine(appData, own);
        if (gameDir is not null) yield return Path.Combine(gameDir, beside);
    }

    /// <summary>
    /// Recurses into subfolders and merges both roots newest-first; only missing folders are
    /// skipped, so an enumeration error reaches the caller when the sequence is enumerated.
    /// </summary>
    static IEnumerable<FileInfo> Newest(IEnumerable<string> folders, string pattern) =>
        folders.Where(Directory.Exists)
            .SelectMany(d => new DirectoryInfo(d).EnumerateFiles(pattern, SearchOption.AllDirectories))
            .OrderByDescending(f => f.LastWriteTimeUtc);

    /// <summary>
    /// FirstOrDefault still sorts every matching dump before taking the newest.
    /// </summary>
    public static FileInfo? LatestDump(string appData, string? gameDir) =>
        Newest(Folders(appData, gameDir, "Crashes", "Crashes"), "*.dmp").FirstOrDefault();

    // A crash the player took after choosing "Not now" is offered again: nobody said no to that one.
    public static FileInfo? UnreportedDump(string appData, string? gameDir, long lastOffered, DateTime nowUtc)
    {
        FileInfo? dump;
        try { dump = LatestDump(appData, gameDir); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        // lastOffered holds the ticks of the last offered dump, so only a later write counts. For
        // example, a dump written three days ago with ticks above lastOffered is returned, while
        // one written eight days ago is not.
        return dump != null && dump.LastWriteTimeUtc.Ticks > lastOffered && nowUtc - dump.LastWriteTimeUtc < RecentCrash ? dump : null;
    }

    // Account settings stay out of the report; of the text values only WindowedMode is sent.
    public static bool SafeSetting(string name, RegistryValueKind kind) =>
        !name.StartsWith("Account", StringComparison.OrdinalIgnoreCase)
        && (kind == RegistryValueKind.DWord || string.Equals(name, "WindowedMode", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// included collects only the entry names that were actually written, so summary.txt lists what
    /// the zip holds, and the caller gets the same list. ZipArchiveMode.Create throws if the zip
    /// file already exists.
    /// </summary>
    public static IReadOnlyList<string> Write(string zipPath, string appData, string? gameDir, string summary)
    {
        var included = new List<string>();
        Directory.CreateDirectory(Path.GetDirectoryName(zipPath)!);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        if (LatestDump(appData, gameDir) is { } dump)
        {
            Add(zip, dump.FullName, "crash/" + dump.Name, included);
            // The text report shares the dump's base name; for example, a.dmp pairs with a.txt.
            var report = Path.ChangeExtension(dump.FullName, ".txt");
            if (File.Exists(report)) Add(zip, report, "crash/" + Path.GetFileName(report), included);
        }
        // The pattern "*" takes files of any type, and the five newest are counted across both
        // roots together.
        foreach (var log in Newest(Folders(appData, gameDir, "Logs", "logs"), "*").Take(LogCount))
            Add(zip, log.FullName, "logs/" + log.Name, included);
        // summary.txt is written last so that its Included list is complete; UTF8Encoding(false)
        // omits a byte-order mark.
        using (var w = new StreamWriter(zip.CreateEntry("summary.txt", CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
        {
            w.Write(summary);
            w.WriteLine();
            w.WriteLine("Included:");
            foreach (var name in included) w.WriteLine("  " + name);
        }
        return included;
    }

    // A locked or vanished file is skipped, never fatal.
    static void Add(ZipArchive zip, string path, string name, List<string> names)
    {
        try
        {
            // Sharing ReadWrite and Delete lets a file still held open by a running process be
            // read.
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var entry = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
            file.CopyTo(entry);
            // A name is recorded only after its copy finishes.
            names.Add(name);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public static string Summary(string? gameDir, PatchManifest? manifest, string? gameVersion, CancellationToken ct)
    {
        var s = new StringBuilder();
        // Local time is used, with its UTC offset so the reader can place it.
        s.AppendLine($"priviTra support report, {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        s.AppendLine("Launcher: " + LauncherUpdateService.CurrentVersion.ToString(3));
        s.AppendLine("Game: " + (gameVersion ?? manifest?.Version ?? "unknown"));
        s.AppendLine($"Windows: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture}), 64-bit: {Environment.Is64BitOperatingSystem}");
        s.AppendLine("CPU: " + Cpu() + " (" + Environment.ProcessorCount + " threads)");
        // Dividing by 2^30 gives gibibytes; for example, 17179869184 bytes prints as 16.0.
        s.AppendLine("RAM: " + (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1073741824.0).ToString("0.0") + " GB");
        s.AppendLine("Graphics: " + string.Join("; ", Diagnostics.GraphicsCards()));
        s.AppendLine("Direct3D feature level: " + Diagnostics.FeatureLevelName(Diagnostics.Direct3DFeatureLevel()));
        var screen = System.Windows.Forms.Screen.PrimaryScreen?.Bounds;
        s.AppendLine($"Primary display: {screen?.Width} x {screen?.Height}");
        s.AppendLine("Game folder: " + (Anonymous(gameDir) ?? "not installed"));

        // The import and file checks run only when the game executable exists in the game folder.
        var exe = gameDir == null ? null : Path.Combine(gameDir, "TClient.exe");
        if (exe != null && File.Exists(exe))
        {
            Try(s, "Missing Windows components", () =>
            {
                Diagnostics.ImportsOf(exe, out var is64);
                // Imports are looked up in the system folder that matches the executable's
                // bitness: SystemDirectory for 64-bit, otherwise the x86 system folder.
                var dir = is64 ? Environment.SystemDirectory : Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
                return Diagnostics.MissingImports(exe, gameDir!, dir);
            });
            // Both file checks need the manifest; without one, only missing imports are reported.
            if (manifest != null) Try(s, "Unknown DLLs", () => Diagnostics.UnknownDlls(gameDir!, manifest));
            if (manifest != null) Try(s, "Missing or changed game files", () => Diagnostics.ChangedFiles(gameDir!, manifest, ct).Select(f => f.Path).ToList());
        }

        s.AppendLine();
        s.AppendLine(@"Settings (HKCU\Software\priviTra\priviTra\Settings):");
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\priviTra\priviTra\Settings");
        // Values are sorted case-insensitively; a missing key leaves the section empty under its
        // heading.
        foreach (var name in (key?.GetValueNames() ?? Array.Empty<string>()).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            if (SafeSetting(name, key!.GetValueKind(name))) s.AppendLine($"  {name} = {key.GetValue(name)}");
        return s.ToString();
    }

    // A check that cannot run is reported once, in place of its result.
    static void Try(StringBuilder s, string label, Func<IReadOnlyList<string>> check)
    {
        // An empty result prints "none"; exceptions outside the four listed types propagate out of
        // Summary.
        try { var value = check(); s.AppendLine($"{label}: {(value.Count == 0 ? "none" : String.Join(", ", value))}"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or BadImageFormatException or InvalidOperationException)
        { s.AppendLine($"{label}: could not check ({e.GetType().Name})"); }
    }

    static string? Anonymous(string? path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // For example, with home C:\Users\me, C:\Users\me\Games becomes %USERPROFILE%\Games; the
        // match is a case-insensitive prefix test.
        return path != null && home.Length > 0 && path.StartsWith(home, StringComparison.OrdinalIgnoreCase)
            ? "%USERPROFILE%" + path.Substring(home.Length) : path;
    }

    static string Cpu()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");
        // Reads the first processor entry; a missing key or a non-string value gives "unknown".
        return (key?.GetValue("ProcessorNameString") as string)?.Trim() ?? "unknown";
    }

    // The folder is selected, not opened: a player can read what goes into the zip.
    public static async Task SaveAndShowAsync(Window? owner, string? gameDir, PatchManifest? manifest, string? gameVersion)
    {
        // The timestamp, down to the second, keeps successive reports under different names.
        var zip = Path.Combine(AppData, "Reports", $"priviTra-report-{DateTime.Now:yyyyMMdd-HHmmss}.zip");
        try
        {
            // Summary runs inside the Task.Run as well, so its file checks and registry reads stay
            // off the UI thread.
            await Task.Run(() => Write(zip, AppData, gameDir, Summary(gameDir, manifest, gameVersion, CancellationToken.None)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Dialog.Inform(owner, "Support report", Tr.Format("The report could not be saved: {0}", e.Message));
            return;
        }
        // Explorer's /select argument opens the Reports folder with the zip highlighted; the
        // quotes keep a path containing spaces as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + zip + "\"") { UseShellExecute = false })?.Dispose();
        // UseShellExecute is required for the URL to open in the default browser when Ask returns
        // true.
        if (Dialog.Ask(owner, "Support report", Tr.Format("Saved: {0}\n\nAttach it to your support ticket.", zip), "OPEN A TICKET", "CLOSE"))
            Process.Start(new ProcessStartInfo(SupportUrl) { UseShellExecute = true })?.Dispose();
    }
}
