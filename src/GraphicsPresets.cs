/*
 * Reads and writes the client's graphics and frame settings as DWORD values under the game's
 * Settings registry key. Three presets map the Names columns to values, Detect works out which
 * preset the stored values match, and FrameWrites lists only the values that need rewriting when
 * VSync or the FPS limit change.
 */
using Microsoft.Win32;

namespace Launcher;

/// <summary>Read-modify-write of the player's own client settings. No file on disk; the registry is the only store.</summary>
public static class GraphicsPresets
{
    public const string Shadows = "RenderingShadowsEnabled";
    public const string Weather = "WeatherEnabled";
    public const string VSync = "RenderingVSyncEnabled";
    public const string FpsLimit = "RenderingFpsLimit";
    public const int DefaultFpsLimit = 240;

    public static readonly string[] Names = ["RenderingShadowsEnabled", "RenderingShadowQuality", "RenderingShadowDistance", "WaterQuality", "RenderingTerrainAnisotropy", "RenderingEnhancedTextures", "RenderingVegetationWind"];

    /// <summary>
    /// Each row is one preset (0, 1, 2) with columns in the same order as Names.
    /// </summary>
    public static readonly int[][] Values =
    [
        new[] { 0, 0, 0, 0, 0, 0, 0 },
        new[] { 1, 1, 1, 1, 4, 1, 1 },
        new[] { 1, 2, 2, 2, 16, 1, 1 },
    ];

    public static readonly int[] FpsLimits = [30, 60, 120, 144, 160, 200, 240];

    /// <summary>
    /// The current value name is checked first, then an older one, and a missing value means off.
    /// </summary>
    public static bool ReadVSync(Func<string, int?> read) => (read(VSync) ?? read("VSync") ?? 0) != 0;

    public static int ReadFpsLimit(Func<string, int?> read)
    {
        var fps = read(FpsLimit) ?? read("FPSLimit") ?? DefaultFpsLimit;
        // A stored limit not offered in FpsLimits, such as 75, falls back to 240.
        return Array.IndexOf(FpsLimits, fps) >= 0 ? fps : DefaultFpsLimit;
    }

    /// <summary>
    /// Turning VSync on writes 1 and a limit of 0. Turning it off writes 0 and the chosen limit.
    /// Leaving it on writes nothing.
    /// </summary>
    public static IEnumerable<(string Name, int Value)> FrameWrites(bool vsyncWas, int fpsWas, bool vsync, int fps)
    {
        if (vsync != vsyncWas)
        {
            yield return (VSync, vsync ? 1 : 0);
            yield return (FpsLimit, vsync ? 0 : fps);
        }
        else if (!vsync && fps != fpsWas)
        {
            yield return (FpsLimit, fps);
        }
    }

    public static int Detect(Func<string, int?> read)
    {
        for (var p = 0; p < Values.Length; p++)
        {
            // A missing value reads as null and never equals an int, so any absent setting makes
            // the preset fail and the result is -1.
            if (Names.Select((name, i) => read(name) == Values[p][i]).All(match => match))
                return p;
        }
        return -1;
    }

    public static int? Read(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(GameSettings.SubKey);
        // A value that is absent or not stored as a DWORD reads as null.
        return key?.GetValue(name) is int v ? v : null;
    }

    public static void Write(string name, int value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(GameSettings.SubKey);
        key.SetValue(name, value, RegistryValueKind.DWord);
    }

    public static void Apply(int preset)
    {
        // preset must be a row index of Values, from 0 to 2.
        for (var i = 0; i < Names.Length; i++)
            Write(Names[i], Values[preset][i]);
    }
}
