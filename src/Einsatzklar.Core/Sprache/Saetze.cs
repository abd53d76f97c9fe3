using System.Text.RegularExpressions;

namespace Einsatzklar.Core.Sprache;

/// <summary>
/// Zerlegt einen Text in einzelne Saetze, damit die Sprachausgabe jeden Satz einzeln
/// abspielen kann. Kurze Stuecke und Stuecke, die auf eine Abkuerzung enden, werden mit dem
/// folgenden Stueck zusammengefasst; nichts vom Text geht verloren.
/// </summary>
public static partial class Saetze
{
    /// <summary>
    /// Mindestlaenge, ab der ein Stueck als eigener Satz gilt.
    /// </summary>
    public const int MindestLaenge = 20;

    /// <summary>
    /// Liefert die Saetze der Reihe nach. Zu kurze Stuecke und Stuecke, die auf eine Abkuerzung
    /// enden, werden mit dem naechsten Stueck verbunden; ein Rest am Ende haengt am letzten Satz.
    /// </summary>
    public static IReadOnlyList<string> Zerlegen(string text)
    {
        var ergebnis = new List<string>();
        var puffer = "";
        foreach (var stueck in Aufteilen(text))
        {
            // Pieces in the buffer are joined by a single space.
            puffer = puffer.Length == 0 ? stueck : puffer + " " + stueck;
            // A buffer shorter than 20 characters or ending on an abbreviation is carried into the
            // next piece.
            if (IstEigenerSatz(puffer))
            {
                ergebnis.Add(puffer);
                puffer = "";
            }
        }
        // The leftover is appended to the last sentence instead of standing as a too-short
        // sentence of its own. Empty or whitespace-only text yields an empty list.
        if (puffer.Length > 0)
        {
            if (ergebnis.Count > 0)
                ergebnis[^1] += " " + puffer;
            else
                ergebnis.Add(puffer);
        }
        return ergebnis;
    }

    /// <summary>
    /// Der Leerraum zwischen zwei Saetzen: nach einem Satzzeichen, dem ein Wort aus mindestens
    /// zwei Zeichen oder eine Ziffer vorausgeht, und vor einem Grossbuchstaben.
    /// </summary>
    [GeneratedRegex(@"(?<=(?:[^\s.]{2,}|\d)[.!?])\s+(?=[A-ZÄÖÜ])")]
    private static partial Regex SatzEnde();

    /// <summary>
    /// The split consumes only the whitespace; the punctuation stays with the preceding piece. A
    /// lone letter before a dot never splits, but "Nr." or "Dr." does, which IstEigenerSatz undoes.
    /// </summary>
    internal static IReadOnlyList<string> Aufteilen(string text) =>
        SatzEnde().Split(text.Trim()).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    /// <summary>
    /// Abkuerzungen, nach denen <see cref="SatzEnde">SatzEnde</see> zwar trennt, aber kein Satz endet.
    /// </summary>
    private static readonly string[] Abkuerzungen =
        ["z. B.", "z.B.", "bzw.", "Nr.", "Str.", "ca.", "Hr.", "Fr.", "Dr.",
         "u. a.", "inkl.", "evtl.", "ggf.", "Tel.", "d. h."];

    /// <summary>
    /// Ob ein Stueck als eigener Satz gilt – nicht, wenn es zu kurz ist oder auf eine Abkuerzung endet.
    /// </summary>
    /// <param name="text">Das bisher gesammelte Stueck.</param>
    /// <returns><c>true</c>, wenn das Stueck ein eigener Satz ist.</returns>
    internal static bool IstEigenerSatz(string text) =>
        text.Length >= MindestLaenge && !Abkuerzungen.Any(a =>
            text.EndsWith(" " + a, StringComparison.OrdinalIgnoreCase)
            || text.Equals(a, StringComparison.OrdinalIgnoreCase));
}
