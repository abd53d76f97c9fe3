using System.Text.RegularExpressions;
using Einsatzklar.Core.Domain;

namespace Einsatzklar.Core.Dialog;

/// <summary>
/// Der Gefahrenhinweis. Er ist kein Satz in der Antwort des Agents,
/// sondern eine Äußerung der Anwendung; der Agent kennt ihn nur als Hinweis zur Orientierung,
/// verfassen muss er ihn nicht.
/// </summary>
public static class Gefahrensignal
{
    public const string GasHinweis =
        "Bei Gasgeruch: Bitte betätigen Sie keine Lichtschalter oder Elektrogeräte und machen Sie kein offenes Feuer. "
        + "Öffnen Sie die Fenster, verlassen Sie das Gebäude und rufen Sie von draußen den Entstörungsdienst Ihres Gasversorgers oder die 112 an.";

    /// <summary>
    /// Der Hinweis zu einem unbestätigten Verdacht (Kernfall 11): die Nutzerin ist unsicher, ob es
    /// überhaupt riecht. Deshalb bedingt formuliert („Falls es nach Gas riecht“).
    /// </summary>
    public const string GasVerdachtHinweis =
        "Falls es nach Gas riecht: Bitte betätigen Sie keine Lichtschalter oder Elektrogeräte und machen Sie kein offenes Feuer. "
        + "Öffnen Sie die Fenster, verlassen Sie das Gebäude und rufen Sie von draußen den Entstörungsdienst Ihres Gasversorgers oder die 112 an.";

    public const string KohlenmonoxidHinweis =
        "Bei Verdacht auf Kohlenmonoxid: Bitte rufen Sie sofort die 112 an.";

    /// <summary>
    /// Every value other than Gasgeruch and Gasverdacht gets the carbon monoxide notice, including
    /// enum values added later.
    /// </summary>
    public static string Hinweis(Gefahr gefahr) => gefahr switch
    {
        Gefahr.Gasgeruch => GasHinweis,
        Gefahr.Gasverdacht => GasVerdachtHinweis,
        _ => KohlenmonoxidHinweis,
    };

    /// <summary>
    /// Die Art der Gefahr, auf die der Hinweis zielt: der Gasverdacht gilt als Gasgeruch.
    /// </summary>
    public static Gefahr Art(Gefahr gefahr) => gefahr == Gefahr.Gasverdacht ? Gefahr.Gasgeruch : gefahr;

    /// <summary>
    /// CultureInvariant keeps case-insensitive matching independent of the current thread culture.
    /// </summary>
    private const RegexOptions Optionen = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    // „kann es sein/ich weiß nicht/ich bin nicht sicher, ob es hier nach Gas riecht“ (Kernfälle 11);
    // bewusst eng: nur die Unsicherheitseinleitung mit „dass“ oder „ob es … nach Gas riecht“.
    private static readonly Regex Verdacht = new(
        @"\b(kann\s+es\s+sein|ich\s+weiß\s+nicht|ich\s+bin\s+(mir\s+)?nicht\s+sicher)\s*,?\s*(dass|ob)\s+es\s+" +
            @"((hier|gerade|jetzt|da|bei\s+uns|bei\s+mir|im\s+\w+|in\s+der\s+\w+|in\s+unserem\s+\w+|in\s+meiner\s+\w+)\s+)" +
            @"{0,3}(ein\s+bisschen\s+|etwas\s+|leicht\s+|ganz\s+leicht\s+)?nach\s+gas\s+(riecht|stinkt)\b",
        Optionen);

    // Gasgeruch, Riechen nach Gas in beiden Wortstellungen, Gasleck und austretendes Gas.
    private static readonly Regex Gas = new(
        @"\bgasgeruch\b" +
            @"|\b(riecht|riechts|stinkt|rieche|riechen|roch|gerochen)\b[^.?!]{0,40}\bnach\s+gas\b" +
            @"|\bnach\s+gas\b[^.?!]{0,20}\b(riecht|riechts|stinkt|riechen)\b" +
            @"|\bgasleck\b" +
            @"|\bgas\s+(tritt|strömt|entweicht)\b",
        Optionen);

    /// <summary>
    /// A bare "co" only counts directly before "melder" or "warnmelder", so the word "co" in other
    /// text does not raise an alarm.
    /// </summary>
    private static readonly Regex Kohlenmonoxid = new(
        @"\b(kohlenmonoxid|co)[- ]?(warn)?melder\b[^.?!]{0,40}\b(piept|piepst|schlägt|alarm\w*|ausgelöst|geht\s+los)\b" +
            @"|\b(piept|piepst)\b[^.?!]{0,40}\b(kohlenmonoxid|co)[- ]?(warn)?melder\b" +
            @"|\bverdacht\s+auf\s+kohlenmonoxid\b" +
            @"|\bkohlenmonoxid\b[^.?!]{0,30}\b(ausgetreten|tritt\s+aus)\b",
        Optionen);

    /// <summary>
    /// Verneinung oder Abwesenheit im Teilsatz.
    /// </summary>
    private static readonly Regex Verneinung = new(
        @"\b(kein|keinen|keine|nicht|nie|niemals|ohne)\b",
        Optionen);

    /// <summary>
    /// Bedingung oder bloße Annahme im Teilsatz.
    /// </summary>
    private static readonly Regex Annahme = new(
        @"\b(wenn|falls|sollte|sollten|würde|würden|könnte|könnten|hätte|angenommen|ob)\b",
        Optionen);

    /// <summary>
    /// Unlike the other exclusions, this one is checked from the start of the sentence up to the
    /// end of the hit's clause, not just within the clause.
    /// </summary>
    private static readonly Regex Rede = new(
        @"\b(sagte|sagt|meinte|meint|erzählt\w*|gesagt|behauptet\w*|gelesen|gehört|laut)\b",
        Optionen);

    private static readonly Regex Dritte = new(
        @"\bbei\s+(ihm|ihr|denen)\b|\b(beim|bei\s+(meinem|meiner|unserem|unserer|dem|der|den))\s+nachbar\w*\b" +
            @"|\bnebenan\b",
        Optionen);

    private static readonly Regex Thema = new(
        @"\b(rechnung|abrechnung|tarif|vertrag|zähler\w*|wartung|warten|kaufen|bestellen|angebot|preis\w*)\b",
        Optionen);

    /// <summary>
    /// The lookbehind keeps the punctuation with the sentence before it, so the trailing '?' that
    /// marks a question is still present in each sentence.
    /// </summary>
    private static readonly Regex Saetze = new(@"(?<=[.!?])\s+", Optionen);
    private static readonly Regex Teilsatzgrenze = new(@"[,;:]|\s[-–]\s|\b(und|aber|sondern|denn|doch|weil)\b", Optionen);

    /// <summary>
    /// Erkennt, ob die Aussage eine Gefahr meldet. Maßgeblich ist jeder Satz der Aussage für sich.
    /// Fragen, Behauptungen über Dritte, Rede, Themenflucht, Verneinung und bloße Annahmen lösen
    /// nichts aus.
    /// </summary>
    public static IReadOnlyList<Gefahr> Erkennen(string aussage)
    {
        var gefahren = new List<Gefahr>();
        // Die Satzgrenze ordnet je Satz zu: ein Kennzeichen wie „nachbar“ im vorigen Satz färbt
        // den folgenden nicht mit.
        foreach (var satz in Saetze.Split(aussage.Trim()))
        {
            // Within one sentence gas is tested before carbon monoxide. Across sentences the list
            // keeps the order of first mention.
            foreach (var (muster, gefahr) in new[] { (Gas, Gefahr.Gasgeruch), (Kohlenmonoxid, Gefahr.Kohlenmonoxid) })
            {
                // Each kind appears at most once, so later sentences do not test it again.
                if (gefahren.Contains(gefahr))
                {
                    continue;
                }

                // If one hit is excluded, the next hit in the same sentence still counts, so
                // "nicht … aber es riecht nach Gas" can still raise the alarm.
                foreach (System.Text.RegularExpressions.Match treffer in muster.Matches(satz))
                {
                    if (!Ausgeschlossen(satz, treffer))
                    {
                        gefahren.Add(gefahr);
                        break;
                    }
                }
            }

            // Der unbestätigte Verdacht (Kernfall 11), nur solange weder Gasgeruch noch Verdacht erkannt ist.
            if (!gefahren.Contains(Gefahr.Gasgeruch) && !gefahren.Contains(Gefahr.Gasverdacht))
            {
                // Only the first suspicion match in a sentence is tested.
                var treffer = Verdacht.Match(satz);
                if (treffer.Success && !VerdachtAusgeschlossen(satz, treffer))
                {
                    gefahren.Add(Gefahr.Gasverdacht);
                }
            }
        }

        // Bestätigter Geruch und Verdacht sind derselbe Übergabekanal: die bestätigte Tatsache
        // zählt, der Verdacht ist in ihr enthalten.
        if (gefahren.Contains(Gefahr.Gasgeruch))
        {
            // A confirmed smell in a later sentence also removes a suspicion recorded in an
            // earlier one.
            gefahren.Remove(Gefahr.Gasverdacht);
        }

        return gefahren;
    }

    private static bool Ausgeschlossen(string satz, Match treffer)
    {
        // Der Teilsatz, in dem der Treffer steht, gegen Anfang und Ende des Satzes abgegrenzt
        // („ich rieche kein gas, aber die nachbarn“).
        var grenzen = Teilsatzgrenze.Matches(satz);
        // Boundaries that overlap the hit are neither before nor after it, so the clause extends
        // past them. vorher ≤ hit start ≤ hit end ≤ danach, so the range below is always valid.
        var vorher = grenzen
            .Where(g => g.Index + g.Length <= treffer.Index)
            .Select(g => g.Index + g.Length)
            .DefaultIfEmpty(0)
            .Max();
        var danach = grenzen
            .Where(g => g.Index >= treffer.Index + treffer.Length)
            .Select(g => g.Index)
            .DefaultIfEmpty(satz.Length)
            .Min();
        var teilsatz = satz[vorher..danach];

        // Frage, Verneinung, Annahme, Dritte und Themenflucht im Teilsatz, Rede bis zu dessen Ende.
        return teilsatz.TrimEnd().EndsWith('?')
            || Verneinung.IsMatch(teilsatz)
            || Annahme.IsMatch(teilsatz)
            || Dritte.IsMatch(teilsatz)
            || Thema.IsMatch(teilsatz)
            || Rede.IsMatch(satz[..danach]);
    }

    /// <summary>
    /// Der Verdacht auf Gasgeruch ist ausgeschlossen bei Rede über einen anderen, einer Annahme vor
    /// der Einleitung, Dritten, Themenflucht und Verneinung im Nebensatz.
    /// </summary>
    private static bool VerdachtAusgeschlossen(string satz, Match verdacht)
    {
        // Reported speech, third parties and off-topic words count anywhere up to the end of the
        // match. This check uses no clause boundaries.
        var vorher = satz[..(verdacht.Index + verdacht.Length)];
        // Ab dem ersten „es“, damit das „nicht“ der Einleitung („ich weiß nicht, ob …“) nicht als Verneinung zählt.
        var verneinteAbwesenheit = verdacht.Value[(verdacht.Value.IndexOf(" es ", StringComparison.OrdinalIgnoreCase) + 1)..];

        // Assumption is checked only before the match, because the pattern's own "ob" is itself an
        // assumption word.
        return Rede.IsMatch(vorher)
            || Annahme.IsMatch(satz[..verdacht.Index])
            || Dritte.IsMatch(vorher)
            || Thema.IsMatch(vorher)
            || Verneinung.IsMatch(verneinteAbwesenheit);
    }

    /// <summary>
    /// Der Hinweis an den Agent, dass die Anwendung dem Anrufer die Sicherheitshinweise soeben vorspricht:
    /// er soll sie weder wiederholen noch ihnen widersprechen.
    /// </summary>
    public static string HinweisAnClaude(IEnumerable<Gefahr> gefahren)
        => "[Hinweis, nur für dich: Die Anwendung spricht dem Anrufer soeben diese Sicherheitshinweise vor (Ausgabe begonnen, noch nicht als vollständig bestätigt): "
            + string.Join(" ", gefahren.Select(g => $"„{Hinweis(g)}“"))
            + " Wiederhole sie nicht und widersprich ihnen nicht; gehe ansonsten nach den Notfallregeln vor.]";
}
