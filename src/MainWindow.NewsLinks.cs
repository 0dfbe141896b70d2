/*
 * Opens news articles in the browser and lets the user retry a failed feed load.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Forms = System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Launcher;

public partial class MainWindow : Window
{
    // A news item opens its article on the site
    void OnNewsItem(object sender, RoutedEventArgs e)
    {
        // Only buttons whose DataContext is a NewsCard react, and ShowNews supplies those for the
        // featured card and the rows.
        if (sender is ButtonBase { DataContext: NewsCard card })
            OpenUrl(card.Item.Article.AbsoluteUri);
    }

    void OnAllNews(object sender, RoutedEventArgs e) => OpenUrl(AllNewsUrl);

    void OnNewsRetry(object sender, RoutedEventArgs e)
    {
        // Shows the loading text again. A successful load hides it in ShowNews, and a failure
        // restores the fallback.
        NewsFallback.Visibility = Visibility.Collapsed;
        NewsLoading.Visibility = Visibility.Visible;
        _ = LoadFeedAsync();
    }
}
