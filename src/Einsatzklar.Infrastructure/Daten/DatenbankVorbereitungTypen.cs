namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Was beim Vorbereiten der Datenbankdatei vorgefunden wurde.
/// </summary>
public enum DatenbankFall
{
    /// <summary>Datei noch nicht da – frisch angelegt.</summary>
    NeuAngelegt,
    /// <summary>Datei entspricht dem aktuellen Stand.</summary>
    Aktuell,
    /// <summary>Datei älter als der aktuelle Stand – migriert.</summary>
    Migriert,
    Uebernommen,
}

/// <summary>
/// Art eines Fehlers bei der Vorbereitung der Datenbank.
/// </summary>
public enum DatenbankFehlerart
{
    Schemafremd,
    UnbekannterVerlauf,
    Unbrauchbar,
    SicherungFehlgeschlagen,
    UebernahmeFehlgeschlagen,
    MigrationFehlgeschlagen,
}

/// <summary>Schützt den Sicherungsordner.</summary>
public interface ISicherungsordnerSchutz
{
    void Sicherstellen(string ordner);
}

/// <summary>
/// Explicit values start at 1, so a default-initialised value of zero matches no member.
/// </summary>
public enum Schemastand
{
    S1 = 1,
    S2 = 2,
    S3 = 3,
    S4 = 4,
}
