using Einsatzklar.Core.Vorlagen;

namespace Einsatzklar.Core.Domain;

/// <summary>
/// Ein Feld des Vorgangscockpits (ADR-0019): Schlüssel, Bezeichnung, Typ und Wert
/// eines Vorgangs sowie seine Position in der Liste.
/// </summary>
public sealed class VorgangFeld
{
    /// <summary>
    /// VorgangId and Schluessel are init-only, so a field's identity is fixed. Label, type, value
    /// and position may change. Reihenfolge defaults to 0.
    /// </summary>
    public Guid VorgangId { get; init; }
    public required string Schluessel { get; init; }
    public required string Bezeichnung { get; set; }
    public FeldTyp Typ { get; set; }
    public string? Wert { get; set; }
    public int Reihenfolge { get; set; }
}
