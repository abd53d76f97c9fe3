namespace Einsatzklar.Core.Domain;

/// <summary>
/// Anrufer — also nicht Vertragspartner, Besteller oder Objektbesitzer
/// (Kapitel 3).
/// </summary>
public class Kunde
{
    /// <summary>Stabile Id (ADR-0012).</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>
    /// Only Name is required. The other contact fields may stay null.
    /// </summary>
    public required string Name { get; set; }
    public string? Telefonnummer { get; set; }
    public string? Email { get; set; }
    public string? Adresse { get; set; }

    /// <summary>Id im CRM.</summary>
    public string? CrmId { get; set; }
}
