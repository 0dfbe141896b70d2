/*
 * Tests LegacyBridge.Prepare for a launcher started as a single file under the legacy name. It
 * copies itself to the current launcher name unless a copy at least as new is already there, keeps
 * a replaced older copy as .old, and returns the path to hand over to. Three assemblies whose file
 * versions are known to be in order act as the bridge, an older build and a newer build.
 */
namespace Launcher.Tests;

public class LegacyBridgeTests
{
    /// <summary>Assemblies of different file versions standing in for launcher builds: xunit 2.9.x is
    /// the running bridge, the launcher's own 1.0 assembly an older build, the framework's 10.0 a newer one.</summary>
    static readonly string Bridge = typeof(FactAttribute).Assembly.Location,
        Older = typeof(LegacyBridge).Assembly.Location,
        Newer = typeof(object).Assembly.Location;

    [Theory]
    [InlineData(null, true)]
    [InlineData("older", true)]
    [InlineData("identical", false)]
    [InlineData("newer", false)]
    public void A_legacy_start_puts_the_launcher_in_place_unless_it_is_as_new(string? existing, bool replaced)
    {
        // Confirms the version order the cases rely on, so a change in the assemblies fails here
        // rather than inside Prepare.
        Assert.True(LegacyBridge.VersionOf(Older) < LegacyBridge.VersionOf(Bridge));
        Assert.True(LegacyBridge.VersionOf(Newer) > LegacyBridge.VersionOf(Bridge));
        using var dir = new TempDir();
        var bridge = dir.File(ManifestBuilder.LegacyLauncherFileName);
        File.Copy(Bridge, bridge);
        var target = dir.File(ManifestBuilder.LauncherFileName);
        var before = existing switch { "older" => Older, "identical" => Bridge, "newer" => Newer, _ => null };
        if (before is not null) File.Copy(before, target);

        Assert.Equal(target, LegacyBridge.Prepare(true, bridge));

        // A replaced target now holds the bridge's bytes; any other target keeps its own.
        Assert.Equal(File.ReadAllBytes(replaced ? Bridge : before!), File.ReadAllBytes(target));
        // Only replacing an existing file leaves an .old; a missing target is simply created.
        Assert.Equal(existing == "older", File.Exists(target + ".old"));
        Assert.False(File.Exists(target + ".new"));
    }

    [Theory]
    [InlineData(false, ManifestBuilder.LegacyLauncherFileName)]
    [InlineData(true, ManifestBuilder.LauncherFileName)]
    public void Only_a_single_file_started_under_the_legacy_name_hands_over(bool singleFile, string name)
    {
        using var dir = new TempDir();
        var self = dir.File(name);
        File.Copy(Bridge, self);

        Assert.Null(LegacyBridge.Prepare(singleFile, self));
        // Prepare returns null in both cases and creates nothing under the current name; that file
        // exists only when the launcher already runs from it.
        Assert.Equal(name == ManifestBuilder.LauncherFileName, File.Exists(dir.File(ManifestBuilder.LauncherFileName)));
    }
}
