using System.Linq;

namespace Einsatzklar.Core.Telefonie;

/// <summary>
/// Erkennt gleiche Rufnummern ueber unterschiedliche Schreibweisen hinweg, etwa mit Leerzeichen,
/// mit nationaler Vorwahl oder im internationalen Format.
/// </summary>
public static class Rufnummer
{
    /// <summary>Die einheitliche internationale Form aus „+" und Ziffern; <c>null</c>, wenn die Nummer nicht erkennbar ist.</summary>
    /// <param name="nummer">Die Rufnummer, wie sie die Anlage anzeigt oder der Nutzer genannt hat; Leer ist möglich.</param>
    public static string? International(string? nummer)
    {
        if (string.IsNullOrWhiteSpace(nummer))
            return null;
        var roh = nummer.Trim();
        // Any character other than digits and these separators rejects the whole number, for
        // example letters.
        if (roh.Any(c => !char.IsAsciiDigit(c) && c is not (' ' or '(' or ')' or '+' or '-' or '/')))
            return null;

        var ziffern = new string(roh.Where(char.IsAsciiDigit).ToArray());
        string international;
        // "00" must be tested before a single "0", which it also starts with. Example:
        // "0301234567" and "0049301234567" both become "+49301234567".
        if (roh.StartsWith('+'))
            international = "+" + ziffern;
        else if (ziffern.StartsWith("00"))
            international = "+" + ziffern[2..];
        else if (ziffern.StartsWith('0'))
            international = "+49" + ziffern[1..];
        else
            return null;

        // Zwischen acht und fuenfzehn Ziffern; alles andere ist keine gueltige Rufnummer.
        var stellen = international.Length - 1;
        // Counts only the digits after "+". Example: "+49301234567" has 11.
        return stellen is >= 8 and <= 15 ? international : null;
    }

    /// <summary>
    /// Die Form, in der zwei Rufnummern verglichen werden; eine eingeklammerte „(0)" wird dabei
    /// uebergangen.
    /// </summary>
    public static string? Vergleichsform(string? nummer) =>
        string.IsNullOrWhiteSpace(nummer) ? null : International(nummer.Replace("(0)", " ", StringComparison.Ordinal));

    /// <summary>Ob beide Angaben dieselbe erkennbare Rufnummer bezeichnen.</summary>
    public static bool Gleich(string? a, string? b)
    {
        // An unrecognisable number never equals anything, not even another unrecognisable one.
        var vergleich = Vergleichsform(a);
        return vergleich is not null && vergleich == Vergleichsform(b);
    }

    /// <summary>
    /// Die Schreibweisen, unter denen die Rufnummer gespeichert sein kann: wie angegeben,
    /// international mit „+" und mit „00" und, bei deutschen Nummern, national mit „0".
    /// </summary>
    public static IReadOnlyList<string> Schreibweisen(string nummer)
    {
        // The input form is always kept, even when no comparison form exists.
        var schreibweisen = new List<string> { nummer.Trim() };
        var vergleich = Vergleichsform(nummer);
        if (vergleich is not null)
        {
            schreibweisen.Add(vergleich);
            schreibweisen.Add("00" + vergleich[1..]);
            // The national "0" form applies only to +49, mirroring how a leading "0" is read as
            // +49 above.
            if (vergleich.StartsWith("+49", StringComparison.Ordinal))
                schreibweisen.Add("0" + vergleich[3..]);
        }
        // Duplicates disappear when the input already is one of the derived forms.
        return schreibweisen.Distinct(StringComparer.Ordinal).ToList();
    }
}
