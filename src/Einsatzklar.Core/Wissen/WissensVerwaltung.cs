/*
 * Checks FAQ entries and opening hours and passes them to an IWissensAblage for storage, and loads
 * them back from it. Each save first runs a static check, which collects every problem into one
 * WissensFehler or returns a trimmed, renumbered copy; only that copy is stored.
 * LadenOderLeerAsync turns any load failure except cancellation into an empty Betriebswissen and
 * hands the exception to an optional callback.
 */
namespace Einsatzklar.Core.Wissen;

/// <summary>
/// Prüfung und Ablage des Betriebswissens (FAQ-Karte, Öffnungszeiten). §7.4.1
/// </summary>
public sealed class WissensVerwaltung(IWissensAblage ablage)
{
    private readonly IWissensAblage ablage = ablage;

    /// <summary>
    /// Höchstzahl der Einträge in der FAQ-Karte. §7.4.1
    /// </summary>
    public const int MaxEintraege = 200;
    /// <summary>
    /// Title, content and Bezeichnung lengths are checked on trimmed text. MaxEintraege counts only
    /// non-blank entries, while MaxSchliesszeiten counts the raw list.
    /// </summary>
    public const int MaxTitel = 200;
    public const int MaxInhalt = 2000;
    public const int MaxSchliesszeiten = 100;
    public const int MaxBezeichnung = 100;

    /// <summary>
    /// Load errors pass through unchanged here, unlike in LadenOderLeerAsync.
    /// </summary>
    public Task<Betriebswissen> LadenAsync(CancellationToken cancellationToken = default) =>
        this.ablage.LadenAsync(cancellationToken);

    /// <summary>
    /// Ein unlesbares oder fehlendes Betriebswissen darf den Betrieb nicht
    /// verhindern; dann gilt ein leeres (§7.4.1).
    /// </summary>
    public async Task<Betriebswissen> LadenOderLeerAsync(
        Action<Exception>? fehler = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is not caught, so an abort by the caller still ends the call instead of
        // looking like empty knowledge.
        try
        {
            return await this.ablage.LadenAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            fehler?.Invoke(ex);
            // Leer builds a new instance on each access, so the caller may change it freely.
            return Betriebswissen.Leer;
        }
    }

    public async Task EintraegeSpeichernAsync(
        IReadOnlyList<Wissenseintrag> eintraege,
        CancellationToken cancellationToken = default)
    {
        // This throws before anything is stored if a check fails; the store receives the
        // normalized list, not the caller's objects.
        var bereit = PruefenEintraege(eintraege);
        await this.ablage.EintraegeSpeichernAsync(bereit, cancellationToken);
    }

    public async Task OeffnungszeitenSpeichernAsync(
        Oeffnungszeiten oeffnungszeiten,
        CancellationToken cancellationToken = default)
    {
        var bereit = PruefenOeffnungszeiten(oeffnungszeiten);
        await this.ablage.OeffnungszeitenSpeichernAsync(bereit, cancellationToken);
    }

    public static List<Wissenseintrag> PruefenEintraege(IReadOnlyList<Wissenseintrag> eintraege)
    {
        var fehler = new List<string>();
        // Entries whose title and content are both blank are dropped silently before counting and
        // numbering. Message numbers therefore refer to the kept entries: with a blank first
        // entry, the second is reported as Eintrag 1.
        var arbeit = eintraege
            .Where(e => !string.IsNullOrWhiteSpace(e.Titel) || !string.IsNullOrWhiteSpace(e.Inhalt))
            .ToList();
        // The loop still runs after this, so every other problem is reported in the same
        // exception.
        if (arbeit.Count > MaxEintraege)
        {
            fehler.Add($"Höchstens {MaxEintraege} Einträge.");
        }

        var bereit = new List<Wissenseintrag>();
        for (var i = 0; i < arbeit.Count; i++)
        {
            var eintrag = arbeit[i];
            var titel = (eintrag.Titel ?? "").Trim();
            var inhalt = (eintrag.Inhalt ?? "").Trim();
            var nummer = i + 1;
            // This catches Art values cast from numbers outside the enum.
            if (!Enum.IsDefined(eintrag.Art))
            {
                fehler.Add($"Eintrag {nummer}: unbekannte Art.");
            }

            if (titel.Length == 0)
            {
                fehler.Add($"Eintrag {nummer}: {(eintrag.Art == WissensArt.Frage ? "Die Frage" : "Der Titel")} fehlt.");
            }

            // Only a question needs an answer; a text module may stay empty.
            if (eintrag.Art == WissensArt.Frage && inhalt.Length == 0)
            {
                fehler.Add($"Eintrag {nummer}: Die Antwort fehlt.");
            }

            if (titel.Length > MaxTitel)
            {
                fehler.Add($"Eintrag {nummer}: höchstens {MaxTitel} Zeichen im Titel bzw. in der Frage.");
            }

            if (inhalt.Length > MaxInhalt)
            {
                fehler.Add($"Eintrag {nummer}: höchstens {MaxInhalt} Zeichen im Text bzw. in der Antwort.");
            }

            // This builds a new entry with the trimmed texts and sets Reihenfolge to its position
            // 1..n, ignoring the incoming Reihenfolge.
            bereit.Add(new Wissenseintrag
            {
                Id = eintrag.Id,
                Art = eintrag.Art,
                Titel = titel,
                Inhalt = inhalt,
                Reihenfolge = nummer,
            });
        }

        if (bereit.Select(e => e.Id).Distinct().Count() != bereit.Count)
        {
            fehler.Add("Doppelte Einträge.");
        }

        if (fehler.Count > 0)
        {
            throw new WissensFehler(fehler);
        }

        return bereit;
    }

    public static Oeffnungszeiten PruefenOeffnungszeiten(Oeffnungszeiten oeffnungszeiten)
    {
        var fehler = new List<string>();
        var fenster = new List<Oeffnungsfenster>();
        // Groups the windows by weekday and orders the groups Monday first. The formula (int + 6)
        // % 7 maps Monday (1) to 0 and Sunday (0) to 6, so the messages follow the week.
        foreach (var tag in oeffnungszeiten.Fenster
            .GroupBy(f => f.Wochentag)
            .OrderBy(g => ((int)g.Key + 6) % 7))
        {
            // An undefined weekday value has no German name, so messages show its number instead.
            var name = Enum.IsDefined(tag.Key)
                ? System.Globalization.CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetDayName(tag.Key)
                : tag.Key.ToString();
            if (!Enum.IsDefined(tag.Key))
            {
                fehler.Add("Unbekannter Wochentag.");
            }

            // Sorting by start lets the overlap check compare neighbours only. For example,
            // 08:00–12:00 followed by 11:00–15:00 is reported because 11:00 lies before 12:00.
            var tagesfenster = tag.OrderBy(f => f.Beginn).ToList();
            if (tagesfenster.Count > Oeffnungszeiten.FensterJeTag)
            {
                fehler.Add($"{name}: höchstens {Oeffnungszeiten.FensterJeTag} Zeitfenster.");
            }

            for (var i = 0; i < tagesfenster.Count; i++)
            {
                var zeitfenster = tagesfenster[i];
                // Equal times fail here, and so do windows crossing midnight, such as 22:00–02:00.
                if (zeitfenster.Ende <= zeitfenster.Beginn)
                {
                    fehler.Add(
                        $"{name}: Das Ende muss nach dem Beginn liegen (keine Zeiten über Mitternacht).");
                }

                if (i > 0 && zeitfenster.Beginn < tagesfenster[i - 1].Ende)
                {
                    fehler.Add($"{name}: Die Zeitfenster überschneiden sich.");
                }

                // Nummer is reassigned by sorted position, so a day's windows are numbered 1 and 2
                // in order of start.
                fenster.Add(new Oeffnungsfenster
                {
                    Wochentag = tag.Key,
                    Nummer = i + 1,
                    Beginn = zeitfenster.Beginn,
                    Ende = zeitfenster.Ende,
                });
            }
        }

        if (oeffnungszeiten.Schliesszeiten.Count > MaxSchliesszeiten)
        {
            fehler.Add($"Höchstens {MaxSchliesszeiten} Schließzeiten.");
        }

        var schliesszeiten = new List<Schliesszeit>();
        foreach (var s in oeffnungszeiten.Schliesszeiten.OrderBy(s => s.Von))
        {
            var bezeichnung = (s.Bezeichnung ?? "").Trim();
            if (s.Bis < s.Von)
            {
                fehler.Add($"Schließzeit ab {s.Von:dd.MM.yyyy}: „bis“ liegt vor „von“.");
            }

            if (bezeichnung.Length > MaxBezeichnung)
            {
                fehler.Add($"Schließzeit ab {s.Von:dd.MM.yyyy}: höchstens {MaxBezeichnung} Zeichen in der Bezeichnung.");
            }

            schliesszeiten.Add(new Schliesszeit
            {
                Id = s.Id,
                Von = s.Von,
                Bis = s.Bis,
                Bezeichnung = bezeichnung,
            });
        }

        if (schliesszeiten.Select(s => s.Id).Distinct().Count() != schliesszeiten.Count)
        {
            fehler.Add("Doppelte Schließzeiten.");
        }

        // The messages from the windows and the closures end up in one exception. A new
        // Oeffnungszeiten is returned only when no message arose.
        if (fehler.Count > 0)
        {
            throw new WissensFehler(fehler);
        }

        return new Oeffnungszeiten { Fenster = fenster, Schliesszeiten = schliesszeiten };
    }
}
