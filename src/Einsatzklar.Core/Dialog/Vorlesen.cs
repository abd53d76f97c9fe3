using System.Text.RegularExpressions;

namespace Einsatzklar.Core.Dialog;

/// <summary>
/// Bereitet Text für die vorlesende Stimme auf. Bekannte Telefonnummern werden
/// Ziffer für Ziffer gesprochen, in Paaren mit kurzer Pause dazwischen, statt
/// als lange Zahl.
/// </summary>
public static class Vorlesen
{
    /// <summary>
    /// Indexed by digit value via z - '0'; only ASCII digits reach it.
    /// </summary>
    private static readonly string[] Ziffern =
        ["null", "eins", "zwei", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun"];

    // Kern: die Nummer selbst, mit optionalem führendem „+“ und den Trennzeichen
    // Leerzeichen, Bindestrich und Schrägstrich zwischen den Ziffern
    // („0201-33330“, „0201 33330“, „0201/33330“). Die Grenzen schließen
    // angrenzende Wortzeichen und ein davorstehendes „+“ aus.
    private const string Kern =
        @"(?<![\w+])\+?\d(?:[ \-/]?\d){5,14}(?![\w])";

    /// <summary>
    /// Kandidat für eine Telefonnummer im Fließtext.
    /// </summary>
    private static readonly Regex Kandidat = new(Kern, RegexOptions.CultureInvariant);

    /// <summary>
    /// Wandelt eine Telefonnummer in eine Ziffernansage um:
    /// „0201‑33330“ → „null zwei, null eins, drei drei, drei drei, null“.
    /// Trennzeichen werden übergangen; die Ziffern werden paarweise gesprochen.
    /// </summary>
    public static string Telefonnummer(string nummer)
    {
        // Converted to national form first, so +49 numbers start with "null" and are never read as
        // "plus". "plus" remains only for other country codes.
        nummer = National(nummer);

        // Immer zu zweit gruppiert, mit einer kurzen Pause zwischen den Paaren.
        var ziffern = nummer
            .Where(char.IsAsciiDigit)
            .Select(z => Ziffern[z - '0'])
            .ToList();
        // An odd digit count leaves one digit alone at the end: 0201-33330 has nine digits, giving
        // four pairs and "null".
        var gruppen = ziffern.Chunk(2).Select(paar => string.Join(" ", paar));

        var text = string.Join(", ", gruppen);
        return nummer.TrimStart().StartsWith('+') ? "plus " + text : text;
    }

    /// <summary>
    /// Der gesprochene Text mit vorlesbaren Telefonnummern. Nur die bekannten
    /// Nummern werden umgewandelt; andere Zahlen bleiben unangetastet.
    /// </summary>
    public static string FuerSprachausgabe(string satz, IEnumerable<string> bekannteNummern)
    {
        // Compared as national digit strings. Entries under six digits are dropped because the
        // pattern never matches fewer than six digits.
        var bekannt = bekannteNummern
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(Ziffernfolge)
            .Where(z => z.Length >= 6)
            .ToHashSet();
        // Empty or null text, or no usable known number, returns the input unchanged.
        if (bekannt.Count == 0 || string.IsNullOrEmpty(satz)) return satz;

        // Nur die bekannten Nummern ersetzen; nicht jede Ziffernfolge – dort stecken
        // Geldbeträge, Postleitzahlen oder schlicht andere Zahlen dazwischen.
        return Kandidat.Replace(satz, m => bekannt.Contains(Ziffernfolge(m.Value))
            ? Telefonnummer(m.Value)
            : m.Value);
    }

    /// <summary>Die Telefonnummern im Text.</summary>
    public static IEnumerable<string> Nummern(string text)
        => Kandidat.Matches(text).Select(m => m.Value);

    private static string Ziffernfolge(string nummer) => new(National(nummer).Where(char.IsAsciiDigit).ToArray());

    // Ausgabe und Vergleich rechnen beide in der nationalen Form: „+49“ und
    // „0049“ werden durch eine führende „0“ ersetzt.
    public static string National(string nummer)
    {
        var n = nummer.Trim();
        // Example: "+49 201 33330" becomes "0201 33330".
        if (n.StartsWith("+49")) return "0" + n[3..].TrimStart();
        if (n.StartsWith("0049")) return "0" + n[4..].TrimStart();
        return n;
    }
}
