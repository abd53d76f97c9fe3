namespace Einsatzklar.Core.Domain;

/// <summary>
/// Eine Gesprächssitzung — eines Anrufs oder einer Testchat-Sitzung — als eigene
/// Aggregatwurzel (ADR-0011). Besitzt ihre Vorgänge (ADR-0013).
/// </summary>
public class Gespraech
{
    /// <summary>Stabile Id der Sitzung (ADR-0012).</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Zeitpunkt des Erstkontakts — eines Anrufs oder der
    /// ersten Testchat-Äußerung (ADR-0011).</summary>
    public DateTimeOffset? Beginn { get; set; }

    /// <summary>Art des Kontakts: <see cref="Kanal.Anruf"/> oder Testchat.</summary>
    public Kanal Kanal { get; init; }

    /// <summary>Aus <see cref="Kanal"/> abgeleitet.</summary>
    public bool IstTest => Kanal == Kanal.TestChat;

    /// <summary>
    /// Kontaktdaten des Anrufers.
    /// </summary>
    public required string KontaktName { get; set; }
    /// <summary>
    /// Only KontaktName is required. Phone, email and address may be null if they were not
    /// captured.
    /// </summary>
    public string? KontaktTelefon { get; set; }
    public string? KontaktEmail { get; set; }
    public string? KontaktAdresse { get; set; }

    /// <summary>Id des Kontakts im CRM.</summary>
    public string? KontaktCrmId { get; set; }

    /// <summary>Freitext-Gesprächsverlauf inkl. Zeitstempel und Sprecherangabe.</summary>
    public string? Verlauf { get; set; }

    /// <summary>Stempel des manuellen Löschvorgangs; bleibt bestehen.</summary>
    public DateTimeOffset? VerlaufGeloeschtAm { get; private set; }

    /// <summary>
    /// Clears only the session transcript. The Vorgaenge and their data stay untouched.
    /// </summary>
    public void VerlaufLoeschen(DateTimeOffset zeitpunkt)
    {
        Verlauf = null;
        VerlaufGeloeschtAm = zeitpunkt;
    }

    /// <summary>Zeitpunkt der Erfassung.</summary>
    public DateTimeOffset ErfasstAm { get; init; } = DateTimeOffset.Now;

    /// <summary>Die Vorgänge der Sitzung (ADR-0013).</summary>
    public List<Vorgang> Vorgaenge { get; } = new();
}
