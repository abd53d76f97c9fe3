namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Das Ergebnis der Vorbereitung: die Kategorie der Datenbank, die Sicherung – wenn
/// eine nötig war – und die eingespielten Migrationen (ADR-0008).
/// </summary>
public sealed record VorbereitungsErgebnis(
    DatenbankFall Fall,
    Sicherung? Sicherung,
    IReadOnlyList<string> AngewendeteMigrationen);

/// <summary>Die Vorbereitung bricht mit einer dieser Kategorien ab (4.8).</summary>
public sealed class DatenbankVorbereitungException : Exception
{
    /// <summary>
    /// Carries the path of a backup that has already been created, so a later failure can still
    /// point to it; it is null when no backup was made.
    /// </summary>
    public DatenbankVorbereitungException(DatenbankFehlerart art, string meldung, string? sicherungspfad = null, Exception? ursache = null)
        : base(meldung, ursache)
    {
        Art = art;
        Sicherungspfad = sicherungspfad;
    }

    public DatenbankFehlerart Art { get; }

    /// <summary>Der Pfad der Sicherung, sofern eine angelegt wurde.</summary>
    public string? Sicherungspfad { get; }
}
