namespace Einsatzklar.Infrastructure.Daten;

public sealed class DatenbankOptionen
{
    public const string Abschnitt = "Datenbank";

    /// Vollständiger Pfad der SQLite-Datei. Leer bedeutet: im lokalen Anwendungsordner,
    /// der unabhängig vom Arbeitsverzeichnis und vom Programmverzeichnis ist.
    public string? Pfad { get; set; }

    /// <summary>
    /// Whitespace counts as empty as well; a set Pfad is returned as is, without being normalised.
    /// </summary>
    public string DateiPfad =>
        string.IsNullOrWhiteSpace(Pfad)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Einsatzklar",
                "einsatzklar.db")
            : Pfad;
}
