namespace Einsatzklar.Infrastructure.Daten;

/// <summary>Eine Spalte eines Alt-Schemas: Name, ob sie NOT NULL ist, ob sie Schlüssel ist.</summary>
public sealed record AltSpalte(string Name, bool NichtNull = false, bool Schluessel = false)
{
    /// <summary>
    /// Every column added during the takeover gets this type.
    /// </summary>
    public const string Typ = "TEXT";
}

/// <summary>Ergebnis der Prüfung einer Datenbank auf ihr Alt-Schema und ihren Migrationsverlauf.</summary>
public sealed record SchemaBefund(Schemastand? Stand, IReadOnlyList<string>? Verlauf, string Abweichung)
{
    /// <summary>
    /// An empty history list still counts as a history; only null means none.
    /// </summary>
    public bool HatVerlauf => Verlauf is not null;
}
