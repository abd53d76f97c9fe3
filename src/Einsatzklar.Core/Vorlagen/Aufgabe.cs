namespace Einsatzklar.Core.Vorlagen;

/// <summary>
/// Eine Aufgabe einer Branche (§7.1): die Anweisungen, die das Gespräch steuern,
/// und die Felder des Schriftstücks.
/// </summary>
public sealed class Aufgabe
{

    /// <summary>Der Schlüssel einer Aufgabe ist stabil; er wird gespeichert.</summary>
    public required string Schluessel { get; init; }

    /// <summary>Sichtbarer Name (§7.1); änderbar, ohne den Schlüssel anzutasten.</summary>
    public required string Name { get; set; }

    /// <summary>
    /// Wozu die Aufgabe dient.
    /// </summary>
    public string Ziel { get; set; } = "";

    /// <summary>Ob dies die Auffangaufgabe ist.</summary>
    public bool IstAuffangaufgabe { get; init; }

    /// <summary>
    /// Ob die Aufgabe aktiv ist.
    /// </summary>
    public bool Aktiv { get; set; } = true;

    /// <summary>
    /// Anweisungen, die das Gespräch steuern.
    /// </summary>
    public string Anweisungen { get; set; } = "";

    /// <summary>
    /// Optionaler Leitfaden für das Gespräch.
    /// </summary>
    public string? Leitfaden { get; set; }

    /// <summary>Die Weiterverarbeitung; ohne gespeicherten Wert E-Mail und CRM.</summary>
    public Weiterverarbeitung Weiterverarbeitung
    {
        get => this.GespeicherteWeiterverarbeitung ?? Weiterverarbeitung.EmailUndCrm;
        set => this.GespeicherteWeiterverarbeitung = value;
    }

    /// <summary>
    /// Der gespeicherte Wert der Weiterverarbeitung; null, wenn keiner gesetzt ist.
    /// </summary>
    public Weiterverarbeitung? GespeicherteWeiterverarbeitung { get; set; }

    public int Reihenfolge { get; set; }

    /// <summary>
    /// Die Felder des Schriftstücks.
    /// </summary>
    public List<FeldDefinition> Felder { get; set; } = new();
}

/// <summary>
/// Eine Eigenschaft eines Schriftstücks (§5.11.1, Schritt 2): der technische
/// Schlüssel, der Anzeigename, der Feldtyp sowie ob es Pflicht ist.
/// </summary>
public sealed class FeldDefinition
{
    public required string Schluessel { get; init; }
    public required string Bezeichnung { get; set; }
    public FeldTyp Typ { get; set; }
    public bool Pflicht { get; set; }
    public List<string> Auswahlwerte { get; set; } = new();
    public int Reihenfolge { get; set; }
}
