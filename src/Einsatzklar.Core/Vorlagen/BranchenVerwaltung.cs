using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Einsatzklar.Core.Vorlagen;

/// <summary>
/// Anwendungsfälle zu gespeicherten und mitgelieferten Vorlagen: Übersicht, Auswahl der aktiven Branche,
/// Neuanlage einer eigenen Vorlage. Die Auswahl liegt in der <see cref="IBranchenAblage"/>.
/// </summary>
public sealed class BranchenVerwaltung
{
    private readonly IBranchenAblage ablage;

    public BranchenVerwaltung(IBranchenAblage ablage) => this.ablage = ablage;

    /// <summary>Die aktive Vorlage; fehlt sie in der Ablage, gilt die eingebaute Standardvorlage.</summary>
    public async Task<Branche> AktiveAsync(CancellationToken cancellationToken = default)
    {
        var gewaehlt = await ablage.GewaehltAsync(cancellationToken);
        if (gewaehlt is not null)
        {
            // A selected key whose template is no longer in the store is not an error. The code
            // then falls back to the built-in standard template.
            var vorlage = (await ablage.ListeAsync(cancellationToken)).FirstOrDefault(b => b.Schluessel == gewaehlt);
            if (vorlage is not null) return vorlage;
        }
        return Standardvorlagen.Standard();
    }

    /// <summary>Die in der Ablage gespeicherten Vorlagen, einschließlich der eigenen.</summary>
    public Task<IReadOnlyList<Branche>> GespeicherteAsync(CancellationToken cancellationToken = default)
        => ablage.ListeAsync(cancellationToken);

    /// <summary>
    /// Alle wählbaren Vorlagen: die mitgelieferten in fester Reihenfolge, gespeicherte Fassungen in
    /// ihrem Stand. Eigene Vorlagen erscheinen hinter den mitgelieferten.
    /// </summary>
    public async Task<IReadOnlyList<Branche>> AuswahlAsync(CancellationToken cancellationToken = default)
    {
        var gespeichert = await ablage.ListeAsync(cancellationToken);
        // A stored version replaces the supplied template with the same key, and the fixed order
        // of Angeboten() is kept.
        var vorlagen = Standardvorlagen.Angeboten()
            .Select(v => gespeichert.FirstOrDefault(g => g.Schluessel == v.Schluessel) ?? v)
            .ToList();
        // Own templates are stored entries whose key matches none of the offered ones. They follow
        // the supplied templates in store order.
        var eigene = gespeichert.Where(g => vorlagen.All(v => v.Schluessel != g.Schluessel));
        return [.. vorlagen, .. eigene];
    }

    /// <summary>
    /// Prüft die Vorlage und bereinigt sie, bevor sie abgelegt wird. Scheitert die Prüfung, wird
    /// nichts gespeichert und die Auswahl bleibt unberührt.
    /// </summary>
    /// <exception cref="VorlagenFehler">Die Vorlage lässt sich nicht speichern.</exception>
    public async Task SpeichernAsync(Branche branche, bool waehlen = true, CancellationToken cancellationToken = default)
    {
        var fehler = VorlagenPruefung.Fehler(branche);
        if (fehler.Count > 0) throw new VorlagenFehler(fehler);

        var bereinigt = branche.Kopie();
        // Reihenfolge is renumbered from 1 by list position, so gaps or duplicates from editing
        // disappear. For example, three tasks become 1, 2, 3, and fields are numbered the same way
        // within each task.
        for (var i = 0; i < bereinigt.Aufgaben.Count; i++)
        {
            bereinigt.Aufgaben[i].Reihenfolge = i + 1;
            for (var j = 0; j < bereinigt.Aufgaben[i].Felder.Count; j++)
            {
                var feld = bereinigt.Aufgaben[i].Felder[j];
                feld.Reihenfolge = j + 1;
                // Trimming after validation keeps the values distinct, because the check already
                // compares trimmed values case-insensitively.
                feld.Auswahlwerte = feld.Auswahlwerte.Select(w => w.Trim()).ToList();
            }
            // A blank guide is stored as null, not as whitespace.
            bereinigt.Aufgaben[i].Leitfaden = string.IsNullOrWhiteSpace(bereinigt.Aufgaben[i].Leitfaden)
                ? null : bereinigt.Aufgaben[i].Leitfaden!.Trim();
        }

        await ablage.SpeichernAsync(bereinigt, waehlen, cancellationToken);
    }

    /// <summary>
    /// Legt eine neue eigene Vorlage unter dem angegebenen Namen an; der Schlüssel wird aus dem Namen
    /// abgeleitet und eindeutig gemacht.
    /// </summary>
    /// <exception cref="VorlagenFehler">Der Name fehlt.</exception>
    public async Task<Branche> EigeneBrancheNeuAsync(string name, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new VorlagenFehler(["Branche: Name fehlt."]);
        // Every built-in template counts as taken, not only the offered ones and the saved ones.
        var vergeben = (await ablage.ListeAsync(cancellationToken)).Select(b => b.Schluessel)
            .Concat(Standardvorlagen.Alle().Select(v => v.Schluessel))
            .ToHashSet();
        // "branche" is used when the name leaves no usable character, for example a name made only
        // of punctuation.
        var schluessel = Eindeutig(SchluesselAus(name, "branche"), vergeben);
        return Standardvorlagen.EigeneBranche(schluessel, name.Trim());
    }

    /// <summary>Erzeugt aus einem Anzeigetext einen zulässigen Systemschlüssel.</summary>
    public static string SchluesselAus(string text, string ersatz)
    {
        // Umlauts and ß must be replaced before decomposition. Otherwise FormD would turn "ä" into
        // plain "a", and the regex would turn "ß" into "_". For example, "Bäckerei" becomes
        // "baeckerei".
        var kleingeschrieben = text.Trim().ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
        var ohneAkzente = new StringBuilder();
        foreach (var z in kleingeschrieben.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(z) != UnicodeCategory.NonSpacingMark)
                ohneAkzente.Append(z);
        // For example, "Heizung & Sanitär" becomes "heizung_sanitaer". Runs of other characters
        // collapse into one underscore.
        var schluessel = Regex.Replace(ohneAkzente.ToString(), "[^a-z0-9]+", "_").Trim('_');
        // The cut at 32 leaves 8 characters below the 40-character key limit for the suffix added
        // by Eindeutig. The trim afterwards prevents a trailing underscore at the cut.
        if (schluessel.Length > 32) schluessel = schluessel[..32].TrimEnd('_');
        return schluessel.Length == 0 ? ersatz : schluessel;
    }

    /// <summary>Macht einen Schlüssel eindeutig, indem ein Zähler angehängt wird.</summary>
    public static string Eindeutig(string schluessel, IReadOnlySet<string> vergeben)
    {
        if (!vergeben.Contains(schluessel)) return schluessel;
        // The counter starts at 2: if "kunde" is taken, the result is "kunde_2", then "kunde_3".
        // The loop ends because the set is finite.
        for (var i = 2; ; i++)
        {
            var kandidat = $"{schluessel}_{i}";
            if (!vergeben.Contains(kandidat)) return kandidat;
        }
    }
}
