using System.Text.RegularExpressions;

namespace Einsatzklar.Core.Sprache;

/// <summary>
/// Ob der bisher passive Text einer Schicht aussieht wie eine angefangene statt eine
/// fertige Äußerung. Reine textliche Vorprüfung, die die Stillemessung ergänzt.
///
/// Die vollständige Begründung steht in docs/Architektur.md unter „Satzende — warum in
/// .NET“.
/// </summary>
public static partial class Satzende
{
    /// <summary>Unter wie vielen Ziffern eine Telefonnummer als angefangen gilt.</summary>
    public const int MindestZiffernTelefonnummer = 10;

    private static readonly HashSet<string> Anschlusswoerter = new(StringComparer.OrdinalIgnoreCase)
    {
        "und", "oder", "aber", "weil", "dass", "denn", "wenn", "als", "also", "sondern", "bzw",
        "der", "die", "das", "den", "dem", "des", "ein", "eine", "einen", "einem", "einer",
        "mein", "meine", "meinen", "meinem", "unser", "unsere", "unseren", "ihr", "ihre",
        "in", "im", "am", "an", "auf", "bei", "beim", "von", "vom", "zu", "zum", "zur", "für",
        "mit", "nach", "aus", "über", "ist", "sind", "war", "hat", "habe", "haben", "bin", "wird",
        "kann", "äh", "ähm", "öh", "hm", "hmm", "quasi",
        "nummer", "telefonnummer", "handynummer", "rückrufnummer", "adresse", "straße",
        "hausnummer", "postleitzahl", "plz",
    };

    private static readonly HashSet<string> Ziffernwoerter = new(StringComparer.OrdinalIgnoreCase)
    {
        "null", "eins", "zwei", "zwo", "drei", "vier", "fünf", "sechs", "sieben", "acht", "neun",
    };

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Wort();

    /// <summary>
    /// Schließt der bisher passive Text mit einem Anschlusswort ab oder steht am Ende
    /// immer noch eine angefangene Ziffernkette.
    /// </summary>
    /// <remarks>
    /// Die Prüfung sieht nur die Wörter am Ende des Textes. Eine Ziffernkette am Ende gilt
    /// als angefangen, solange sie weniger Ziffern hat als eine Telefonnummer.
    /// </remarks>
    public static bool WirktUnvollstaendig(string text)
    {
        string bereinigt = text.Trim();
        if (bereinigt.Length == 0)
        {
            return false;
        }

        // Wortunabhängig und vor der Wortzerlegung, weil sonst "noch-" gar kein Wort wäre.
        if (bereinigt.EndsWith(',')
            || bereinigt.EndsWith('-')
            || bereinigt.EndsWith('–')
            || bereinigt.EndsWith("..."))
        {
            return true;
        }

        var woerter = Wort().Matches(bereinigt).Select(m => m.Value).ToList();
        // Text with only punctuation, such as "?!", counts as finished.
        if (woerter.Count == 0)
        {
            return false;
        }

        // Only the last word is checked, and case is ignored.
        if (Anschlusswoerter.Contains(woerter[^1]))
        {
            return true;
        }

        int ziffern = 0;
        // Counting runs backwards from the last word and stops at the first word that is neither a
        // spoken nor an ASCII digit, such as "B12".
        for (int i = woerter.Count - 1; i >= 0; i--)
        {
            string w = woerter[i];
            if (Ziffernwoerter.Contains(w))
            {
                ziffern++;
            }
            else if (w.All(char.IsAsciiDigit))
            {
                // A written digit group counts every character, so "0170" adds 4.
                ziffern += w.Length;
            }
            else
            {
                break;
            }
        }

        // Zero digits means no digit run at the end, and ten or more counts as a complete number.
        // For example, "null eins sieben" gives 3 and is unfinished, while "0170 1234567" gives 4
        // + 7 = 11 and is finished.
        return ziffern > 0 && ziffern < MindestZiffernTelefonnummer;
    }
}
