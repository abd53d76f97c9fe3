using System.Text.RegularExpressions;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Die Angaben, die den Programmlauf von einem gewöhnlichen Start unterscheiden.
/// </summary>
/// <remarks>
/// Sie liegen nicht im Kern, weil sie an der ausführbaren Datei oder an der übergebenen
/// Betriebsart hängen. Die Entscheidungen lassen sich hier ohne Windows-Formulare prüfen.
/// </remarks>
public static class ProgrammInfo
{
    /// <summary>Digest-genaue Angabe des Quellstands, wie sie der Schritt zur Veröffentlichung einträgt.</summary>
    private static readonly Regex Hex = new(
        "^[0-9a-f]{7,40}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Name der kompilierten Hilfedatei im Programmverzeichnis.</summary>
    public const string ChmDatei = "Einsatzklar-Hilfe.chm";

    /// <summary>Ordner der aus dem Quelltext gewonnenen Hilfe, wenn keine kompilierte Datei da ist.</summary>
    public const string HilfeOrdner = "Hilfe";

    /// <summary>Startseite der HTML-Hilfe.</summary>
    public const string HilfeStartseite = "index.html";

    /// <summary>Die Angaben zu Anbieter und Kontakt.</summary>
    public const string Anbieter = "Erika Beispiel (privates Projekt)";
    public const string AnbieterAnschrift = "Musterweg 1, 00000 Musterstadt";
    public const string AnbieterEmail = "info@anbieter.example";
    public const string AnbieterWebsite = "https://www.anbieter.example/";

    /// <summary>Ordner der Rechtshinweise im bereitgestellten Internetangebot (unter <see cref="AnbieterWebsite"/> erreichbar).</summary>
    public const string RechtlichesOrdner = "Rechtliches";

    /// <summary>Die Seiten der Rechtshinweise.</summary>
    public const string ThemaNutzungsbedingungen = "nutzungsbedingungen.html";
    public const string ThemaDatenschutzhinweise = "datenschutzhinweise.html";
    public const string ThemaDrittanbieter = "drittanbieter.html";

    /// <summary>Liest Versionsnummer und Commit aus der Versionsangabe des Programms.</summary>
    /// <param name="text">Der <c>InformationalVersion</c> der laufenden Anwendung.</param>
    public static Version AusInformationalVersion(string text)
    {
        // Null, empty and whitespace-only input all become "unbekannt" with no commit.
        if (string.IsNullOrWhiteSpace(text))
            return new Version("unbekannt", null);

        // Only the first '+' splits, so any further '+' stays in the commit part. That part then
        // fails the hex check.
        var plus = text.IndexOf('+');
        if (plus < 0)
            return new Version(text.Trim(), null);

        var commit = text[(plus + 1)..].Trim();
        // Example: "1.4.2+3f9c2ab" gives Nummer "1.4.2" and Commit "3f9c2ab". A suffix that is not
        // 7 to 40 hex characters, such as "1.4.2+local", gives Commit null. Upper-case hex is
        // lowered.
        return new Version(text[..plus].Trim(), Hex.IsMatch(commit) ? commit.ToLowerInvariant() : null);
    }

    /// <summary>
    /// Welche Hilfedatei geöffnet wird: bevorzugt die kompilierte, sonst die aus dem Quelltext
    /// gewonnene Startseite im Programmverzeichnis. <c>null</c> heißt, es gibt beides nicht.
    /// </summary>
    public static string? HilfeZiel(string programmOrdner, Func<string, bool> dateiExistiert)
    {
        // The compiled file wins even when the HTML folder also exists.
        var chm = Path.Combine(programmOrdner, ChmDatei);
        if (dateiExistiert(chm))
            return chm;

        // The HTML start page counts only inside the HilfeOrdner subfolder, not in the program
        // folder itself.
        var startseite = Path.Combine(programmOrdner, HilfeOrdner, HilfeStartseite);
        return dateiExistiert(startseite) ? startseite : null;
    }

    /// <summary>
    /// Macht aus dem Pfad der angezeigten Seite ein Hilfethema.
    /// Welcher Seitenpfad zu welchem Thema gehört, steht hier einmal fest.
    /// </summary>
    public static string HilfeThema(string? seite)
    {
        if (seite is null)
            return HilfeStartseite;

        // Query and fragment are cut off, and leading or trailing slashes and case are ignored.
        // Example: "/Einstellungen/Betrieb?x=1#a" becomes "einstellungen/betrieb". "" or "/" maps
        // to the check page, while null maps to the start page.
        var ohneAnhang = seite.Split('?', '#')[0].Trim('/').ToLowerInvariant();
        return ohneAnhang switch
        {
            "" => "vorgaenge-pruefen.html",
            "anrufe" => "eingehende-anrufe.html",
            "testchat" or "sprachtest" or "testvorgaenge" => "testen.html",
            "einrichtung" or "betriebsbereitschaft" => "einrichtungsassistent.html",
            "einstellungen/betrieb" => "betrieb.html",
            "branche" => "branche.html",
            "wissensbasis" => "wissensbasis.html",
            "einstellungen/gestaltung" => "gespraechsgestaltung.html",
            "telefonie" => "telefonie.html",
            "weiterverarbeitung" => "weiterverarbeitung.html",
            "einstellungen/datenschutz" => "datenschutz.html",
            "einstellungen" or "einstellungen/zugangsdaten" => "zugangsdaten.html",
            _ => HilfeStartseite
        };
    }

    /// <summary>
    /// Wohin der Hilfe-Schalter greift und was Windows dafür starten muss: das Betriebssystem
    /// oder die Hilfedatei selbst, je nachdem, woraus sie kommt.
    /// </summary>
    /// <remarks>
    /// Kompiliert greift der Schalter unmittelbar in die CHM. Sonst wird der HTML-Stand im
    /// Programmverzeichnis gezeigt; zu einem Thema ohne eigene Seite fällt das auf die
    /// Startseite zurück. Ein leeres Thema oder eines mit Pfadzeichen wird durch die
    /// Startseite ersetzt.
    /// </remarks>
    public static (string Programm, string? Argument)? HilfeAufruf(
        string programmOrdner, string windowsOrdner, Func<string, bool> dateiExistiert, string thema)
    {
        // The topic ends up in a file path and in the hh.exe argument. Rejecting "..", slashes,
        // ':' and '"' means it can only name an entry directly inside the help folder or the CHM.
        if (thema.Length == 0 || thema.Contains("..")
            || thema.IndexOfAny(['\\', '/', ':', '"']) >= 0)
            thema = HilfeStartseite;

        var ziel = HilfeZiel(programmOrdner, dateiExistiert);
        if (ziel is null)
            return null;

        // hh.exe opens a page inside a CHM with the form "datei.chm::/thema.html", so no second
        // argument is needed.
        if (ziel.EndsWith(".chm", StringComparison.OrdinalIgnoreCase))
            return (Path.Combine(windowsOrdner, "hh.exe"), ziel + "::/" + thema);

        var themaDatei = Path.Combine(programmOrdner, HilfeOrdner, thema);
        // A topic without its own HTML page falls back to the start page, not to null. Only a
        // missing help altogether returns null.
        return (dateiExistiert(themaDatei) ? themaDatei : ziel, null);
    }

    /// <summary>
    /// Nur im Normalbetrieb darf die Hilfe geöffnet werden; im Abnahmemodus und im
    /// Integrationstest zeigt kein Schalter in die Hilfe.
    /// </summary>
    public static bool HilfeOeffnenErlaubt(Betriebsart art) => art == Betriebsart.Normal;

    /// <param name="art">Die Betriebsart des Programmlaufs.</param>
    public static string Betriebsartname(Betriebsart art) => art switch
    {
        Betriebsart.Abnahme => "Abnahmemodus",
        Betriebsart.Integrationstest => "Integrationstest",
        _ => "Normalbetrieb"
    };

    /// <summary>Der Text des Programminfo-Schalters.</summary>
    public static string InfoText(string produkt, Version version, Betriebsart art, string laufzeit)
        => $"{produkt}\r\nVersion: {version.Nummer}\r\nCommit: {version.Commit ?? "nicht angegeben"}\r\n"
         + $"Betriebsart: {Betriebsartname(art)}\r\nLaufzeit: {laufzeit}";

    /// <summary>Die Versionsangabe des laufenden Programms.</summary>
    /// <param name="Nummer">Die Versionsnummer ohne Commit-Anhang.</param>
    /// <param name="Commit">Git-commit hash of the source that built this assembly; nur bei veröffentlichten Ständen.</param>
    public sealed record Version(string Nummer, string? Commit)
    {
    }
}
