/*
 * Tests NewsFeed.Parse on the JSON that carries server status and news. Items are kept only with a
 * numeric, non-zero id, fields of the wrong type fall back to defaults, and a status or news list
 * of the wrong shape gives Unknown and an empty list rather than an error.
 */
namespace Launcher.Tests;

public class NewsFeedTests
{
    [Fact]
    public void Parse_keeps_linkable_items_and_falls_back_to_defaults()
    {
        var feed = NewsFeed.Parse("""
            {"status": "MAINTENANCE", "news": [
              {"id": 7, "title": "Winter event", "type": "Event", "color": "#12ab34", "date": "2024-12-01T10:00:00Z",
               "preview": "Snow", "image": "https://cdn.example/a.png"},
              {"title": "no id"},
              {"id": "8", "title": "id as text"},
              {"id": 0, "title": "zero"},
              {"id": 9, "title": 42, "color": "red", "date": "soon", "image": "http://cdn.example/b.png"}
            ]}
            """);

        // The status matches regardless of case: MAINTENANCE here, online and Offline below.
        Assert.Equal(ServerState.Maintenance, feed.Status);
        // Items with no id, a text id or id 0 are dropped, while item 9 is kept despite its bad
        // fields.
        Assert.Equal([7, 9], feed.News.Select(n => n.Id));
        var full = feed.News[0];
        Assert.Equal(("Winter event", "Event", "#12ab34", "Snow"), (full.Title, full.Type, full.Color, full.Preview));
        Assert.Equal(new DateTime(2024, 12, 1, 10, 0, 0, DateTimeKind.Utc), full.Date!.Value.ToUniversalTime());
        Assert.Equal(new Uri("https://cdn.example/a.png"), full.Image);
        var bare = feed.News[1];
        // Item 9's numeric title, colour name, unparsable date and http image all fall back to
        // empty text, the default colour, and a null date and image.
        Assert.Equal(("", "", "#E2B65C", "", null, null), (bare.Title, bare.Type, bare.Color, bare.Preview, bare.Date, bare.Image));
    }

    [Theory]
    [InlineData("""{"status": "online", "news": []}""", ServerState.Online)]
    [InlineData("""{"status": "Offline"}""", ServerState.Offline)]
    [InlineData("""{"status": "busy", "news": {"id": 1}}""", ServerState.Unknown)]
    [InlineData("""{"status": 1, "news": "none"}""", ServerState.Unknown)]
    public void Parse_reads_the_server_state_and_tolerates_a_missing_news_list(string json, ServerState expected)
    {
        var feed = NewsFeed.Parse(json);

        Assert.Equal(expected, feed.Status);
        Assert.Empty(feed.News);
    }
}
