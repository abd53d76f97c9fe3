namespace Einsatzklar.Core.Sprache;

/// <summary>
/// Sammelt die aus dem Text ausgeschnittenen Stücke. Gibt einen Satz erst dann her, wenn
/// klar ist, dass er fertig ist: wenn ein nachfolgendes Stück auf einen neuen Satz schließen
/// lässt (docs/Architektur.md, „Wie Worte zu Sprache werden").
/// </summary>
public sealed class SatzSammler
{
    /// <summary>
    /// Holds all text not yet handed out, including pieces that did not form a sentence on their
    /// own.
    /// </summary>
    private string _puffer = "";

    /// <summary>Nimmt ein Stück auf und gibt die seit dem letzten Mal fertig gewordenen Sätze.</summary>
    public IReadOnlyList<string> Hinzufuegen(string stueck)
    {
        _puffer += stueck;
        var sätze = Saetze.Aufteilen(_puffer);
        // With fewer than two pieces, no piece is known to be finished, because the last one may
        // still grow.
        if (sätze.Count < 2)
        {
            return [];
        }

        var fertig = new List<string>();
        string angefangen = "";
        // Pieces that Saetze.IstEigenerSatz rejects are joined with a single space to the
        // following ones until the combination qualifies.
        for (int i = 0; i < sätze.Count - 1; i++)
        {
            angefangen = angefangen.Length == 0 ? sätze[i] : $"{angefangen} {sätze[i]}";
            if (Saetze.IstEigenerSatz(angefangen))
            {
                fertig.Add(angefangen);
                angefangen = "";
            }
        }

        // Das allerletzte Stück ist der unfertige Rest. Was davor noch kein eigener Satz war,
        // bleibt mit ihm im Puffer.
        string rest = _puffer[_puffer.LastIndexOf(sätze[^1], StringComparison.Ordinal)..];
        // The rest is cut from the original buffer, so its own spacing is kept. Joined leftovers
        // go in front of it.
        _puffer = angefangen.Length == 0 ? rest : $"{angefangen} {rest}";
        return fertig;
    }

    /// <summary>Gibt den angefangenen letzten Satz heraus, wenn der Abschluss ansteht.</summary>
    public string? Abschliessen()
    {
        // Whitespace-only leftovers give null. The buffer is empty afterwards either way.
        string übrig = _puffer.Trim();
        _puffer = "";
        return übrig.Length == 0 ? null : übrig;
    }
}
