/*
 * Sets up an acceptance-test run on its own copy of the database. Erstellen validates source and
 * target, lets DatenbankSicherung copy into a temporary file and check it, then moves it to the
 * name that AbnahmeKonfiguration derives from its folder. Every failure surfaces as
 * AbnahmeKonfigurationException.
 */
using Einsatzklar.Infrastructure.Daten;

namespace Einsatzklar.Infrastructure.Programm;

public static class AbnahmeKopie
{
    /// <summary>Kopiert die Datenbank in den Abnahmeordner. Schlägt die Kopie fehl, bleibt die Quelle unverändert.</summary>
    public static IReadOnlyDictionary<string, long> Erstellen(string quelle, AbnahmeKonfiguration ziel)
    {
        var quell = Path.GetFullPath(quelle);
        // Missing or zero-length sources are rejected before the target folder is touched.
        if (!File.Exists(quell) || new FileInfo(quell).Length == 0)
        {
            throw new AbnahmeKonfigurationException($"Die zu kopierende Datenbank {quell} fehlt oder ist leer.");
        }

        var zielDatei = ziel.DatenbankDatei;
        if (string.Equals(Path.GetFullPath(quell), zielDatei, StringComparison.OrdinalIgnoreCase))
        {
            throw new AbnahmeKonfigurationException("Quelle und Ziel der Kopie sind dieselbe Datei.");
        }

        // An existing target database, or any -wal, -shm or -journal file beside it, stops the
        // copy, so nothing already in the folder is overwritten.
        if (new[] { "", "-wal", "-shm", "-journal" }.Any(e => File.Exists(zielDatei + e)))
        {
            throw new AbnahmeKonfigurationException($"Im Abnahmeordner liegt bereits eine Datenbank ({zielDatei}). Sie wird nicht überschrieben; bitte einen leeren Abnahmeordner verwenden.");
        }

        // The copy gets the final name only after Pruefen accepts it; with overwrite false the
        // move fails instead of replacing a file that appeared meanwhile.
        var temp = zielDatei + ".tmp";
        try
        {
            var kopien = DatenbankSicherung.Kopieren(quell, temp);
            DatenbankSicherung.Pruefen(quell, temp, kopien);
            File.Move(temp, zielDatei, overwrite: false);
            return kopien;
        }
        catch (Exception e)
        {
            // A failure in the copy, the check or the move removes the temporary file, and the
            // original message is kept in the new exception.
            DatenbankSicherung.Loeschen(temp);
            throw new AbnahmeKonfigurationException($"Die Kopie für den Abnahmetest ist fehlgeschlagen ({e.Message}). Die Quelle wurde nicht verändert.");
        }
    }
}

public sealed record Betriebsmodus(Betriebsart Art, AbnahmeKonfiguration? Abnahme = null, IntegrationstestKonfiguration? Test = null)
{
    public bool IstAbnahme => Art == Betriebsart.Abnahme;
    public bool IstIntegrationstest => Art == Betriebsart.Integrationstest;
}

public sealed class AbnahmeKonfigurationException : Exception
{
    public AbnahmeKonfigurationException(string meldung) : base(meldung) { }
}

/// <summary>Der Abnahmeordner mit eigener Datenbank, Sicherungen, Logs, Einstellungen und Zugängen.</summary>
public sealed record AbnahmeKonfiguration(string Ordner, bool Integrationstest = false)
{
    public string DatenbankDatei => Path.Combine(Ordner, "einsatzklar.db");
    public string Sicherungsordner => DatenbankSicherung.Sicherungsordner(DatenbankDatei);
    public string LogVerzeichnis => Path.Combine(Ordner, "logs");
    public string EinstellungsDatei => Path.Combine(Ordner, "einstellungen.json");
    public string ZugaengeDatei => Path.Combine(Ordner, "zugaenge.dat");
}
