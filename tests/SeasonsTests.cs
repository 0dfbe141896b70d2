/*
 * Checks Seasons.IsChristmas on the days either side of December 1 and January 6.
 */
namespace Launcher.Tests;

public class SeasonsTests
{
    /// <summary>
    /// The 23:59:59 time checks that each edge day counts until its last second.
    /// </summary>
    [Theory]
    [InlineData(2024, 11, 30, false)]
    [InlineData(2024, 12, 1, true)]
    [InlineData(2025, 1, 6, true)]
    [InlineData(2025, 1, 7, false)]
    public void Christmas_runs_from_December_1_to_January_6(int year, int month, int day, bool expected) =>
        Assert.Equal(expected, Seasons.IsChristmas(new DateTime(year, month, day, 23, 59, 59)));
}
