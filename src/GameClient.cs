/*
 * Resolves where the game is installed and builds the command that starts it against a production
 * or Tester server. The Tester flag in LauncherPrefs picks the host, the patch manifest and the
 * Test subfolder. RunningIn finds game processes started from a given folder by comparing
 * executable paths read through Win32 calls.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Launcher;

public static class GameClient
{
    public const string ExeName = "TClient.exe";
    public const string ProductionHost = "game.example", TestHost = "gametest.example";
    public static readonly Uri ProductionManifest = new("https://patch.example/patches/game/patch_manifest.json"),
        TestManifest = new("https://testpatch.example/patches/game/patch_manifest.json");

    /// <summary>Subfolder a Tester installs into.</summary>
    public const string TestFolder = "Test";

    public const int LoginPort = 4816;

    public static string Host(bool tester) => tester ? TestHost : ProductionHost;
    public static Uri Manifest(bool tester) => tester ? TestManifest : ProductionManifest;

    /// <summary>
    /// Host and port are separated by a space, for example "game.example 4816".
    /// </summary>
    public static string BuildArguments(string host, int port) => $"{host} {port}";

    /// <summary>
    /// Whitespace is refused because the arguments are space-separated, so a host containing a
    /// space would split into more than one argument.
    /// </summary>
    public static bool IsValidHost(string host) => host.Length is > 0 and <= 255 && !host.Any(char.IsWhiteSpace);

    public static ProcessStartInfo BuildStartInfo(string gameDir, string host, int port) => new(Path.Combine(gameDir, ExeName), BuildArguments(host, port))
    {
        WorkingDirectory = gameDir,
        UseShellExecute = false
    };

    public static string? FindGameDirectory(LauncherPrefs prefs) => GameDirectory(AppContext.BaseDirectory, prefs);

    public static string? GameDirectory(string launcherDir, LauncherPrefs prefs)
    {
        // An executable next to the launcher wins over the saved directory. With neither, the
        // result is null.
        var dir = File.Exists(Path.Combine(launcherDir, ExeName)) ? launcherDir
            : prefs.GameDirectory.Length > 0 ? prefs.GameDirectory : null;
        // With Tester set, "C:\Game" becomes "C:\Game\Test".
        return dir is null || !prefs.Tester ? dir : Path.Combine(dir, TestFolder);
    }

    /// <remarks>
    /// Windows may refuse to return the path of a process that is not ours to read, and that has to count as
    /// a match.
    /// </remarks>
    public static Process[] RunningIn(string gameDir)
    {
        // GetFullPath normalizes the expected path so that it can be compared case-insensitively
        // with the path Windows reports.
        var exe = Path.GetFullPath(Path.Combine(gameDir, ExeName));
        return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName))
            .Where(p =>
            {
                var path = ImagePath(p);
                var mine = path is null || string.Equals(path, exe, StringComparison.OrdinalIgnoreCase);
                // Processes that are not kept are disposed here, and the caller owns and must
                // dispose the returned ones.
                if (!mine)
                    p.Dispose();
                return mine;
            })
            .ToArray();
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int size);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    /// <remarks>Win32 path format, not the native one: with a device prefix it no longer matches ours and a running game looks absent.</remarks>
    private static string? ImagePath(Process p)
    {
        var handle = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, p.Id);
        if (handle == IntPtr.Zero)
            return null;

        try
        {
            // size goes in as the buffer capacity and comes back as the number of characters
            // written.
            var name = new StringBuilder(1024);
            var size = name.Capacity;
            return QueryFullProcessImageName(handle, 0, name, ref size) ? name.ToString() : null;
        }
        finally
        {
            // The handle is closed in finally, so it is released even when the query fails.
            CloseHandle(handle);
        }
    }
}
