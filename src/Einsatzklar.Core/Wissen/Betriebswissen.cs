namespace Einsatzklar.Core.Wissen;

/// <summary>
/// FAQ-Karte und Textbausteine (§7.4.1).
/// </summary>
public sealed class Wissenseintrag
{
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Frage oder Textbaustein laut <see cref="Art"/>. Höchstens 200 Zeichen.
    /// </summary>
    public string Titel { get; set; } = "";

    /// <summary>
    /// Antwort (FAQ) bzw. Text des Bausteins; darf bei einem Baustein leer sein.
    /// Höchstens 2000 Zeichen.
    /// </summary>
    public string Inhalt { get; set; } = "";

    public WissensArt Art { get; set; }
    public int Reihenfolge { get; set; }
}

/// <summary>
/// Eine reguläre Öffnungszeit (wiederkehrend pro Wochentag). §7.4.1.
/// </summary>
public sealed class Oeffnungsfenster
{
    public DayOfWeek Wochentag { get; set; }

    /// <summary>Laufende Nummer des Fensters am Tag (1 oder 2).</summary>
    public int Nummer { get; set; } = 1;

    /// <summary>
    /// Höchstens zwei Fenster am Tag nutzen (vor und nach der Mittags-
    /// schließung); die Ansage formuliert mit „und“. §7.4.1.
    /// </summary>
    public TimeOnly Beginn { get; set; }
    public TimeOnly Ende { get; set; }
}

/// <summary>
/// Eine Schließzeit von <see cref="Von"/> bis <see cref="Bis"/> (jeweils einschließlich). §7.4.1.
/// </summary>
public sealed class Schliesszeit
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateOnly Von { get; set; }
    public DateOnly Bis { get; set; }

    /// <summary>
    /// Höchstens 100 Zeichen. Leer, wenn nichts eingetragen ist; dann erscheint
    /// im Text kein Grund.
    /// </summary>
    public string Bezeichnung { get; set; } = "";
}

/// <summary>
/// Reguläre Öffnungszeiten (bis zu zwei Fenster je Wochentag) samt Schließzeiten.
/// </summary>
public sealed class Oeffnungszeiten
{
    public List<Oeffnungsfenster> Fenster { get; set; } = new();

    public List<Schliesszeit> Schliesszeiten { get; set; } = new();

    /// <summary>
    /// Bis zu zwei Fenster je Tag. §7.4.1
    /// </summary>
    public const int FensterJeTag = 2;

    /// <summary>
    /// Sind regelmäßige Öffnungszeiten überhaupt hinterlegt? §7.4.1
    /// </summary>
    public bool IstErfasst => Fenster.Count > 0;

    /// <summary>
    /// Closures take precedence over the regular windows. A date inside any Schliesszeit, with both
    /// ends included, is closed all day. Windows are half-open, so with 08:00–12:00 the time 12:00
    /// already counts as closed.
    /// </summary>
    public bool IstGeoeffnet(DateTime ortszeit)
    {
        var tag = DateOnly.FromDateTime(ortszeit);
        if (Schliesszeiten.Any(s => s.Von <= tag && tag <= s.Bis))
        {
            return false;
        }

        var uhrzeit = TimeOnly.FromDateTime(ortszeit);
        return Fenster.Any(f =>
            f.Wochentag == ortszeit.DayOfWeek
            && f.Beginn <= uhrzeit && uhrzeit < f.Ende);
    }

    /// <summary>
    /// Öffnungszeiten und Schließungen als Fließtext, wie er in die Betriebs-
    /// beschreibung gehört. <paramref name="abHeute"/>: Schließzeiten, die schon
    /// vorbei sind, entfallen aus dem Text. §7.4.1
    /// </summary>
    public string Text(DateOnly? abHeute = null)
    {
        var text = new System.Text.StringBuilder();
        // All seven days are always listed, and a day without windows reads "geschlossen".
        // Example: "Mo 08:00–12:00 und 13:00–16:30; Di …; So geschlossen".
        foreach (var tag in Woche)
        {
            var fenster = Fenster.Where(f => f.Wochentag == tag)
                .OrderBy(f => f.Beginn).ToList();
            if (text.Length > 0)
            {
                text.Append("; ");
            }

            text.Append(Kurz(tag)).Append(' ');
            // The colon is escaped so the time separator does not follow the current culture.
            text.Append(fenster.Count == 0
                ? "geschlossen"
                : string.Join(" und ", fenster.Select(
                    f => $"{f.Beginn:HH\\:mm}–{f.Ende:HH\\:mm}")));
        }

        // A closure that ends on abHeute is still listed. Without abHeute, all closures remain,
        // including past ones.
        var schliesszeiten = Schliesszeiten
            .Where(s => abHeute is null || s.Bis >= abHeute)
            .OrderBy(s => s.Von).ToList();
        if (schliesszeiten.Count > 0)
        {
            text.Append(". Geschlossen: ");
            text.Append(string.Join(", ", schliesszeiten.Select(s =>
                (s.Von == s.Bis
                    ? Datum(s.Von)
                    : $"{Datum(s.Von)} bis {Datum(s.Bis)}")
                + (string.IsNullOrWhiteSpace(s.Bezeichnung)
                    ? ""
                    : $" ({s.Bezeichnung.Trim()})"))));
        }

        return text.ToString();
    }

    /// <summary>
    /// Every value that is not Monday to Saturday reads "So", including undefined values.
    /// </summary>
    private static string Kurz(DayOfWeek tag) => tag switch
    {
        DayOfWeek.Monday => "Mo",
        DayOfWeek.Tuesday => "Di",
        DayOfWeek.Wednesday => "Mi",
        DayOfWeek.Thursday => "Do",
        DayOfWeek.Friday => "Fr",
        DayOfWeek.Saturday => "Sa",
        _ => "So",
    };

    /// <summary>
    /// This is the output order, Monday first. DayOfWeek itself starts with Sunday.
    /// </summary>
    private static readonly DayOfWeek[] Woche =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
        DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday,
        DayOfWeek.Sunday,
    ];

    /// <summary>
    /// The pattern is fixed and does not depend on the machine culture.
    /// </summary>
    private static string Datum(DateOnly d) =>
        d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Alles, was in die Ansage einfließt: die FAQ-Karte (Einträge und Textbausteine)
/// sowie die regulären Öffnungszeiten samt Schließungen. §7.4.1
/// </summary>
public sealed class Betriebswissen
{
    /// <summary>
    /// Ein leeres Betriebswissen, bei jedem Zugriff neu angelegt.
    /// </summary>
    public static Betriebswissen Leer => new();

    public List<Wissenseintrag> Eintraege { get; set; } = new();
    public Oeffnungszeiten Oeffnungszeiten { get; set; } = new();
}

/// <summary>
/// Meldung der Wissens-Prüfung mit allen Prüfhinweisen. §7.4.1
/// </summary>
public sealed class WissensFehler(IReadOnlyList<string> fehler) : Exception(string.Join(" ", fehler))
{
    public IReadOnlyList<string> Fehler { get; } = fehler;
}
