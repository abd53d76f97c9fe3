/*
 * A Branche holds its Aufgaben, and each Aufgabe holds its FeldDefinition list. Kopie builds a
 * deep copy with fresh lists at every level (Aufgaben, Felder, Auswahlwerte), so edits to the copy
 * never reach the source. VorlagenFehler carries the check messages as a list and uses them,
 * joined by spaces, as the exception message.
 */
namespace Einsatzklar.Core.Vorlagen;

/// <summary>
/// Die Branche mit ihren Aufgaben. §7.1
/// </summary>
public sealed class Branche
{
    /// <summary>
    /// This is init-only, so a Branche under another key is made through Kopie with a new
    /// schluessel.
    /// </summary>
    public required string Schluessel { get; init; }
    public required string Name { get; set; }

    /// <summary>
    /// Die Vorlage, aus der die Branche stammt.
    /// </summary>
    public string? Vorlage { get; init; }

    public bool InhaltOffen { get; set; }

    public bool NurTestbetrieb { get; set; }

    /// <summary>
    /// Tiefe Kopie, wahlweise mit neuem Schlüssel und Namen. §7.1
    /// </summary>
    public Branche Kopie(string? schluessel = null, string? name = null) => new()
    {
        Schluessel = schluessel ?? this.Schluessel,
        Name = name ?? this.Name,
        Vorlage = this.Vorlage,
        InhaltOffen = this.InhaltOffen,
        NurTestbetrieb = this.NurTestbetrieb,
        Aufgaben = this.Aufgaben.Select(a => new Aufgabe
        {
            Schluessel = a.Schluessel,
            Name = a.Name,
            Ziel = a.Ziel,
            Aktiv = a.Aktiv,
            IstAuffangaufgabe = a.IstAuffangaufgabe,
            Anweisungen = a.Anweisungen,
            Leitfaden = a.Leitfaden,
            GespeicherteWeiterverarbeitung = a.GespeicherteWeiterverarbeitung,
            Reihenfolge = a.Reihenfolge,
            Felder = a.Felder.Select(f => new FeldDefinition
            {
                Schluessel = f.Schluessel, Bezeichnung = f.Bezeichnung,
                Typ = f.Typ, Pflicht = f.Pflicht,
                Auswahlwerte = f.Auswahlwerte.ToList(),
                Reihenfolge = f.Reihenfolge,
            }).ToList(),
        }).ToList(),
    };

    /// <summary>
    /// Kopie rebuilds each Aufgabe and FeldDefinition property by property, so a property added to
    /// either class is lost in copies unless Kopie sets it too. It copies
    /// GespeicherteWeiterverarbeitung, so an unset value stays null instead of becoming the
    /// default.
    /// </summary>
    public List<Aufgabe> Aufgaben { get; set; } = new();
}

/// <summary>
/// Meldung der Vorlagen-Prüfung mit allen Prüfhinweisen. §5.11
/// </summary>
public sealed class VorlagenFehler(IReadOnlyList<string> fehler) : Exception(string.Join(" ", fehler))
{
    public IReadOnlyList<string> Fehler { get; } = fehler;
}
