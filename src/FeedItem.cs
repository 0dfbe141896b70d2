/*
 * Carries one news feed entry; its article link comes from NewsFeed using the Id.
 */
using System.Net.Http;
using System.Text.Json;

namespace Launcher;

public sealed record FeedItem(
    int Id,
    string Title,
    string Type,
    string Color,
    DateTime? Date,
    string Preview,
    Uri Image)
{
    public Uri Article => NewsFeed.ArticleUrl(Id);
}
