/*
 * Builds the spoken sentence about the regular opening hours for a given local time. Satz first
 * runs the full check from WissensVerwaltung and then asks FensterAm for each day's windows.
 * FensterAm returns nothing on a closure day and otherwise returns the windows sorted by start.
 * Satz answers from the window open now, else from the next window today, else from the first
 * window on the next open day within VorausschauTage days.
 */
using System.Globalization;

namespace Einsatzklar.Core.Wissen;

/// <summary>
/// Wie die Ansage den Stand der regulären Öffnungszeiten ausspricht.
/// </summary>
public static class Oeffnungsstand
{
    /// <summary>
    /// So viele Tage sucht die Ansage nach der nächsten Öffnungszeit. §7.4.1
    /// </summary>
    public const int VorausschauTage = 31;

    /// <summary>
    /// Der Satz, wenn gerade nicht geöffnet ist. §7.4.1
    /// </summary>
    public const string Geschlossen = "Wir haben derzeit regulär geschlossen.";

    /// <summary>
    /// Der Satz, den die Ansage zum Stand der Öffnungszeiten sagt.
    /// Offen: bis wann noch und ggf. danach wieder ab wann.
    /// Geschlossen: wann die nächste reguläre Öffnungszeit beginnt.
    /// Null, wenn keine oder ungültige Öffnungszeiten hinterlegt sind.
    /// </summary>
    public static string? Satz(Oeffnungszeiten zeiten, DateTime ortszeit)
    {
        // Invalid hours yield null instead of a sentence, so the code below may rely on each day's
        // windows ending after they begin and not overlapping.
        if (zeiten is null || !zeiten.IstErfasst || !Gueltig(zeiten))
        {
            return null;
        }

        var tag = DateOnly.FromDateTime(ortszeit);
        var uhrzeit = TimeOnly.FromDateTime(ortszeit);

        var heute = FensterAm(zeiten, tag);
        var offen = heute.FirstOrDefault(
            f => f.Beginn <= uhrzeit && uhrzeit < f.Ende);
        if (offen is not null)
        {
            // With sorted, non-overlapping windows this is the day's second window. For example,
            // 08:00–12:00 and 14:00–18:00 at 10:30 give "bis 12:00 Uhr und dann wieder von 14:00
            // bis 18:00 Uhr".
            var spaeter = heute.FirstOrDefault(f => f.Beginn >= offen.Ende);
            if (spaeter is not null)
            {
                return $"Unsere regulären Öffnungszeiten sind heute noch bis {Zeit(offen.Ende)} Uhr und " +
                    $"dann wieder von {Zeit(spaeter.Beginn)} bis {Zeit(spaeter.Ende)} Uhr.";
            }

            return $"Unsere regulären Öffnungszeiten sind heute noch bis {Zeit(offen.Ende)} Uhr.";
        }

        // The comparison is strict because a window starting exactly now was already matched as
        // open. After the day's last window the search moves on to later days.
        var spaeterAm = heute.FirstOrDefault(f => f.Beginn > uhrzeit);
        if (spaeterAm is not null)
        {
            return Geschlossen + $" Die nächste reguläre Öffnungszeit beginnt heute um {Zeit(spaeterAm.Beginn)} Uhr.";
        }

        // Days under a Schliesszeit come back empty and are skipped, and tagesfenster[0] is that
        // day's earliest window.
        for (var k = 1; k <= VorausschauTage; k++)
        {
            var naechster = tag.AddDays(k);
            var tagesfenster = FensterAm(zeiten, naechster);
            if (tagesfenster.Count == 0)
            {
                continue;
            }

            var fenster = tagesfenster[0];
            return $"{Geschlossen} Die nächste reguläre Öffnungszeit beginnt {Wann(naechster, k)} um {Zeit(fenster.Beginn)} Uhr.";
        }

        return $"{Geschlossen} In den nächsten {VorausschauTage} Tagen ist keine reguläre Öffnungszeit hinterlegt.";
    }

    /// <summary>
    /// Only WissensFehler and ArgumentException count as invalid; any other exception from the
    /// check propagates to the caller of Satz.
    /// </summary>
    private static bool Gueltig(Oeffnungszeiten zeiten)
    {
        try
        {
            WissensVerwaltung.PruefenOeffnungszeiten(zeiten);
            return true;
        }
        catch (Exception ex) when (ex is WissensFehler or ArgumentException)
        {
            return false;
        }
    }

    private static List<Oeffnungsfenster> FensterAm(Oeffnungszeiten zeiten, DateOnly tag)
    {
        return zeiten.Schliesszeiten.Any(s => s.Von <= tag && tag <= s.Bis)
            ? []
            : zeiten.Fenster
                .Where(f => f.Wochentag == tag.DayOfWeek)
                .OrderBy(f => f.Beginn)
                .ToList();
    }

    private static string Wann(DateOnly tag, int inTagen)
    {
        // One day ahead gives "morgen, <weekday>,", two to six days give "am <weekday>", and seven
        // or more also add the date. The trailing commas fit the "um … Uhr" that follows.
        return inTagen < 7
            ? (inTagen == 1 ? "morgen, " + Wochentag(tag) + "," : $"am {Wochentag(tag)}")
            : $"am {Wochentag(tag)}, dem {tag.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)},";
    }

    private static string Wochentag(DateOnly tag) =>
        Deutsch.DateTimeFormat.GetDayName(tag.DayOfWeek);

    private static string Zeit(TimeOnly t) => t.ToString("HH:mm", CultureInfo.InvariantCulture);

    private static readonly CultureInfo Deutsch = CultureInfo.GetCultureInfo("de-DE");
}
