/*
 * Collects every rule violation of a Branche, its Aufgaben and their Felder as German messages; an
 * empty result is what lets BranchenVerwaltung.SpeichernAsync go on to copy, renumber and store
 * the template. The checks run on the unnormalized input, so selection values are compared here
 * after trimming, while positions are only renumbered once the template has passed. The same key
 * pattern applies at all three levels.
 */
using System.Text.RegularExpressions;

namespace Einsatzklar.Core.Vorlagen;

/// <summary>
/// Fachliche Prüfung der bearbeiteten Vorlage, bevor sie gespeichert wird. Die Prüfung nennt alle
/// Fehler auf einmal.
/// </summary>
public static partial class VorlagenPruefung
{
    /// <summary>Höchstzahl der Zeichen je Leitfaden.</summary>
    public const int LeitfadenHoechstlaenge = 8000;

    /// <summary>Erlaubte Schlüssel: Kleinbuchstaben, Ziffern und Unterstrich, bis zu 40 Zeichen.</summary>
    [GeneratedRegex("^[a-z0-9_]{1,40}$")]
    private static partial Regex SchluesselMuster();

    /// <summary>Die Fehler der Vorlage; leer, wenn sie sich speichern lässt.</summary>
    public static IReadOnlyList<string> Fehler(Branche branche)
    {
        var fehler = new List<string>();

        // The ?? "" makes a null key fail, because the pattern needs at least one character.
        if (!SchluesselMuster().IsMatch(branche.Schluessel ?? ""))
            fehler.Add($"Branche: ungültiger Schlüssel „{branche.Schluessel}“ (nur a–z, 0–9, _; höchstens 40 Zeichen).");
        if (string.IsNullOrWhiteSpace(branche.Name))
            fehler.Add("Branche: Name fehlt.");
        if (branche.Aufgaben.Count == 0)
            fehler.Add("Branche: keine Aufgaben.");

        // Zero and two catch-all tasks both yield the count message; the active check only runs
        // when exactly one exists.
        var auffangaufgaben = branche.Aufgaben.Where(a => a.IstAuffangaufgabe).ToList();
        if (auffangaufgaben.Count != 1)
            fehler.Add($"Branche: genau eine Auffangaufgabe erforderlich, gefunden {auffangaufgaben.Count}.");
        else if (!auffangaufgaben[0].Aktiv)
            fehler.Add("Die Auffangaufgabe kann nicht deaktiviert werden.");

        // Each duplicated task key is reported once, however often it occurs.
        foreach (var doppelt in branche.Aufgaben.GroupBy(a => a.Schluessel).Where(g => g.Count() > 1))
            fehler.Add($"Aufgabenschlüssel „{doppelt.Key}“ ist mehrfach vergeben.");

        foreach (var aufgabe in branche.Aufgaben)
        {
            // Messages name the task by its name, falling back to its key when the name is blank.
            var bezeichnung = string.IsNullOrWhiteSpace(aufgabe.Name) ? aufgabe.Schluessel : aufgabe.Name;
            if (!SchluesselMuster().IsMatch(aufgabe.Schluessel ?? ""))
                fehler.Add($"Aufgabe „{bezeichnung}“: ungültiger Schlüssel „{aufgabe.Schluessel}“.");
            if (aufgabe.Schluessel == "shk_auftrag_legacy")
                fehler.Add($"Aufgabe „{bezeichnung}“: Der Schlüssel „{"shk_auftrag_legacy"}“ ist dem übernommenen Altbestand vorbehalten.");
            if (string.IsNullOrWhiteSpace(aufgabe.Name))
                fehler.Add($"Aufgabe „{aufgabe.Schluessel}“: Name fehlt.");
            var leitfaden = aufgabe.Leitfaden;
            // A null guide passes. LeitfadenGenerator caps a draft at 6000 characters plus " …"
            // (6002), which fits under 8000; appending a draft to existing text can still exceed
            // the limit.
            if (leitfaden is not null && leitfaden.Length > LeitfadenHoechstlaenge)
                fehler.Add($"Aufgabe „{bezeichnung}“: Der Gesprächsleitfaden ist zu lang (höchstens {LeitfadenHoechstlaenge} Zeichen).");

            foreach (var doppelt in aufgabe.Felder.GroupBy(f => f.Schluessel).Where(g => g.Count() > 1))
                fehler.Add($"Aufgabe „{bezeichnung}“: Feldschlüssel „{doppelt.Key}“ ist mehrfach vergeben.");

            foreach (var feld in aufgabe.Felder)
            {
                var feldBezeichnung = string.IsNullOrWhiteSpace(feld.Bezeichnung) ? feld.Schluessel : feld.Bezeichnung;
                if (!SchluesselMuster().IsMatch(feld.Schluessel ?? ""))
                    fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feldBezeichnung}“: ungültiger Schlüssel „{feld.Schluessel}“.");
                // Der Schlüssel für die Begründung der Dringlichkeit gehört der Anwendung und darf nicht
                // frei vergeben werden.
                if (feld.Schluessel == "dringlichkeit_begruendung")
                    fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feldBezeichnung}“: Der Schlüssel „{feld.Schluessel}“ ist für die Begründung der Dringlichkeit vorbehalten.");
                if (string.IsNullOrWhiteSpace(feld.Bezeichnung))
                    fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feld.Schluessel}“: Bezeichnung fehlt.");
                // Catches numeric values held in FeldTyp that match no named member.
                if (!Enum.IsDefined(feld.Typ))
                    fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feldBezeichnung}“: unbekannter Feldtyp.");
                if (feld.Typ == FeldTyp.Auswahl)
                {
                    if (feld.Auswahlwerte.Count == 0)
                        fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feldBezeichnung}“: Auswahlfeld ohne Auswahlwerte.");
                    // Blank entries are reported here and skipped in the duplicate check below, so
                    // one blank entry does not produce two messages.
                    if (feld.Auswahlwerte.Any(string.IsNullOrWhiteSpace))
                        fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feldBezeichnung}“: leerer Auswahlwert.");
                    // Values are compared trimmed and case-insensitively, as
                    // FeldValidierung.Pruefen matches spoken answers: with " Ja" and "ja" both
                    // listed, Pruefen could only ever return the first.
                    if (feld.Auswahlwerte
                        .Where(w => !string.IsNullOrWhiteSpace(w))
                        .Select(w => w.Trim())
                        .GroupBy(w => w, StringComparer.OrdinalIgnoreCase)
                        .Any(g => g.Count() > 1))
                        fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feldBezeichnung}“: doppelter Auswahlwert.");
                }
                else if (feld.Auswahlwerte.Count > 0)
                {
                    // Values left over after a field's type was changed away from Auswahl block
                    // saving.
                    fehler.Add($"Aufgabe „{bezeichnung}“, Feld „{feldBezeichnung}“: Auswahlwerte nur beim Typ Auswahl.");
                }
            }
        }

        return fehler;
    }
}
