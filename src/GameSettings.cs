using System.Linq;
using Microsoft.Win32;

namespace Launcher;

public sealed class GameSettings
{
    public const string ProfileKey = @"Software\priviTra\priviTra";
    public const string LegacyProfileKey = @"Software\evnoTra\evnoTra";
    public const string SubKey = ProfileKey + @"\Settings";

    /// <summary>
    /// Language indices the game ships translations for (0..11). The game stores 255 for "unset" and
    /// substitutes one itself, but writing our own choice means the menus show our language from the first frame.
    /// </summary>
    public static readonly string[] Languages =
        ["English", "Español", "Deutsch", "Polski", "Français", "Italiano", "Português", "Română", "Русский", "Türkçe", "Čeština", "Ελληνικά"];

    /// <summary>
    /// Flag codes for <see cref="Languages"/>, in the same order.
    /// Country codes rather than language codes.
    /// </summary>
    public static readonly string[] FlagCodes =
        ["gb", "es", "de", "pl", "fr", "it", "pt", "ro", "ru", "tr", "cz", "gr"];

    public bool Windowed { get; set; } = true;
    public int ScreenX { get; set; } = 1024;
    public int ScreenY { get; set; } = 768;
    public int Language { get; set; }

    public static GameSettings Load()
    {
        var settings = new GameSettings();
        using var key = Registry.CurrentUser.OpenSubKey(SubKey);
        if (key is null)
            return settings;

        if (key.GetValue("WindowedMode") is string windowed)
            settings.Windowed = windowed == "TRUE";
        // Only DWORD values are accepted. Zero or negative values keep the 1024×768 default.
        if (key.GetValue("ScreenX") is int x && x > 0)
            settings.ScreenX = x;
        if (key.GetValue("ScreenY") is int y && y > 0)
            settings.ScreenY = y;
        // An out-of-range index, including the game's 255 for unset, keeps 0 (English).
        if (key.GetValue("Language") is int lang && lang >= 0 && lang < Languages.Length)
            settings.Language = lang;
        return settings;
    }

    public void Save()
    {
        using var key = Registry.CurrentUser.CreateSubKey(SubKey);
        // Stored as a string, because Load only reads WindowedMode as a string.
        key.SetValue("WindowedMode", Windowed ? "TRUE" : "FALSE", RegistryValueKind.String);
        key.SetValue("ScreenX", ScreenX, RegistryValueKind.DWord);
        key.SetValue("ScreenY", ScreenY, RegistryValueKind.DWord);
        key.SetValue("Language", Language, RegistryValueKind.DWord);
    }

    /// <summary>
    /// The game registers its bindings at startup from this key, overwriting whatever file it is given,
    /// so a binding file on disk cannot change them. Only the language is kept.
    /// </summary>
    public static void ResetKeepingLanguage()
    {
        using var key = Registry.CurrentUser.OpenSubKey(SubKey, true);
        if (key is null)
            return;

        // Names are matched ignoring case, as registry value names are. A value already gone is
        // not an error.
        foreach (var name in key.GetValueNames().Where(n =>
                     !string.Equals(n, "Language", StringComparison.OrdinalIgnoreCase)).ToList())
            key.DeleteValue(name, false);
    }

    /// <summary>A language has to survive the settings being rewritten wholesale.</summary>
    public static void SaveLanguage(int language)
    {
        // Only Language is written, and every other value is left as it is.
        using var key = Registry.CurrentUser.CreateSubKey(SubKey);
        key.SetValue("Language", language, RegistryValueKind.DWord);
    }
}
