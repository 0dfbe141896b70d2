using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace Launcher;

/// The relaunch guard, tested apart from the Process machinery. A bridge started
/// under the legacy name prepares the canonical name and starts it; everything else proceeds.
/// Continue is everything that isn't the legacy name run as a single file.
public static class LegacyBridge
{
    public enum Action { Continue, HandOver, CopyThenHandOver }

    public enum Target { Missing, Identical, Newer, Older }

    public static Action Decide(bool isSingleFile, string processPath, Target target)
    {
        bool legacyName = string.Equals(Path.GetFileName(processPath), ManifestBuilder.LegacyLauncherFileName, StringComparison.OrdinalIgnoreCase);
        return !isSingleFile || !legacyName ? Action.Continue
             : target is Target.Missing or Target.Older ? Action.CopyThenHandOver
             : Action.HandOver;
    }

    /// The canonical sibling of the running bridge.
    public static string TargetPath(string processPath) =>
        Path.Combine(Path.GetDirectoryName(processPath)!, ManifestBuilder.LauncherFileName);

    /// Prepares the sibling per the guard and returns its path, or null when there is nothing
    /// to hand over or the copy failed. If the copy fails over an older sibling, that sibling is
    /// still handed over. An existing sibling is replaced through Swap with the fresh copy.
    public static string? Prepare(bool isSingleFile, string processPath)
    {
        string target = TargetPath(processPath);
        // Probing with Missing only asks whether the guard could act at all, so files are read
        // only for a legacy single-file start; otherwise Decide returns Continue whatever the
        // placeholder state.
        var state = Decide(isSingleFile, processPath, Target.Missing) != Action.Continue
            ? Inspect(processPath, target)
            : Target.Identical;
        var action = Decide(isSingleFile, processPath, state);
        if (action == Action.Continue) return null;
        if (action == Action.CopyThenHandOver)
        {
            try
            {
                if (state == Target.Missing)
                    File.Copy(processPath, target);      // fresh extraction: the bridge is the build
                else
                {
                    // Overwrite replaces any earlier .new file left behind.
                    File.Copy(processPath, target + ".new", overwrite: true);  // may be ours already
                    LauncherUpdateService.Swap(target, target + ".new");
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A failed copy over an older sibling still leaves a file to start, but a failed
                // first copy leaves nothing.
                return state == Target.Older ? target : null;
            }
        }
        return target;
    }

    /// Compares the target with the running file: same content reads as Identical, otherwise
    /// the file versions decide; a target that can't be read reads as Older.
    static Target Inspect(string self, string target)
    {
        if (!File.Exists(target)) return Target.Missing;
        try
        {
            if (SameContent(self, target)) return Target.Identical;
            // Equal versions with different content read as Older, so the sibling gets replaced.
            return VersionOf(target) > VersionOf(self) ? Target.Newer : Target.Older;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { return Target.Older; }
    }

    static bool SameContent(string a, string b)
    {
        // Different lengths settle it without hashing.
        if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
        using var streamA = Open(a);
        using var streamB = Open(b);
        return SHA256.HashData(streamA).AsSpan().SequenceEqual(SHA256.HashData(streamB));
    }

    /// <summary>
    /// Allowing writers and deleters lets the open succeed while others hold the file.
    /// </summary>
    static FileStream Open(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

    public static Version VersionOf(string exe) =>
        Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out var version) ? version : new Version(0, 0);
}
