namespace Launcher;

/// <summary>
/// Calendar-driven seasonal state. Dec 1 - Jan 6 inclusive; Jan 7+ is out of season.
/// </summary>
public static class Seasons
{
    /// <summary>
    /// Any December day counts; in January only days 1-6, so Jan 7 is false.
    /// </summary>
    public static bool IsChristmas(DateTime date) => date.Month == 12 || (date.Month == 1 && date.Day <= 6);
}
