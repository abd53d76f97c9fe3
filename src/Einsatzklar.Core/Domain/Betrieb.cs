using Einsatzklar.Core.Dialog;

namespace Einsatzklar.Core.Domain;

/// <summary>
/// Der Betrieb: seine Stammdaten, Öffnungszeiten, Gewerke, der Datenschutzhinweis
/// für Anrufer und die Gestaltung des Gesprächs.
/// </summary>
public class Betrieb
{
    public const string StandardName = "Ihr SHK-Fachbetrieb";

    /// <summary>
    /// Also the initial value of Datenschutzhinweis, so editing this text changes what new
    /// instances announce to callers.
    /// </summary>
    public const string StandardDatenschutzhinweis =
        "Ihr Anruf wird von einem KI-Assistenten entgegengenommen; Ihre Angaben werden zur Bearbeitung Ihres Anliegens schriftlich festgehalten.";

    /// <summary>
    /// Each instance gets a fresh Guid; init allows replacing it once during construction, never
    /// afterwards.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Every object initializer must set Name; it never falls back to StandardName.
    /// </summary>
    public required string Name { get; set; }
    public string Telefonnummer { get; set; }
    public string Email { get; set; }

    /// <summary>Öffnungszeiten als Freitext.</summary>
    public string Oeffnungszeiten { get; set; }

    /// <summary>Getrennte Notdienst-Nummer.</summary>
    public string NotdienstNummer { get; set; }

    /// <summary>Freitext der belegten Gewerke, z. B. „Sanitär, Heizung, Klima".</summary>
    public string Gewerke { get; set; } = "Sanitär, Heizung, Klima";

    /// <summary>Klartext-Satz für den Anrufer bei der ersten Durchsage.</summary>
    public string Datenschutzhinweis { get; set; } = StandardDatenschutzhinweis;

    /// <summary>Gestaltung des Gesprächs (Stimme, Sprechtempo u. a.).</summary>
    public Dialog.Gespraechsgestaltung Gestaltung { get; set; } = new();
}
