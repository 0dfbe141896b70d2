/*
 * Checks the reasons Diagnostics.FolderProblem gives for refusing an install folder, given
 * together with the temp folder path. It refuses names Windows cannot use, network drives, the
 * temp folder and anything under OneDrive, and returns null for an acceptable folder.
 */
namespace Launcher.Tests;

public class FolderProblemTests
{
    const string BadName = "This folder name cannot be used. Choose another folder.";

    [Fact]
    public void A_good_folder_has_no_problem()
    {
        using var dir = new TempDir();
        Assert.Null(Diagnostics.FolderProblem(Path.Combine(dir.Path, "priviTra"), Path.Combine(dir.Path, "Temp")));
    }

    /// <summary>
    /// A relative path, a reserved character, a device name, a trailing dot and an empty string all
    /// get the same bad-name message.
    /// </summary>
    [Theory]
    [InlineData("priviTra")]
    [InlineData("/games/pri<viTra")]
    [InlineData("/games/CON")]
    [InlineData("/games/priviTra.")]
    [InlineData("")]
    public void A_name_Windows_refuses_cannot_be_used(string folder) =>
        Assert.Equal(BadName, Diagnostics.FolderProblem(folder, "/nowhere"));

    [Fact]
    public void Network_OneDrive_and_temporary_folders_are_refused()
    {
        using var dir = new TempDir();
        Assert.StartsWith("This is a network or removable drive:", Diagnostics.FolderProblem(@"\\server\share\priviTra", dir.Path));
        // The temp path is given with a trailing slash, so the match tolerates that difference.
        Assert.StartsWith("This is a temporary folder:", Diagnostics.FolderProblem(Path.Combine(dir.Path, "priviTra"), dir.Path + "/"));
        var oneDrive = Environment.GetEnvironmentVariable("OneDrive");
        // The OneDrive location comes from the environment, so it is pointed into the temp dir
        // here and restored afterwards.
        Environment.SetEnvironmentVariable("OneDrive", Path.Combine(dir.Path, "OneDrive"));
        try
        {
            // The lower-case onedrive path still matches, so the comparison ignores case.
            Assert.StartsWith("This folder is inside OneDrive:",
                Diagnostics.FolderProblem(Path.Combine(dir.Path, "onedrive", "Games"), "/nowhere"));
            // OneDrive2 shares the name as a prefix but is a different folder, so it passes.
            Assert.Null(Diagnostics.FolderProblem(Path.Combine(dir.Path, "OneDrive2"), "/nowhere"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OneDrive", oneDrive);
        }
    }
}
