/*
 * Supplies Entity Framework contexts for test operation against a separate SQLite file in a
 * subfolder next to the production database. Each CreateDbContext call first runs Sicherstellen,
 * which creates the folder and runs the preparation delegate once under a lock, and then returns a
 * new context for that file that the caller owns.
 */
using Einsatzklar.Infrastructure.Programm;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Eigene Datenbank für den Testbetrieb, in einem Unterordner neben der produktiven
/// Datenbank. Sie wird beim ersten Zugriff vorbereitet.
/// </summary>
public sealed partial class TestDatenbank : IDbContextFactory<EinsatzklarDbContext>
{
    public TestDatenbank(string produktiveDatei, Func<string, VorbereitungsErgebnis>? vorbereiten = null,
        ILogger<TestDatenbank>? logger = null)
    {
        _sperre = new Lock();
        ProduktiveDatei = Path.GetFullPath(produktiveDatei);
        Datei = PfadFuer(ProduktiveDatei);

        // Compared case-insensitively, so the test file cannot share a folder with production even
        // when paths differ only in case.
        if (string.Equals(Path.GetDirectoryName(Datei), Path.GetDirectoryName(ProduktiveDatei), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Die Test-Datenbank darf nicht im Ordner der produktiven Datenbank liegen.");

        // Without a delegate, the standard preparation from StartAblauf is used.
        _vorbereiten = vorbereiten ?? (datei => StartAblauf.StandardVorbereitung(null).Vorbereiten(datei));
        _logger = (ILogger?)logger ?? NullLogger.Instance;
    }

    public string Sicherungsordner => DatenbankSicherung.Sicherungsordner(Datei);

    public bool IstBereit => _bereit;

    public static string PfadFuer(string produktiveDatei) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(produktiveDatei))!, Ordnername, Dateiname);

    public void Sicherstellen()
    {
        lock (_sperre)
        {
            // The flag is set only after preparation returns, so a throwing preparation is retried
            // on the next call.
            if (_bereit)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(Datei)!);
            var ergebnis = _vorbereiten(Datei);
            _logger.LogInformation("Test-Datenbank vorbereitet: {Fall}", ergebnis.Fall);
            _bereit = true;
        }
    }

    public EinsatzklarDbContext CreateDbContext()
    {
        Sicherstellen();

        // Builds the connection string from the full test file path; each context gets its own
        // connection string and options.
        var verbindung = new SqliteConnectionStringBuilder { DataSource = Datei }.ToString();
        return new EinsatzklarDbContext(new DbContextOptionsBuilder<EinsatzklarDbContext>()
            .UseSqlite(verbindung)
            .Options);
    }
}
