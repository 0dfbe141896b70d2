/*
 * Shows the newest screenshots from the game's Img folder as thumbnails and acts on the one
 * selected. The constructor sets the folder and the heading, and the window's Loaded event starts
 * LoadAsync, which decodes thumbnails off the UI thread and then fills the list and selects the
 * first entry. Every action reads the current selection through Selected, and the buttons are
 * enabled only while something is selected.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Media = System.Windows.Media;

namespace Launcher;

/// <param name="Thumb">Null for the odd screenshot Windows can't decode - it's just not in the list.</param>
public sealed record GalleryShot(string Path, string Name, DateTime Date, Media.ImageSource? Thumb);

public partial class GalleryWindow : Window
{
    /// <summary>Newest ones, looking back only by file date: enough to show off and catch up with, not an archive.</summary>
    private const int MaxShots = 120;

    private readonly string _folder;

    /// <param name="gameDir">Profile-derived Tester choice included (GameClient.GameDirectory).</param>
    public GalleryWindow(string gameDir)
    {
        InitializeComponent();
        _folder = Path.Combine(gameDir, "Img");
        Heading.Text = Tr.Upper(Tr.Get("Screenshots"));
        // Nothing is selected yet, so the three action buttons start disabled.
        UpdateButtons();
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Files are sorted and cut to MaxShots before decoding, and undecodable ones are dropped
        // afterwards. With 130 files of which 2 of the newest fail, 118 are shown.
        var shots = await Task.Run(() => Directory.Exists(_folder)
            ? new DirectoryInfo(_folder).EnumerateFiles("*.jpg")
                .OrderByDescending(f => f.LastWriteTime)
                .Take(MaxShots)
                .Select(f => new GalleryShot(f.FullName, f.Name, f.LastWriteTime, Thumb(f.FullName)))
                .Where(s => s.Thumb is not null)
                .ToArray()
            : []);

        // This runs after the await, back on the UI thread, so setting the controls here is
        // allowed.
        Shots.ItemsSource = shots;
        EmptyText.Visibility = shots.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = shots.Length == 0 ? "" : Tr.Format("{0} screenshots", shots.Length);
        if (shots.Length != 0)
            Shots.SelectedIndex = 0;
    }

    private static Media.ImageSource? Thumb(string path)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(path);
            // Decodes at a reduced width, so each thumbnail holds far fewer pixels than the full
            // screenshot.
            image.DecodePixelWidth = 352;
            // OnLoad reads the whole file during EndInit, which closes the file and surfaces read
            // errors inside this try.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // Freezing lets the image, built on a worker thread, be used by the UI thread.
            image.Freeze();
            return image;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }

    private GalleryShot? Selected => Shots.SelectedItem as GalleryShot;

    private void UpdateButtons() => OpenButton.IsEnabled = CopyButton.IsEnabled = FolderButton.IsEnabled = Selected is not null;

    private void OnSelect(object sender, SelectionChangedEventArgs e)
    {
        UpdateButtons();
        InfoText.Text = Selected is { } s ? $"{s.Name}  ·  {s.Date.ToString("g", Tr.Culture)}" : "";
    }

    private void OnOpen(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the file to the application Windows associates with .jpg.
        if (Selected is { } s)
            Process.Start(new ProcessStartInfo(s.Path) { UseShellExecute = true })?.Dispose();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } s)
            return;

        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(s.Path);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        System.Windows.Clipboard.SetImage(image);
        InfoText.Text = Tr.Get("Copied: paste it in Discord or anywhere else.");
    }

    private void OnFolder(object sender, RoutedEventArgs e)
    {
        // Explorer's /select opens the folder with the file highlighted. The path is quoted so
        // spaces in it stay one argument.
        if (Selected is { } s)
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{s.Path}\"") { UseShellExecute = false })?.Dispose();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
