namespace Einsatzklar.Core.Wissen;

/// <summary>
/// Die eine Ortszeit: Europe/Berlin, Sommer- und Winterzeit unverwechselbar
/// (§5.1; die Öffnungszeiten sind die eines Ladenlokals in Deutschland).
/// </summary>
public static class Ortszeit
{
    private static TimeZoneInfo Laden()
    {
        // Linux und Windows benennen die Zeitzone verschieden.
        foreach (var id in new[] { "Europe/Berlin", "W. Europe Standard Time" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                continue;
            }
        }

        throw new TimeZoneNotFoundException(
            "Die Zeitzone Europe/Berlin ist auf diesem System nicht verfügbar.");
    }

    /// <summary>
    /// Die Zeitzone, die für die Ortszeit gilt (§5.1).
    /// </summary>
    public static TimeZoneInfo Berlin { get; } = Laden();

    /// <summary>
    /// Die jetzige Ortszeit laut dem übergebenen Zeitgeber.
    /// </summary>
    public static DateTime Jetzt(TimeProvider zeit) =>
        TimeZoneInfo.ConvertTime(zeit.GetUtcNow(), Berlin).DateTime;
}
