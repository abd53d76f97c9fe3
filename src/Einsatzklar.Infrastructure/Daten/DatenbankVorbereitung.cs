/*
 * Prepares a SQLite database file at startup and decides how to treat it based on what is on disk.
 * The migrations known to the EF Core context serve as the reference for every branch. A missing
 * file is created and migrated. An existing file is first inspected read-only. If it has a
 * migration history, it is backed up and migrated. If it has a recognised legacy schema with no
 * history, it is taken over by `AltbestandUebernahme`. Every successful path ends with a structure
 * check against `Sollschema`, and every failure is thrown as a `DatenbankVorbereitungException`
 * carrying a failure kind and, where one exists, the backup path.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Bereitet die Datenbank beim Programmstart vor: legt eine fehlende an,
/// übernimmt eine Altdatenbank einmalig in den versionierten Bestand
/// und migriert eine versionierte Datenbank automatisch.
/// </summary>
public sealed class DatenbankVorbereitung
{
    /// <summary>
    /// Used to back up the database before a migration and to clean up backups afterwards; it is
    /// also handed to the takeover created by the public constructor.
    /// </summary>
    private readonly DatenbankSicherung _sicherung;
    private readonly AltbestandUebernahme _uebernahme;
    private readonly ILogger _logger;
    /// <summary>
    /// Optional hook applied to every context's options builder; when it is set, `StrukturPruefen`
    /// also lets migration sets without a stored structure check pass.
    /// </summary>
    private readonly Action<DbContextOptionsBuilder<EinsatzklarDbContext>>? _kontextAnpassen;

    /// <summary>
    /// The takeover shares this backup service, and no context hook is set, so the structure check
    /// is always enforced here.
    /// </summary>
    public DatenbankVorbereitung(DatenbankSicherung sicherung, ILogger<DatenbankVorbereitung>? logger = null)
        : this(sicherung, new AltbestandUebernahme(sicherung), logger, null)
    {
    }

    // Für Tests: bekannte Migrationen mitgeben, die noch keine Strukturprüfung haben.
    internal DatenbankVorbereitung(
        DatenbankSicherung sicherung,
        AltbestandUebernahme uebernahme,
        ILogger? logger,
        Action<DbContextOptionsBuilder<EinsatzklarDbContext>>? kontextAnpassen)
    {
        _sicherung = sicherung;
        _uebernahme = uebernahme;
        // A missing logger is replaced by the no-op logger, so later log calls need no null
        // checks.
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _kontextAnpassen = kontextAnpassen;
    }

    /// <summary>
    /// Behält alte Sicherungsdateien. Ohne diese Einstellung werden sie nach jeder
    /// erfolgreichen Migration oder Übernahme aufgeräumt.
    /// </summary>
    public bool AlteSicherungenBehalten { get; init; }

    /// <summary>
    /// Bereitet die Datenbankdatei vor. Gibt es sie nicht, wird eine neue angelegt,
    /// eine versionierte mit neuen Migrationen automatisch migriert; eine Altdatenbank
    /// im bekannten Altschema wird einmalig gesichert und übernommen. Vor jeder
    /// Änderung wird gesichert; ist etwas fremd oder unbrauchbar, wird die Datenbank
    /// nicht verändert.
    /// </summary>
    public VorbereitungsErgebnis Vorbereiten(string datenbankDatei)
    {
        // Resolving to a full path makes the `-wal`/`-shm` sibling names, the directory creation
        // and all messages refer to the same absolute file.
        var datei = Path.GetFullPath(datenbankDatei);
        // Die Migrationen dieser Version – dieselben, gegen die die Struktur
        // der Datenbank danach geprüft wird.
        var bekannt = BekannteMigrationen(datei);
        // `Ausfuehren` throws on any refusal, so the structure check below runs only after a
        // successful outcome, including the case where nothing was changed.
        var ergebnis = Ausfuehren(datei, bekannt);
        StrukturPruefen(datei, bekannt, ergebnis);
        return ergebnis;
    }

    private VorbereitungsErgebnis Ausfuehren(string datei, IReadOnlyList<string> bekannt)
    {
        // Only a missing main file leads to creation; every other path inspects the existing file.
        if (!File.Exists(datei))
        {
            // Begleitdateien ohne Hauptdatei sind ein Zwischenstand: Vorbereitung
            // oder Sicherung dazwischen abgebrochen. Dann wird nicht „neu angelegt",
            // sondern alles gelassen.
            if (File.Exists(datei + "-wal") || File.Exists(datei + "-shm"))
            {
                throw Fehler(DatenbankFehlerart.Unbrauchbar,
                    $"Die Datenbank {datei} fehlt, aber ihre Begleitdateien (-wal/-shm) sind noch vorhanden. Es wird keine neue Datenbank angelegt.");
            }

            return NeuAnlegen(datei, bekannt);
        }

        // A zero-byte file is rejected before any connection is opened, so nothing is written into
        // it.
        if (new FileInfo(datei).Length == 0)
        {
            throw Fehler(DatenbankFehlerart.Unbrauchbar,
                $"Die Datenbank {datei} ist leer (0 Byte). Sie wird nicht neu angelegt.");
        }

        // Throws for a corrupt or table-less file; otherwise reports whether a history exists,
        // which legacy stand matched and, if none matched, the deviation.
        var befund = NurLesendUntersuchen(datei);

        if (befund.HatVerlauf)
        {
            return MitVerlauf(datei, befund, bekannt);
        }

        // No history and no recognised legacy stand means the schema is foreign; the file stays
        // untouched.
        if (befund.Stand is null)
        {
            throw Fehler(DatenbankFehlerart.Schemafremd,
                $"Die Datenbank {datei} hat ein unbekanntes Schema ({befund.Abweichung}). Sie wurde nicht verändert.");
        }

        // Reached only with a recognised legacy stand and no migration history.
        return AltbestandUebernehmen(datei, bekannt);
    }

    private VorbereitungsErgebnis NeuAnlegen(string datei, IReadOnlyList<string> bekannt)
    {
        var ordner = Path.GetDirectoryName(datei);
        // `Path.GetDirectoryName` of a full path is null only for a root, and creating an existing
        // directory does nothing.
        Directory.CreateDirectory(ordner!);
        try
        {
            // `ReadWriteCreate` creates the file. The context is disposed before `VerlaufPruefen`
            // opens its own connection.
            using (var kontext = Kontext(datei, SqliteOpenMode.ReadWriteCreate))
            {
                kontext.Database.Migrate();
            }

            // Gleich nach dem Anlegen prüfen, ob der Verlauf vollständig ist.
            VerlaufPruefen(datei, bekannt, null);
        }
        catch (Exception ausnahme) when (ausnahme is not DatenbankVorbereitungException)
        {
            // Only the exception type is logged; the message ends up in the thrown exception.
            _logger.LogError("Anlegen der Datenbank fehlgeschlagen ({Fehlertyp})", ausnahme.GetType().Name);
            throw Fehler(DatenbankFehlerart.MigrationFehlgeschlagen,
                $"Die neue Datenbank {datei} konnte nicht angelegt werden ({ausnahme.Message}). Es gab noch keine Daten; die Datei wurde nicht gelöscht.",
                ursache: ausnahme);
        }

        _logger.LogInformation("Datenbank neu angelegt ({Anzahl} Migrationen)", bekannt.Count);
        return new VorbereitungsErgebnis(DatenbankFall.NeuAngelegt, null, bekannt);
    }

    private static SchemaBefund NurLesendUntersuchen(string datei)
    {
        try
        {
            var zeichenfolge = new SqliteConnectionStringBuilder
            {
                DataSource = datei,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString();

            using var verbindung = new SqliteConnection(zeichenfolge);
            verbindung.Open();

            using (var befehl = verbindung.CreateCommand())
            {
                befehl.CommandText = "PRAGMA quick_check";
                // `quick_check` yields the single row "ok" when no problem is found; otherwise the
                // first row describes a problem, and `ExecuteScalar` returns just that first
                // value.
                var ergebnis = befehl.ExecuteScalar() as string;
                if (ergebnis != "ok")
                {
                    throw Fehler(DatenbankFehlerart.Unbrauchbar,
                        $"Die Datenbank {datei} ist beschädigt (quick_check: {ergebnis}). Sie wurde nicht verändert.");
                }
            }

            using (var befehl = verbindung.CreateCommand())
            {
                befehl.CommandText =
                    "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";
                // Microsoft.Data.Sqlite returns SQLite integers as `long`, so the unboxing cast
                // matches the value returned for `count(*)`.
                if ((long)befehl.ExecuteScalar()! == 0)
                {
                    throw Fehler(DatenbankFehlerart.Unbrauchbar,
                        $"Die Datenbank {datei} enthält keine Tabellen. Sie wird nicht neu angelegt.");
                }
            }

            return AltschemaStaende.Untersuchen(verbindung);
        }
        catch (SqliteException ausnahme)
        {
            throw Fehler(DatenbankFehlerart.Unbrauchbar,
                $"Die Datenbank {datei} ist nicht lesbar oder beschädigt ({ausnahme.Message}). Sie wurde nicht verändert.",
                ursache: ausnahme);
        }
    }

    private VorbereitungsErgebnis MitVerlauf(
        string datei, SchemaBefund befund, IReadOnlyList<string> bekannt)
    {
        var verlauf = befund.Verlauf!;
        // A history entry this version does not know means the file is newer; `Except` ignores
        // order and duplicates.
        var unbekannt = verlauf.Except(bekannt, StringComparer.Ordinal).ToList();
        if (unbekannt.Count > 0)
        {
            throw Fehler(DatenbankFehlerart.UnbekannterVerlauf,
                "Die Datenbank enthält Migrationen, die diese Version nicht kennt (" + string.Join(", ", unbekannt) +
                "). Sie stammt vermutlich von einer neueren Version und wurde nicht verändert.");
        }

        // Der Verlauf muss ein nicht leerer Anfang der bekannten Migrationen sein.
        if (verlauf.Count == 0 ||
            !verlauf.SequenceEqual(bekannt.Take(verlauf.Count), StringComparer.Ordinal))
        {
            throw Fehler(DatenbankFehlerart.UnbekannterVerlauf,
                "Der Migrationsverlauf der Datenbank ist widersprüchlich (" +
                (verlauf.Count == 0 ? "leer" : string.Join(", ", verlauf)) + "). Sie wurde nicht verändert.");
        }

        // Nur die Baseline eingetragen: dann muss das Schema S4 entsprechen.
        if (verlauf.Count == 1 && befund.Stand != Schemastand.S4)
        {
            throw Fehler(DatenbankFehlerart.Schemafremd,
                $"Die Datenbank ist als Baseline eingetragen, ihr Schema entspricht aber nicht S4 ({befund.Abweichung ?? befund.Stand.ToString()}). Sie wurde nicht verändert.");
        }

        // Example: known [A, B, C] and history [A] give the pending list [B, C].
        var fehlt = bekannt.Skip(verlauf.Count).ToList();
        if (fehlt.Count == 0)
        {
            _logger.LogInformation("Datenbank ist aktuell");
            // An up-to-date file is neither backed up nor cleaned up, and the result lists no
            // applied migrations.
            return new VorbereitungsErgebnis(DatenbankFall.Aktuell, null, Array.Empty<string>());
        }

        Sicherung sicherung;
        try
        {
            // The backup is tagged with the last applied migration; the earlier check guarantees
            // that the history is not empty.
            sicherung = _sicherung.Sichern(datei, verlauf[^1]);
        }
        catch (DatenbankSicherungException ausnahme)
        {
            throw Fehler(DatenbankFehlerart.SicherungFehlgeschlagen,
                $"Vor der Migration konnte keine Sicherung erstellt werden: {ausnahme.Message}",
                ursache: ausnahme);
        }

        // `Migrieren` throws on failure, so cleanup and the success log run only after a verified
        // migration.
        Migrieren(datei, bekannt, sicherung);
        Aufraeumen(sicherung);
        _logger.LogInformation("{Anzahl} Migration(en) angewendet", fehlt.Count);
        // The result lists only the migrations applied in this run.
        return new VorbereitungsErgebnis(DatenbankFall.Migriert, sicherung, fehlt);
    }

    private VorbereitungsErgebnis AltbestandUebernehmen(string datei, IReadOnlyList<string> bekannt)
    {
        UebernahmeErgebnis ergebnis;
        try
        {
            ergebnis = _uebernahme.Uebernehmen(datei);
        }
        catch (DatenbankUebernahmeException ausnahme)
        {
            // A takeover that failed because of its backup is reported as a backup failure; any
            // other cause counts as a failed takeover.
            var art = ausnahme.InnerException is DatenbankSicherungException
                ? DatenbankFehlerart.SicherungFehlgeschlagen
                : DatenbankFehlerart.UebernahmeFehlgeschlagen;
            // The backup path from the takeover exception is passed on, so the caller can point to
            // the copy that was made.
            throw Fehler(art, ausnahme.Message, ausnahme.Sicherungspfad, ausnahme);
        }

        // A takeover that reports no backup did not take place, so it is treated as an unexpected
        // history.
        var sicherung = ergebnis.Sicherung
            ?? throw Fehler(DatenbankFehlerart.UnbekannterVerlauf,
                "Die Datenbank war unerwartet schon übernommen. Sie wurde nicht verändert.");

        // Gibt es nach der übernommenen Baseline schon weitere Migrationen,
        // laufen sie gleich mit.
        if (bekannt.Skip(1).ToList().Count > 0)
        {
            Migrieren(datei, bekannt, sicherung);
        }

        Aufraeumen(sicherung);
        _logger.LogInformation("Altbestand {Stand} übernommen", ergebnis.VorherStand);
        // Here the whole known list is reported, baseline included.
        return new VorbereitungsErgebnis(DatenbankFall.Uebernommen, sicherung, bekannt);
    }

    /// <summary>
    /// Migriert die zuvor gesicherte Datenbank und prüft danach ihren Verlauf.
    /// </summary>
    private void Migrieren(string datei, IReadOnlyList<string> bekannt, Sicherung sicherung)
    {
        try
        {
            // `ReadWrite` without `Create` requires the file to exist already, which every caller
            // has ensured.
            using (var kontext = Kontext(datei, SqliteOpenMode.ReadWrite))
            {
                kontext.Database.Migrate();
            }

            VerlaufPruefen(datei, bekannt, sicherung);
        }
        catch (Exception ausnahme) when (ausnahme is not DatenbankVorbereitungException)
        {
            // The backup is deliberately not cleaned up here, and the error message names its path
            // for recovery.
            _logger.LogError("Migration fehlgeschlagen ({Fehlertyp}); Sicherung bleibt erhalten", ausnahme.GetType().Name);
            throw Fehler(DatenbankFehlerart.MigrationFehlgeschlagen,
                $"Die Aktualisierung der Datenbank ist fehlgeschlagen ({ausnahme.Message}). Die Datenbank wurde nicht gelöscht oder ersetzt; " +
                $"die Sicherung von vorher liegt unter {sicherung.Pfad}.",
                sicherung.Pfad, ausnahme);
        }
    }

    /// <summary>
    /// Prüft nach einer Migration, dass der Migrationsverlauf der Datenbank genau
    /// den Migrationen dieser Version entspricht.
    /// </summary>
    private static void VerlaufPruefen(string datei, IReadOnlyList<string> bekannt, Sicherung? sicherung)
    {
        // This is a separate read-only connection independent of the EF context, so the check
        // reads what was actually written to the file.
        using var pruefung = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = datei,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        pruefung.Open();
        // A file without a history table counts as an empty history and therefore fails the
        // comparison below.
        var nachher = AltschemaStaende.Untersuchen(pruefung).Verlauf ?? Array.Empty<string>();
        // The full list must match exactly, not just a prefix. Example: known [A, B] and history
        // [A] is rejected.
        if (!nachher.SequenceEqual(bekannt, StringComparer.Ordinal))
        {
            throw Fehler(DatenbankFehlerart.MigrationFehlgeschlagen,
                "Nach der Migration stimmt der Verlauf nicht (" + string.Join(", ", nachher) + ")." +
                (sicherung is null ? "" : " Die Sicherung liegt unter " + sicherung.Pfad + "."),
                sicherung?.Pfad);
        }
    }

    /// <summary>
    /// Prüft nach der Vorbereitung, dass die Datei der erwarteten Struktur
    /// entspricht. Für einen anderen Migrationsstand ist keine
    /// Strukturprüfung hinterlegt; das wird abgewiesen.
    /// </summary>
    private void StrukturPruefen(string datei, IReadOnlyList<string> bekannt, VorbereitungsErgebnis ergebnis)
    {
        // A structure check exists only for exactly the migration set in
        // `Sollschema.Migrationsstand`; any other set of this version is rejected.
        if (!bekannt.SequenceEqual(Sollschema.Migrationsstand, StringComparer.Ordinal))
        {
            if (_kontextAnpassen is not null)
            {
                return; // Tests: bekannte, noch nicht vertraglich geprüfte Migrationen
            }

            // The database may already have been migrated at this point, so the backup path, if
            // any, is attached.
            throw Fehler(DatenbankFehlerart.UnbekannterVerlauf,
                "Für den Migrationsstand dieser Version (" + string.Join(", ", bekannt) +
                ") ist keine Strukturprüfung hinterlegt. Die Datenbank wurde nicht weiter verändert.",
                ergebnis.Sicherung?.Pfad);
        }

        IReadOnlyList<string> abweichungen;
        try
        {
            using var verbindung = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = datei,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            verbindung.Open();
            abweichungen = Sollschema.Abweichungen(verbindung);
        }
        catch (SqliteException ausnahme)
        {
            throw Fehler(DatenbankFehlerart.Unbrauchbar,
                $"Die Struktur der Datenbank {datei} konnte nicht geprüft werden ({ausnahme.Message}). Sie wurde nicht weiter verändert.",
                ergebnis.Sicherung?.Pfad, ausnahme);
        }

        // No deviations means the file matches the expected structure, and the result from
        // `Ausfuehren` stands.
        if (abweichungen.Count == 0)
        {
            return;
        }

        _logger.LogError("Strukturprüfung fehlgeschlagen ({Anzahl} Abweichungen)", abweichungen.Count);
        var vertrag = string.Join(" ", abweichungen);
        // An up-to-date file was not changed, so it is reported as foreign without a backup path.
        // After creation, migration or takeover the failure counts as a failed migration; after
        // creation there is no backup.
        var meldung = ergebnis.Fall == DatenbankFall.Aktuell
            ? $"Die Datenbank {datei} hat nicht die erwartete Struktur von Phase 1c: {vertrag} Sie wurde nicht verändert."
            : $"Nach der Aktualisierung hat die Datenbank {datei} nicht die erwartete Struktur von Phase 1c: {vertrag} " +
              $"Sie wurde nicht repariert, gelöscht oder ersetzt." +
              (ergebnis.Sicherung is null ? "" : " Die Sicherung von vorher liegt unter " + ergebnis.Sicherung.Pfad + ".");
        throw Fehler(ergebnis.Fall == DatenbankFall.Aktuell ? DatenbankFehlerart.Schemafremd : DatenbankFehlerart.MigrationFehlgeschlagen,
            meldung, ergebnis.Fall == DatenbankFall.Aktuell ? null : ergebnis.Sicherung?.Pfad);
    }

    /// <summary>
    /// Räumt nach einem erfolgreichen Lauf alte Sicherungsdateien auf – es sei denn,
    /// sie sollen behalten werden. Fehler dabei werden nur protokolliert.
    /// </summary>
    private void Aufraeumen(Sicherung sicherung)
    {
        // With the switch set, nothing is deleted and no error can occur.
        if (AlteSicherungenBehalten)
        {
            _logger.LogInformation("Alte Sicherungen bleiben erhalten (Umstellungsschalter); es wird keine gelöscht");
            return;
        }

        try
        {
            // A cleanup failure is only logged as a warning and does not undo the successful
            // preparation.
            _sicherung.NachErfolgreicherMigrationAufraeumen(sicherung);
        }
        catch (Exception ausnahme)
        {
            _logger.LogWarning("Alte Sicherungen konnten nicht aufgeräumt werden ({Fehlertyp})", ausnahme.GetType().Name);
        }
    }

    /// <summary>Die Migrationen dieser Version.</summary>
    private IReadOnlyList<string> BekannteMigrationen(string datei)
    {
        using var kontext = Kontext(datei, SqliteOpenMode.ReadOnly);
        // The list comes from the migrations compiled with the context, in their defined order.
        return kontext.Database.GetMigrations().ToList();
    }

    private EinsatzklarDbContext Kontext(string datei, SqliteOpenMode modus)
    {
        var optionen = new DbContextOptionsBuilder<EinsatzklarDbContext>()
            .UseSqlite(new SqliteConnectionStringBuilder { DataSource = datei, Mode = modus, Pooling = false }.ToString());

        // The hook runs after `UseSqlite`, so it can replace or extend those settings.
        _kontextAnpassen?.Invoke(optionen);
        return new EinsatzklarDbContext(optionen.Options);
    }

    private static DatenbankVorbereitungException Fehler(
        DatenbankFehlerart art, string meldung, string? sicherungspfad = null, Exception? ursache = null)
        => new(art, meldung, sicherungspfad, ursache);
}
