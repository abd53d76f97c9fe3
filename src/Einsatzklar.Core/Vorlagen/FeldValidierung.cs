using Einsatzklar.Core.Telefonie;
using System.Text.RegularExpressions;

namespace Einsatzklar.Core.Vorlagen;

/// <summary>Ergebnis der deterministischen Prüfung einer gesprochenen Angabe.</summary>
public sealed record FeldPruefung(bool Gueltig, string? Wert, string? Fehler)
{
    public static FeldPruefung Ok(string? wert) => new(true, wert, null);
    public static FeldPruefung Ungueltig(string fehler) => new(false, null, fehler);
}

/// <summary>
/// Deterministische Prüfung gesprochener Angaben gegen den Feldtyp: Telefonnummern werden
/// international normalisiert, Ja/Nein-Antworten und Auswahlwerte unabhängig von der Groß- und
/// Kleinschreibung auf die Vorgabe abgebildet. Die Anwendung speichert genau den Wert, der hier
/// zurückkommt.
/// </summary>
public static partial class FeldValidierung
{
    public const string Ja = "ja";
    public const string Nein = "nein";

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailMuster();

    /// <summary>
    /// Prüft eine Einzelangabe. Ein leerer Wert ist gültig und bedeutet „noch nicht genannt“;
    /// ungültige Angaben werden nicht geraten, sondern abgewiesen.
    /// </summary>
    public static FeldPruefung Pruefen(FeldDefinition feld, string? eingabe)
    {
        // Blank input is never an error. Whether a required field is still missing is decided
        // separately by FehlendePflichtfelder.
        if (string.IsNullOrWhiteSpace(eingabe)) return FeldPruefung.Ok(null);
        var wert = eingabe.Trim();

        switch (feld.Typ)
        {
            // Dates are not parsed; the trimmed spoken text is stored as is.
            case FeldTyp.Text or FeldTyp.Adresse or FeldTyp.Datum:
                return FeldPruefung.Ok(wert);

            case FeldTyp.Telefonnummer:
                // The stored value is the normalised number, not the spoken input.
                var nummer = Rufnummer.International(wert);
                return nummer is null
                    ? FeldPruefung.Ungueltig($"{feld.Bezeichnung}: keine gültige Telefonnummer (mit Vorwahl, nur Ziffern).")
                    : FeldPruefung.Ok(nummer);

            case FeldTyp.Email:
                return EmailMuster().IsMatch(wert)
                    ? FeldPruefung.Ok(wert)
                    : FeldPruefung.Ungueltig($"{feld.Bezeichnung}: keine gültige E-Mail-Adresse.");

            case FeldTyp.JaNein:
                // Any casing maps to the lowercase constants, so "JA" is stored as "ja".
                if (string.Equals(wert, Ja, StringComparison.OrdinalIgnoreCase)) return FeldPruefung.Ok(Ja);
                if (string.Equals(wert, Nein, StringComparison.OrdinalIgnoreCase)) return FeldPruefung.Ok(Nein);
                return FeldPruefung.Ungueltig($"{feld.Bezeichnung}: nur „ja“ oder „nein“.");

            case FeldTyp.Auswahl:
                // The configured spelling of the option is returned, not the caller's. If several
                // options differ only in case, the first one wins.
                var vorgabe = feld.Auswahlwerte.FirstOrDefault(a => string.Equals(a, wert, StringComparison.OrdinalIgnoreCase));
                return vorgabe is not null
                    ? FeldPruefung.Ok(vorgabe)
                    : FeldPruefung.Ungueltig($"{feld.Bezeichnung}: nur {string.Join(", ", feld.Auswahlwerte)}.");

            default:
                return FeldPruefung.Ungueltig($"{feld.Bezeichnung}: unbekannter Feldtyp.");
        }
    }

    /// <summary>
    /// Bezeichnungen der noch fehlenden Pflichtangaben der Aufgabe, in deren Reihenfolge.
    /// </summary>
    public static IReadOnlyList<string> FehlendePflichtfelder(
        Aufgabe aufgabe, IReadOnlyDictionary<string, string> werte)
        => aufgabe.Felder
            .Where(f => f.Pflicht && (!werte.TryGetValue(f.Schluessel, out var w) || string.IsNullOrWhiteSpace(w)))
            .Select(f => f.Bezeichnung)
            .ToList();
}
