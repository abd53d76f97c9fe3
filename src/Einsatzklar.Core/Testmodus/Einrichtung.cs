namespace Einsatzklar.Core.Testmodus;

/// <summary>Ein Schritt des Einrichtungsassistenten.</summary>
/// <param name="Nummer">Nummer für Buchstaben und Anker, von 1 an.</param>
/// <param name="Schluessel">Seitenname des Schritts; fest, weil Arbeitsstände ihn kennen.</param>
/// <param name="Titel">Angezeigter Titel.</param>
/// <param name="Erklaerung">Ein kurzer Satz, warum dieser Schritt wichtig ist.</param>
public sealed record EinrichtungsSchritt(int Nummer, string Schluessel, string Titel, string Erklaerung);

/// <summary>
/// Die Schrittfolge der Einrichtung. Die Oberfläche zeigt jeweils einen Schritt; Buchstaben, Anker und
/// Arbeitsstand beziehen sich auf die Nummern aus dieser Liste. Die Reihenfolge folgt dem Korridor im
/// Bedienkonzept: außen nach innen.
/// </summary>
public static class Einrichtung
{
    /// <summary>
    /// Numbers must run 1, 2, 3, … in list order, because the range check uses the list length as
    /// its upper bound. The keys are stored in saved work states, so renaming one orphans saved
    /// progress.
    /// </summary>
    public static IReadOnlyList<EinrichtungsSchritt> Schritte { get; } =
    [
        new(1, "betrieb", "Betrieb", "Name, Gewerke, Rufnummern und E-Mail-Empfänger des Betriebs."),
        new(2, "branche", "Branche", "Die Branche wählen, nach der der Assistent das Gespräch führt."),
        new(3, "aufgaben", "Aufgaben prüfen",
            "Aktive Aufgaben, Pflicht- und freiwillige Felder, Anweisungen und Gesprächsleitfäden prüfen."),
        new(4, "wissensbasis", "Wissensbasis",
            "Leistungen, Zuständigkeiten, häufige Fragen und sonstige Informationen."),
        new(5, "gestaltung", "Gesprächsgestaltung", "Stil, Antwortlänge, Anrede, Begrüßung und Verabschiedung."),
        new(6, "telefonie", "Telefonie", "Öffnungszeiten, Schließtage und Anrufannahme."),
        new(7, "weiterverarbeitung", "Weiterverarbeitung",
            "Was nach Ihrer Freigabe mit den Vorgängen je Aufgabe geschieht."),
        new(8, "datenschutz", "Datenschutz", "Datenschutzhinweis, Aufbewahrung der Gesprächsverläufe und Betreiberhinweis."),
        new(9, "zugangsdaten", "Zugangsdaten", "Zugänge zu Claude, Azure, Twilio, HubSpot und E-Mail."),
        new(10, "abschluss", "Abschluss", "Die Einrichtung im Testmodus ausprobieren (Test-Chat, Sprachtest, Testvorgänge).")
    ];

    /// <summary>
    /// Derived from the list, so adding a step moves the end automatically; currently 10.
    /// Out-of-range and missing numbers restart at step 1 rather than clamping to the nearest end.
    /// A null compares false and yields 1. Weiter(10) stays 10 and Zurueck(1) stays 1, but
    /// Weiter(11) gives 2 because 11 is first reset to 1.
    /// </summary>
    public static int Anzahl => Schritte.Count;

    /// <summary>
    /// Nummer des Schritts, begrenzt auf den Bereich 1 bis <see cref="Anzahl"/>. Fehlt die Angabe oder
    /// liegt sie außerhalb, gilt Schritt 1. So läuft der Assistent nie über sein Ende hinaus, auch bei
    /// einer unpassenden Nummer in der Adresse.
    /// </summary>
    public static int Begrenzen(int? schritt) =>
        schritt >= 1 && schritt <= Anzahl ? schritt.Value : 1;

    /// <summary>Der nächste Schritt, am Ende der Abschluss.</summary>
    public static int Weiter(int schritt) => Math.Min(Begrenzen(schritt) + 1, Anzahl);

    /// <summary>Der vorige Schritt, am Anfang Schritt 1.</summary>
    public static int Zurueck(int schritt) => Math.Max(Begrenzen(schritt) - 1, 1);

    /// <summary>
    /// Die in der Konfiguration abgelegte Nummer (Abschnitt <see cref="Abschnitt"/>),
    /// mit derselben Grenze wie die Adresse: fehlt die Angabe, keine Zahl ist oder sie liegt außerhalb der
    /// Schrittfolge, gilt Schritt 1.
    /// </summary>
    public static int AusKonfiguration(string? wert) =>
        Begrenzen(int.TryParse(wert, out var n) ? n : null);

    /// <summary>Der Abschnittsname der Einrichtung in der Konfiguration.</summary>
    public const string Abschnitt = "Einrichtung";

    /// <summary>
    /// Zeigt der Schritt Betrieb den Hinweis, dass der Betriebsname noch der Standard ist? Verglichen
    /// wird der Name ohne umgebende Leerzeichen in genauer Schreibung. Ist der Hinweis ausgeblendet,
    /// erscheint er nicht.
    /// </summary>
    public static bool HinweisZeigen(string betriebsname, string standardname, bool ausgeblendet) =>
        !ausgeblendet
        && string.Equals(betriebsname.Trim(), standardname, StringComparison.Ordinal);
}
