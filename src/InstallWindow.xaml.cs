using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace Launcher;

/// <summary>
/// The first install: where the game goes, and what would keep it from running there. Installing
/// closes the dialog with DialogResult = true and the choice in Folder.
/// </summary>
public partial class InstallWindow : Window
{
    private readonly long _downloadBytes;
    // Until the graphics card has been read, only the 64-bit check can find a problem.
    private int _featureLevel = Diagnostics.FeatureLevel11;

    public InstallWindow(string defaultDirectory, long downloadBytes)
    {
        InitializeComponent();
        Title = Tr.Format("Install {0}", "priviTra");
        Heading.Text = Tr.Upper(Title);
        Question.Text = Tr.Format("Where do you want to install {0}?", "priviTra");
        _downloadBytes = downloadBytes;
        DownloadText.Text = Gigabytes(downloadBytes);
        Folder = defaultDirectory;
        Update();
        Loaded += async (_, _) =>
        {
            _featureLevel = await Task.Run(Diagnostics.Direct3DFeatureLevel);
            Update();
        };
    }

    /// <summary>The chosen folder.</summary>
    public string Folder { get; private set; }

    /// <summary>
    /// Null when this PC can run the game, else the Tr key of what keeps it from doing so.
    /// </summary>
    public static string? SystemProblem(bool is64BitWindows, int featureLevel) =>
        !is64BitWindows ? "priviTra needs 64-bit Windows: the game cannot run on this PC."
        : featureLevel < Diagnostics.FeatureLevel11 ? "Your graphics card or its driver does not support DirectX 11: the game may not start. Update the graphics driver."
        : null;

    /// <summary>
    /// Shows the folder, its free space and the first problem found. A DirectX problem is only
    /// shown: the game may still start, so it does not keep INSTALL off.
    /// </summary>
    private void Update()
    {
        FolderText.Text = Folder;
        string root = Path.GetPathRoot(Folder) ?? "";
        FreeLabel.Text = Tr.Format("Free space on {0}", root);
        long? free = FreeSpace(root);
        FreeText.Text = free is { } bytes ? Gigabytes(bytes) : Tr.Get("Unknown");
        string? space = free < _downloadBytes
            ? Tr.Format("Not enough space: free {0} more on {1} or choose another folder.", Gigabytes(_downloadBytes - free.Value), root)
            : null;
        string? folderProblem = Diagnostics.FolderProblem(Folder, Path.GetTempPath());
        string? key = SystemProblem(Environment.Is64BitOperatingSystem, _featureLevel) ?? folderProblem;
        string? problem = key != null ? Tr.Get(key) : space;
        ProblemText.Text = problem;
        ProblemText.Visibility = problem == null ? Visibility.Collapsed : Visibility.Visible;
        InstallButton.IsEnabled = Environment.Is64BitOperatingSystem && folderProblem == null && space == null;
    }

    /// <summary>Null when the drive cannot be read.</summary>
    private static long? FreeSpace(string root)
    {
        try
        {
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static string Gigabytes(long bytes) => $"{bytes / (double)(1 << 30):0.0} GB";

    private void OnChange(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = Folder };
        if (dialog.ShowDialog(this) != true) return;
        Folder = dialog.FolderName;
        Update();
    }

    private void OnInstall(object sender, RoutedEventArgs e) => DialogResult = true;
}
