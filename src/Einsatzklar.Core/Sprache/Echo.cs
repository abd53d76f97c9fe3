using System.Text.RegularExpressions;

namespace Einsatzklar.Core.Sprache;

/// <summary>
/// Erkennt, dass die Spracherkennung die eigene Ausgabe der Anlage aufgegriffen hat.
/// </summary>
public static partial class Echo
{
    /// <summary>Anteil der erkannten Woerter, der in der Ausgabe der Anlage vorkommen muss.</summary>
    public const double Anteil = 0.6;

    /// <summary>
    /// Entscheidet, ob das Erkannte ueberwiegend aus dem besteht, was die Anlage sprach.
    /// </summary>
    public static bool IstEcho(string erkannt, string gesprochen)
    {
        // Without any spoken output nothing can be an echo, so even an empty recognition returns
        // false here.
        if (string.IsNullOrWhiteSpace(gesprochen))
            return false;
        var erkanntWoerter = Woerter(erkannt);
        if (erkanntWoerter.Length == 0)
            return false;
        var gesprochenWoerter = Woerter(gesprochen).ToHashSet();
        // Repeated recognised words each count. Example: 4 recognised words × 0.6 = 2.4, rounded
        // up to 3, so at least 3 of them must occur in the spoken output.
        return erkanntWoerter.Count(gesprochenWoerter.Contains) >= Math.Ceiling(erkanntWoerter.Length * Anteil);
    }

    /// <summary>
    /// Zahl der Woerter im Text.
    /// </summary>
    public static int Wortzahl(string text) => Woerter(text).Length;

    /// <summary>
    /// Sucht im Erkannten eine Antwort des Anrufers, die an ein Echo der Ansage angehaengt ist:
    /// alles nach dem letzten Wort der Ansage, solange vorher nicht zwei fremde Woerter in Folge
    /// standen. Ein Rest aus weniger als drei Woertern zaehlt nur, wenn er aus Kurzantworten wie
    /// „Ja" oder „Nein" besteht. Liefert die Antwort als Satz oder <c>null</c>.
    /// </summary>
    public static string? AngehaengteAntwort(string erkannt, string gesprochen)
    {
        if (string.IsNullOrWhiteSpace(gesprochen))
            return null;
        var anlage = Woerter(gesprochen).ToHashSet();
        // Unlike Woerter, this keeps the original casing so the returned answer reads as spoken;
        // only the lookup below lowercases.
        var woerter = Wort().Matches(erkannt).Select(m => m.Value).ToList();

        var letzter = -1;
        var folge = 0;
        // A single unknown word between echoed words is tolerated; two unknown words in a row end
        // the echo. Example: "bitte X nennen Ja" continues past X.
        for (var i = 0; i < woerter.Count; i++)
        {
            if (anlage.Contains(woerter[i].ToLowerInvariant()))
            {
                letzter = i;
                folge = 0;
            }
            else if (++folge >= 2)
                break;
        }
        // No echoed word at all, or the echo runs to the end: there is no appended answer.
        if (letzter < 0 || letzter == woerter.Count - 1)
            return null;
        var rest = woerter[(letzter + 1)..];
        // Kurzantworten compares ignoring case, so "Ja" and "ja" both pass.
        if (rest.Count < 3 && !rest.All(Kurzantworten.Contains))
            return null;
        var antwort = string.Join(" ", rest);
        // The check above guarantees at least one word, so antwort is never empty here.
        return char.ToUpperInvariant(antwort[0]) + antwort[1..] + ".";
    }

    /// <summary>
    /// Kurze Antworten, die auch als Rest aus weniger als drei Woertern als Antwort gelten.
    /// </summary>
    private static readonly HashSet<string> Kurzantworten = new(StringComparer.OrdinalIgnoreCase)
        { "ja", "jawohl", "jo", "genau", "stimmt", "richtig", "korrekt", "nein", "ne", "okay", "ok", "passt", "gern", "gerne", "danke" };

    /// <summary>
    /// Zerlegt den Text in kleingeschriebene Woerter aus Buchstaben und Ziffern.
    /// </summary>
    private static string[] Woerter(string text) =>
        NichtWort().Split(text.ToLowerInvariant()).Where(w => w.Length > 0).ToArray();

    /// <summary>Jede Folge von Zeichen, die Woerter trennen.</summary>
    [GeneratedRegex(@"[^\p{L}\p{N}]+")]
    private static partial Regex NichtWort();

    /// <summary>
    /// Jede Folge von Buchstaben und Ziffern.
    /// </summary>
    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Wort();
}
