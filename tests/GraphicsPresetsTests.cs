/*
 * Tests reading graphics settings from a store of named numbers, given as a lookup function, and
 * writing them back. It covers detecting the preset that every value matches, reading VSync and
 * the FPS limit under current or older names, and producing writes only for what changed.
 */
namespace Launcher.Tests;

public class GraphicsPresetsTests
{
    /// <summary>
    /// Builds a lookup over the given pairs that returns null for any name not among them.
    /// </summary>
    static Func<string, int?> Registry(params (string Name, int Value)[] values)
    {
        var store = values.ToDictionary(v => v.Name, v => v.Value);
        return name => store.TryGetValue(name, out var v) ? v : null;
    }

    [Theory]
    [InlineData(0, null, 0)]
    [InlineData(2, null, 2)]
    [InlineData(0, "WaterQuality", -1)]
    public void Detect_names_the_preset_every_value_matches(int preset, string? missing, int expected)
    {
        // Pairs each setting name with the chosen preset's value at the same index and leaves out
        // the name given as missing. A single absent value makes Detect return -1.
        var read = Registry([.. GraphicsPresets.Names.Select((n, i) => (n, GraphicsPresets.Values[preset][i])).Where(v => v.n != missing)]);

        Assert.Equal(expected, GraphicsPresets.Detect(read));
    }

    [Theory]
    [InlineData(null, null, false)]
    [InlineData(1, null, true)]
    [InlineData(null, 1, true)]
    [InlineData(0, 1, false)]
    public void VSync_reads_the_current_name_before_the_old_one(int? current, int? old, bool expected)
    {
        // In the last case current 0 wins over old 1, so the older name counts only when the
        // current one is absent.
        var values = new List<(string, int)>();
        if (current is { } c) values.Add((GraphicsPresets.VSync, c));
        if (old is { } o) values.Add(("VSync", o));

        Assert.Equal(expected, GraphicsPresets.ReadVSync(Registry([.. values])));
    }

    /// <summary>
    /// Only limits in the list are kept, so 144 and 60 read back while 0, 75 and an unrelated name
    /// fall back to 240. The second case shows the older FPSLimit name is read too.
    /// </summary>
    [Theory]
    [InlineData(GraphicsPresets.FpsLimit, 144, 144)]
    [InlineData("FPSLimit", 60, 60)]
    [InlineData(GraphicsPresets.FpsLimit, 0, 240)]
    [InlineData(GraphicsPresets.FpsLimit, 75, 240)]
    [InlineData("Other", 60, 240)]
    public void FPS_limit_outside_the_list_reads_as_the_default(string name, int value, int expected) =>
        Assert.Equal(expected, GraphicsPresets.ReadFpsLimit(Registry((name, value))));

    /// <summary>
    /// With VSync on, the limit written is 0. Turning VSync on therefore writes limit 0, and
    /// changing fps while VSync stays on writes nothing. Unchanged settings produce no writes.
    /// </summary>
    [Theory]
    [InlineData(false, 60, true, 60, "RenderingVSyncEnabled=1 RenderingFpsLimit=0")]
    [InlineData(true, 240, false, 144, "RenderingVSyncEnabled=0 RenderingFpsLimit=144")]
    [InlineData(false, 60, false, 144, "RenderingFpsLimit=144")]
    [InlineData(true, 240, true, 144, "")]
    [InlineData(false, 60, false, 60, "")]
    public void Frame_writes_carry_only_what_changed(bool vsyncWas, int fpsWas, bool vsync, int fps, string expected) =>
        Assert.Equal(expected, string.Join(" ", GraphicsPresets.FrameWrites(vsyncWas, fpsWas, vsync, fps).Select(w => $"{w.Name}={w.Value}")));
}
