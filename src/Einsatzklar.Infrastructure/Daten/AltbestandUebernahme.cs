/*
 * Adopts an existing database that has no migration history into the EF Core migration history.
 * Uebernehmen first inspects the file over a read-only connection. It returns early if the
 * database is already at S4 with only the baseline entry, and it rejects unknown schemas or
 * foreign histories without writing anything. Otherwise it takes a backup through
 * DatenbankSicherung and then, in one SQLite transaction, re-checks the schema, adds the columns
 * missing up to S4, creates the history table and inserts the baseline row. It then re-inspects
 * the schema and compares the Auftraege row count with the count recorded by the backup.
 */
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Ergebnis einer Übernahme.
/// <paramref name="Sicherung"/> ist <c>null</c>, wenn die Datenbank schon übernommen war.
/// </summary>
public sealed record UebernahmeErgebnis(Schemastand VorherStand, Sicherung? Sicherung)
{
    /// <summary>
    /// A null backup marks only the early return for an already adopted database; every completed
    /// adoption passes its backup.
    /// </summary>
    public bool WarBereitsUebernommen => Sicherung is null;
}

/// <summary>
/// Fehler bei der Übernahme. Bei einem, der erst beim Anwenden auftritt, ist die Datenbank
/// zurückgerollt; <see cref="Sicherungspfad"/> zeigt, wohin vorher gesichert wurde.
/// </summary>
public sealed class DatenbankUebernahmeException : Exception
{
    public DatenbankUebernahmeException(string meldung, Exception? ursache = null, string? sicherungspfad = null)
        : base(meldung, ursache)
    {
        Sicherungspfad = sicherungspfad;
    }

    /// <summary>
    /// Filled only when the failure happens after the backup exists; errors raised before that
    /// leave it null.
    /// </summary>
    public string? Sicherungspfad { get; }
}

/// <summary>
/// Übernimmt eine Alt-Datenbank in den Migrationsverlauf: sichern, Schema bis Stand 4 ergänzen,
/// den Baseline-Eintrag in den Verlauf schreiben, prüfen. Eine einzelne
/// <see cref="SqliteTransaction"/> klammert Schema, Verlauf und Zeilenzahl ein.
/// </summary>
public sealed class AltbestandUebernahme
{
    private readonly DatenbankSicherung _sicherung;
    private readonly ILogger _logger;

    public AltbestandUebernahme(DatenbankSicherung sicherung, ILogger<AltbestandUebernahme>? logger = null)
        : this(sicherung, logger, null)
    {
    }

    /// <param name="vorCommit">
    /// Prüfpunkt zwischen Anwenden und Commit, damit das Zurückrollen nachweisbar bleibt.
    /// </param>
    internal AltbestandUebernahme(DatenbankSicherung sicherung, ILogger? logger,
        Action<SqliteConnection>? vorCommit)
    {
        _sicherung = sicherung;
        // NullLogger turns every log call into a no-op, so the rest of the class needs no null
        // checks.
        _logger = logger ?? NullLogger.Instance;
        _vorCommit = vorCommit;
    }

    /// <summary>
    /// Runs on the open connection after all checks pass and before Commit; if it throws, the catch
    /// block rolls back, so a caller can drive the rollback path.
    /// </summary>
    private readonly Action<SqliteConnection>? _vorCommit;

    public UebernahmeErgebnis Uebernehmen(string datenbankDatei)
    {
        var datei = Path.GetFullPath(datenbankDatei);
        // A zero-length file is rejected as well, since it has no schema to classify.
        if (!File.Exists(datei) || new FileInfo(datei).Length == 0)
            throw new DatenbankUebernahmeException($"Die Datenbank {datei} fehlt oder ist leer; es gibt nichts zu übernehmen.");

        SchemaBefund befund;
        // The read-only connection is disposed before the backup and the write connection, so it
        // holds no handle on the file afterwards.
        using (var vorher = Oeffnen(datei, nurLesen: true))
            befund = AltschemaStaende.Untersuchen(vorher);

        // A null Stand means the schema matched none of the known states; Abweichung describes the
        // mismatch.
        var stand = befund.Stand ?? throw new DatenbankUebernahmeException(
            $"Das Schema der Datenbank ist unbekannt ({befund.Abweichung}). Die Datenbank wurde nicht verändert.");

        if (befund.HatVerlauf)
        {
            // Only the exact result of an earlier adoption counts as done: state S4 and a history
            // that holds exactly the one baseline id. Any other history, such as S4 plus further
            // entries, throws.
            if (stand == Schemastand.S4 && befund.Verlauf!.SequenceEqual(["20261010160434_Baseline"]))
            {
                _logger.LogInformation("Datenbank ist bereits in die Migrationen übernommen");
                return new UebernahmeErgebnis(stand, null);
            }
            throw new DatenbankUebernahmeException(
                $"Die Datenbank hat einen Migrationsverlauf, der nicht zu einer Übernahme passt ({string.Join(", ", befund.Verlauf!)}; Stand {stand}). Die Datenbank wurde nicht verändert.");
        }

        Sicherung sicherung;
        try
        {
            // The backup is taken before any write, and its recorded row counts later serve as the
            // reference for the row check.
            sicherung = _sicherung.Sichern(datei, "ohne-verlauf");
        }
        catch (DatenbankSicherungException ex)
        {
            throw new DatenbankUebernahmeException(
                $"Vor der Übernahme konnte keine Sicherung erstellt werden: {ex.Message}", ex);
        }

        // The outer catch wraps every failure from here on, including a failed open, so the caller
        // always receives the backup path.
        try
        {
            using var verbindung = Oeffnen(datei, nurLesen: false);
            using var transaktion = verbindung.BeginTransaction();
            try
            {
                // Schema unter der Transaktion erneut prüfen: die Datenbank kann sich
                // seit der ersten Prüfung verändert haben.
                var unter = AltschemaStaende.Untersuchen(verbindung);
                if (unter.Stand != stand || unter.HatVerlauf)
                    throw new DatenbankUebernahmeException(
                        "Die Datenbank hat sich seit der Prüfung verändert.");

                // Each missing column is added as nullable with the shared type, so existing rows
                // need no value for it.
                foreach (var spalte in AltschemaStaende.FehlendBisS4(stand))
                    Ausfuehren(verbindung,
                        $"ALTER TABLE \"Auftraege\" ADD COLUMN \"{spalte.Name}\" {AltSpalte.Typ} NULL");

                // The history scripts run on the same connection and therefore inside the
                // transaction; a rollback also removes the history table and row.
                foreach (var sql in VerlaufSkripte(verbindung))
                    Ausfuehren(verbindung, sql);

                var nachher = AltschemaStaende.Untersuchen(verbindung);
                // The list pattern requires exactly one history entry, and that entry must be the
                // baseline id.
                if (nachher.Stand != Schemastand.S4 || nachher.Verlauf is not [var erster]
                    || erster != "20261010160434_Baseline")
                    throw new DatenbankUebernahmeException(
                        $"Nach der Ergänzung ist das Schema nicht S4 ({nachher.Abweichung}).");

                var zeilen = Zeilenzahl(verbindung);
                // Adding columns and history must not change the number of Auftraege rows compared
                // with the count the backup recorded.
                if (zeilen != sicherung.Zeilen["Auftraege"])
                    throw new DatenbankUebernahmeException(
                        $"Die Zeilenzahl hat sich verändert ({sicherung.Zeilen["Auftraege"]} → {zeilen}).");

                _vorCommit?.Invoke(verbindung);

                transaktion.Commit();
            }
            catch
            {
                // The explicit rollback undoes the columns and history before the exception leaves
                // the using scope.
                transaktion.Rollback();
                throw;
            }
        }
        catch (Exception ex)
        {
            // Only the exception type is logged; the message goes into the thrown exception.
            _logger.LogError("Übernahme der Datenbank fehlgeschlagen, zurückgerollt ({Fehlertyp})",
                ex.GetType().Name);
            throw new DatenbankUebernahmeException(
                $"Die Übernahme der Datenbank ist fehlgeschlagen und wurde zurückgerollt ({ex.Message}). Die Datenbank ist unverändert; " +
                $"die Sicherung liegt unter {sicherung.Pfad}.",
                ex, sicherung.Pfad);
        }

        _logger.LogInformation("Datenbank von Stand {Stand} in die Migrationen übernommen (Baseline)", stand);
        return new UebernahmeErgebnis(stand, sicherung);
    }

    /// <summary>
    /// Die Skripte, die die Verlaufstabelle anlegen (falls sie fehlt) und den
    /// Baseline-Eintrag schreiben.
    /// </summary>
    private static IEnumerable<string> VerlaufSkripte(SqliteConnection verbindung)
    {
        // This context exists only to obtain the provider's history repository on the already open
        // connection, so the scripts match the table that migrations expect.
        using var kontext = new EinsatzklarDbContext(new DbContextOptionsBuilder<EinsatzklarDbContext>()
            .UseSqlite(verbindung).Options);
        var verlauf = kontext.GetService<Microsoft.EntityFrameworkCore.Migrations.IHistoryRepository>();

        // The collection expression builds both scripts eagerly, before the context is disposed;
        // the row records the current EF Core version as its product version.
        return
        [
            verlauf.GetCreateIfNotExistsScript(),
            verlauf.GetInsertScript(new Microsoft.EntityFrameworkCore.Migrations.HistoryRow(
                "20261010160434_Baseline", Microsoft.EntityFrameworkCore.Infrastructure.ProductInfo.GetVersion()))
        ];
    }

    private static long Zeilenzahl(SqliteConnection verbindung)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = "SELECT count(*) FROM \"Auftraege\"";
        // SQLite returns count(*) as a 64-bit integer, hence the cast to long.
        return (long)befehl.ExecuteScalar()!;
    }

    private static void Ausfuehren(SqliteConnection verbindung, string sql)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = sql;
        befehl.ExecuteNonQuery();
    }

    private static SqliteConnection Oeffnen(string datei, bool nurLesen)
    {
        // With pooling off, disposing really closes the file, which matters because a read-only
        // and a read-write connection open the same file one after the other.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = datei,
            Mode = nurLesen ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        var verbindung = new SqliteConnection(builder.ToString());
        verbindung.Open();
        return verbindung;
    }
}
