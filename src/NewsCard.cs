using System.Windows.Media;

namespace Launcher;

/// <summary>
/// A rendered News-tab feed row.
/// </summary>
public sealed record NewsCard(
    FeedItem Item,
    string Type,
    string Color,
    string Title,
    string DateText,
    ImageSource Image);
