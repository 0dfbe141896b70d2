/*
 * Keeps the launcher's own preferences in the registry under the current user. Load reads the
 * current key, falls back to the legacy key when it is absent, and returns defaults when neither
 * exists. Save always writes the current key, so after the first save the legacy key is no longer
 * read.
 */
using Microsoft.Win32;

namespace Launcher;

/// <summary>
/// The launcher's own preferences, kept between runs.
/// </summary>
public sealed class LauncherPrefs
{
    public const string SubKey = @"Software\priviTra\Launcher";

    /// <summary>Read-only, for a launcher that hasn't written its own yet.</summary>
    public const string LegacySubKey = @"Software\evnoTra\Launcher";

    public bool Tester { get; set; }
    public string GameDirectory { get; set; } = "";
    public bool MinimizeToTray { get; set; }
    public bool Muted { get; set; }
    public int RulesVersion { get; set; }
    public long LastCrash { get; set; }
    public bool LegacyInstallOffered { get; set; }

    public static LauncherPrefs Load()
    {
        var prefs = new LauncherPrefs();
        // The legacy key is only read, never written.
        using var key = Registry.CurrentUser.OpenSubKey(SubKey) ?? Registry.CurrentUser.OpenSubKey(LegacySubKey);
        if (key is null)
            return prefs;

        // Any Mode other than "Tester", including a missing one, means normal mode.
        prefs.Tester = key.GetValue("Mode") as string == "Tester";
        prefs.GameDirectory = key.GetValue("GameDirectory") as string ?? prefs.GameDirectory;
        // Flags are DWORDs, and only a stored 1 counts as true.
        prefs.MinimizeToTray = (key.GetValue("MinimizeToTray") as int?) == 1;
        prefs.Muted = (key.GetValue("Muted") as int?) == 1;
        prefs.RulesVersion = (key.GetValue("RulesVersion") as int?) ?? 0;
        // LastCrash is read as a QWORD, so a value stored with another type reads as 0.
        prefs.LastCrash = (key.GetValue("LastCrash") as long?) ?? 0;
        prefs.LegacyInstallOffered = (key.GetValue("LegacyInstallOffered") as int?) == 1;
        return prefs;
    }

    public void Save()
    {
        using var key = Registry.CurrentUser.CreateSubKey(SubKey);
        // Strings passed without a kind are stored as REG_SZ, which is the type Load expects for
        // Mode and GameDirectory.
        key.SetValue("Mode", Tester ? "Tester" : "Normal");
        key.SetValue("GameDirectory", GameDirectory);
        key.SetValue("MinimizeToTray", MinimizeToTray ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("Muted", Muted ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("RulesVersion", RulesVersion, RegistryValueKind.DWord);
        key.SetValue("LastCrash", LastCrash, RegistryValueKind.QWord);
        key.SetValue("LegacyInstallOffered", LegacyInstallOffered ? 1 : 0, RegistryValueKind.DWord);
    }
}
