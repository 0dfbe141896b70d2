/*
 * Loads the news feed at startup and on a five-minute timer, and renders it as one featured card,
 * up to four rows and a server status pill. LoadFeedAsync passes each result to ShowFeed, which
 * stores _feed, redraws and raises ServerStateChanged with the old and new status so the tray code
 * can react. ShowNews renders only from _feed, so a language change can call it again without
 * refetching.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;

namespace Launcher;

public partial class MainWindow : Window
{
    event Action<ServerState, ServerState>? ServerStateChanged;

    void StartFeed()
    {
        // The timer adds later reloads; the first load starts at once and isn't awaited.
        _feedTimer.Tick += async (_, _) => await LoadFeedAsync();
        _feedTimer.Start();
        _ = LoadFeedAsync();
    }

    async Task LoadFeedAsync()
    {
        try
        {
            // Only network, timeout, JSON and cancellation errors are caught. After a later
            // failure the last feed stays on screen.
            ShowFeed(await NewsFeed.GetAsync(Http, _closing.Token));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or System.Text.Json.JsonException or OperationCanceledException)
        {
            // First load with no internet: say so instead of leaving "Loading news" on screen forever
            if (_feed == null && !_closing.IsCancellationRequested)
            {
                NewsLoading.Visibility = Visibility.Collapsed;
                NewsFallback.Visibility = Visibility.Visible;
            }
        }
    }

    void ShowFeed(Feed feed)
    {
        // Starts as Unknown, so the first load never looks like a change from Offline.
        var before = _feed?.Status ?? ServerState.Unknown;
        _feed = feed;
        ShowNews();
        ServerStateChanged?.Invoke(before, feed.Status);
    }

    void ShowNews()
    {
        if (_feed == null)
            return;
        ShowServer(_feed.Status);
        var cards = _feed.News.Select(Card).ToList();
        NewsLoading.Visibility = Visibility.Collapsed;
        NewsFallback.Visibility = cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        NewsContent.Visibility = cards.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (cards.Count == 0)
            return;
        Featured.DataContext = cards[0];
        AutomationProperties.SetName(Featured, cards[0].Title);
        NewsRows.ItemsSource = cards.Skip(1).Take(4).ToList();
    }

    /// <summary>
    /// Setting only DecodePixelWidth decodes at 1040 px wide with the aspect ratio kept, which
    /// limits memory use. Without an image the card gets null.
    /// </summary>
    static NewsCard Card(FeedItem item)
    {
        BitmapImage? image = null;
        if (item.Image is { } picture)
        {
            image = new BitmapImage();
            image.BeginInit();
            image.UriSource = picture;
            image.DecodePixelWidth = 1040;
            image.EndInit();
        }
        // The type is translated and then uppercased, and a missing date becomes an empty string.
        return new NewsCard(item,
            Tr.Upper(Tr.Get(item.Type)),
            item.Color,
            item.Title,
            item.Date?.ToLocalTime().ToString("d MMM yyyy", Tr.Culture) ?? "",
            image);
    }

    // ONLINE / MAINTENANCE / OFFLINE in their colours; unknown: no pill
    void ShowServer(ServerState state)
    {
        // Hidden rather than Collapsed, so the pill's space stays reserved. Unknown falls into the
        // OFFLINE case but stays invisible.
        ServerPill.Visibility = state == ServerState.Unknown ? Visibility.Hidden : Visibility.Visible;
        (string key, Color color) = state switch
        {
            ServerState.Online => ("ONLINE", Color.FromRgb(0x8B, 0xD6, 0xA5)),
            ServerState.Maintenance => ("MAINTENANCE", Color.FromRgb(0xE2, 0xB6, 0x5C)),
            _ => ("OFFLINE", Color.FromRgb(0xE0, 0x70, 0x5A))
        };
        ServerText.Text = Tr.Get(key);
        ServerDot.Fill = ServerText.Foreground = new SolidColorBrush(color);
        ServerGlow.Color = color;
    }
}
