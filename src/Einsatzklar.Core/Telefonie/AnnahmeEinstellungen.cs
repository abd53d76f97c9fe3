namespace Einsatzklar.Core.Telefonie;

public sealed class AnnahmeEinstellungen
{
    /// <summary>
    /// Configuration section name for these settings. Changing it means values stored under the old
    /// name are no longer found.
    /// </summary>
    public const string Abschnitt = "Anrufannahme";

    /// <summary>
    /// Schaltet die gesamte KI-Annahme ein oder aus; aus bedeutet, dass Anrufer nur die Ansage hören.
    /// </summary>
    public bool AssistentAktiv { get; set; } = true;

    /// <summary>Die Betriebsart, nach der entschieden wird, ob der Assistent angeht.</summary>
    public Annahmeart Annahmeart { get; set; }
}

/// <summary>
/// Entscheidung, ob der KI-Assistent an einen Anruf geht, plus der Satz, der Betriebsleitung und Anrufer
/// den Grund nennt („keine Kunden am Telefon raten lassen").
/// </summary>
public sealed record AnnahmeEntscheidung(bool Aktiv, string Grund);
