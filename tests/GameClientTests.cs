/*
 * Checks how the game folder is chosen. The launcher's own folder wins when the game exe sits
 * there, otherwise the saved folder is used, and testers get a Test subfolder. With no exe beside
 * the launcher and no saved folder, a tester gets null.
 */
namespace Launcher.Tests;

public class GameClientTests
{
    [Theory]
    [InlineData(true, "saved", false, "launcher")]
    [InlineData(false, "saved", false, "saved")]
    [InlineData(true, "saved", true, "launcher/Test")]
    [InlineData(false, "saved", true, "saved/Test")]
    [InlineData(false, "", true, null)]
    public void Game_folder_is_beside_the_launcher_else_the_saved_one(bool exeBeside, string saved, bool tester, string? expected)
    {
        using var dir = new TempDir();
        var launcher = Directory.CreateDirectory(dir.File("launcher")).FullName;
        if (exeBeside) dir.File("launcher/" + GameClient.ExeName, "exe");
        var prefs = new LauncherPrefs { GameDirectory = saved.Length > 0 ? dir.File(saved) : "", Tester = tester };

        // Expected paths are written with slashes and turned into the platform separator before
        // the comparison.
        Assert.Equal(expected is null ? null : dir.File(expected.Replace('/', Path.DirectorySeparatorChar)),
            GameClient.GameDirectory(launcher, prefs));
    }
}
