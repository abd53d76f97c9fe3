using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Die Sicherung vor dem Einspielen von Datenbankmigrationen (ADR-0006, ADR-0008).
///
/// Vor <b>jedem</b> <c>Database.Migrate()</c> auf einer Datenbank, die bereits
/// Einsatzdaten enthält, wird eine vollständige Kopie angelegt – ohne Ausnahme.
/// Die Kopie wird geprüft, bevor sie freigegeben wird, und eine fehlgeschlagene
/// Sicherung bricht die Migration ab. <b>Die Datenbank wird in diesem Fall nicht
/// verändert.</b>
/// </summary>
/// <remarks>
/// Die Kopie entsteht mit dem Online-Backup-Verfahren von SQLite
/// (<c>BackupDatabase</c>): das liefert eine konsistente Kopie auch dann, wenn ein
/// anderer Prozess gerade schreibt. Anderes Kopieren der Datei (etwa mit
/// <c>File.Copy</c>) ist hier <i>nicht</i> verlässlich: Im WAL-Modus erreichen
/// ausstehende WAL-Seiten die Hauptdatei erst beim Checkpoint – eine naive Kopie
/// läuft dann an der frischesten Revision vorbei.
/// </remarks>
public sealed partial class DatenbankSicherung
{
    /// <summary>Unterordner neben der Datenbank, im Datenordner mitgesichert (ADR-0005).</summary>
    public const string OrdnerName = "sicherungen";

    /// <summary>Anzahl der aufbewahrten Sicherungen: die 5 neuesten (ADR-0006).</summary>
    public const int AufbewahrteSicherungen = 5;

    /// <summary>
    /// Reserve, die über den Bedarf der Sicherung hinaus für die Migration verfügbar
    /// sein muss (ADR-0008): 50 MB.
    /// </summary>
    public const long Reserve = 50L * 1024 * 1024;

    /// <summary>Präfix jeder Sicherungsdatei; die Bereinigung kennt nur diese Dateien (ADR-0006).</summary>
    private const string Praefix = "einsatzklar_vor-migration_";

    private readonly ISicherungsordnerSchutz _schutz;
    private readonly Func<string, long> _freierSpeicher;
    private readonly TimeProvider _zeit;
    private readonly ILogger _logger;
    private readonly Action<string>? _nachKopie;

    public DatenbankSicherung(
        ISicherungsordnerSchutz? schutz = null,
        Func<string, long>? freierSpeicher = null,
        TimeProvider? zeit = null,
        ILogger<DatenbankSicherung>? logger = null)
        : this(schutz, freierSpeicher, zeit, logger, nachKopie: null)
    {
    }

    /// <summary>
    /// Test-Naht: <paramref name="nachKopie"/> läuft nach dem Kopieren und vor der
    /// Prüfung – dort lässt sich gezielt eine beschädigte Kopie herstellen.
    /// </summary>
    internal DatenbankSicherung(
        ISicherungsordnerSchutz? schutz,
        Func<string, long>? freierSpeicher,
        TimeProvider? zeit,
        ILogger? logger,
        Action<string>? nachKopie)
    {
        _schutz = schutz ?? SicherungsordnerSchutz.Standard();
        _freierSpeicher = freierSpeicher ?? FreierSpeicherDesLaufwerks;
        _zeit = zeit ?? TimeProvider.System;
        _logger = logger ?? NullLogger.Instance;
        _nachKopie = nachKopie;
    }

    /// <summary>Der Sicherungsordner zur Datenbankdatei <paramref name="datenbankDatei"/>.</summary>
    public static string Sicherungsordner(string datenbankDatei) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(datenbankDatei))!, OrdnerName);

    /// <summary>
    /// Legt eine geprüfte Sicherung der Datenbank an. Wirft bei jedem Fehler –
    /// die Datenbank bleibt unverändert.
    /// </summary>
    public Sicherung Sichern(string datenbankDatei, string ausgangsstand)
    {
        // Resolved to an absolute path so that the backup folder and all error messages refer to
        // the same file regardless of the working directory.
        var src = Path.GetFullPath(datenbankDatei);
        if (!File.Exists(src))
        {
            throw new DatenbankSicherungException($"Die Datenbank {src} existiert nicht und kann nicht gesichert werden.");
        }

        var ordner = Sicherungsordner(src);
        var ziel = Path.Combine(ordner, Dateiname(ausgangsstand));
        // The ".db.tmp" name never matches SicherungsMuster, so an unfinished copy is neither
        // listed by Sicherungen nor counted by the cleanup.
        var tmp = ziel + ".tmp";

        // Any other exception from the folder protection becomes a DatenbankSicherungException, so
        // callers only need to handle one exception type.
        try
        {
            _schutz.Sicherstellen(ordner);
        }
        catch (Exception ex) when (ex is not DatenbankSicherungException)
        {
            throw new DatenbankSicherungException(
                $"Der Sicherungsordner {ordner} konnte nicht angelegt oder geschützt werden ({ex.Message}).", ex);
        }

        // Runs before anything is written, so a lack of space aborts with no file created.
        SpeicherPruefen(src, ordner);
        TemporaereEntfernen(ordner);

        // The name has one-second resolution, so two backups of the same state within one second
        // would collide; the existing file is refused, never overwritten.
        if (File.Exists(ziel))
        {
            throw new DatenbankSicherungException(
                $"Eine Sicherung mit dem Namen {Path.GetFileName(ziel)} existiert bereits.");
        }

        try
        {
            var zeilen = Kopieren(src, tmp);
            // Runs only in tests, between copying and checking, so the check can be shown to
            // reject a damaged copy.
            _nachKopie?.Invoke(tmp);
            Pruefen(src, tmp, zeilen);

            // Die geprüfte Kopie erst unter ihrem endgültigen Namen freigeben:
            // Ein Absturz dazwischen lässt höchstens eine *.tmp zurück, die die
            // Bereinigung nicht zählt und beim nächsten Mal entfernt.
            File.Move(tmp, ziel);
            _logger.LogInformation("Sicherung vor der Migration angelegt: {Datei}", ziel);
            return new Sicherung(ziel, zeilen);
        }
        catch (Exception ex)
        {
            // Also removes the -wal, -shm and -journal companions of the temporary file.
            Loeschen(tmp);
            _logger.LogError("Sicherung vor der Migration fehlgeschlagen ({Fehlertyp})", ex.GetType().Name);
            throw ex as DatenbankSicherungException ?? new DatenbankSicherungException(
                $"Die Sicherung der Datenbank ist fehlgeschlagen ({ex.Message}). Die Datenbank wurde nicht verändert.", ex);
        }
    }

    /// <summary>
    /// Löscht nach einer erfolgreichen Migration die ältesten Sicherungen über
    /// <see cref="AufbewahrteSicherungen"/> hinaus (ADR-0006). Die neue Sicherung
    /// zählt mit und bleibt stets erhalten.
    /// </summary>
    public IReadOnlyList<string> NachErfolgreicherMigrationAufraeumen(Sicherung neue)
    {
        if (!File.Exists(neue.Pfad))
        {
            throw new DatenbankSicherungException($"Die neue Sicherung {neue.Pfad} fehlt; es wird nichts aufgeräumt.");
        }

        // The new backup is excluded and counted separately, hence Skip(5 - 1). With 7 older
        // backups, the 4 newest are kept and 3 are deleted, which leaves 5 including the new one.
        var zuLoeschen = Sicherungen(Path.GetDirectoryName(neue.Pfad)!)
            .Where(s => !string.Equals(s, neue.Pfad, StringComparison.OrdinalIgnoreCase))
            .Skip(AufbewahrteSicherungen - 1)
            .ToList();

        var geloescht = new List<string>();
        foreach (var datei in zuLoeschen)
        {
            try
            {
                File.Delete(datei);
                // Only files actually deleted are reported; failures are just logged.
                geloescht.Add(datei);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Eine nicht löschbare alte Sicherung ist kein Scheitern der Migration.
                _logger.LogWarning("Alte Sicherung konnte nicht gelöscht werden ({Fehlertyp})", ex.GetType().Name);
            }
        }

        return geloescht;
    }

    /// <summary>
    /// Die Sicherungsdateien eines Ordners, neueste zuerst – anhand des Musters,
    /// nicht des Zeitstempels der Datei.
    /// </summary>
    public static IReadOnlyList<string> Sicherungen(string ordner)
    {
        if (!Directory.Exists(ordner))
        {
            return [];
        }

        // Fixed-width yyyyMMdd-HHmmss text sorts the same way as time, so an ordinal comparison is
        // enough. The path breaks ties between backups from the same second with different states.
        return Directory.EnumerateFiles(ordner)
            .Select(d => (Datei: d, Treffer: SicherungsMuster().Match(Path.GetFileName(d))))
            .Where(x => x.Treffer.Success)
            .OrderByDescending(x => x.Treffer.Groups["zeit"].Value, StringComparer.Ordinal)
            .ThenByDescending(x => x.Datei, StringComparer.Ordinal)
            .Select(x => x.Datei)
            .ToList();
    }

    /// <summary>
    /// Dateiname der Sicherung: Zeitstempel in Ortszeit im Format <c>yyyyMMdd-HHmmss</c>
    /// und der Ausgangsstand (ADR-0006).
    ///
    /// Zeichen des Stands außerhalb von <c>[A-Za-z0-9-]</c> werden durch <c>-</c>
    /// ersetzt; ein leerer Stand wird zu „unbekannt“. Wer die Form des Dateinamens
    /// ändert, muss <c>SicherungsMuster</c> mit ändern.
    /// </summary>
    private string Dateiname(string ausgangsstand)
    {
        // Example: "v1.2 / main" becomes "v1-2---main" and "..." becomes "" and then "unbekannt".
        // The result always matches the [A-Za-z0-9-]+ part of SicherungsMuster.
        var stand = Regex.Replace(ausgangsstand, @"[^A-Za-z0-9-]", "-").Trim('-');
        if (stand.Length == 0)
        {
            stand = "unbekannt";
        }

        // Invariant culture keeps the digits and separators independent of the system language.
        var zeitstempel = _zeit.GetLocalNow().ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return Praefix + zeitstempel + "_" + stand + ".db";
    }

    /// <summary>
    /// Prüft den freien Speicher: Die Datei und ihre WAL-Datei müssen zweimal darauf
    /// passen, und die Reserve muss dabei übrig bleiben.
    /// </summary>
    private void SpeicherPruefen(string quelle, string ordner)
    {
        var wal = quelle + "-wal";
        // Example: a 100 MB file plus a 20 MB WAL gives 2 × 120 MB + 50 MB = 290 MB required.
        var groesse = new FileInfo(quelle).Length + (File.Exists(wal) ? new FileInfo(wal).Length : 0L);
        var benoetigt = 2 * groesse + Reserve;

        long frei;
        try
        {
            // The delegate may be a test replacement; whatever it throws becomes a
            // DatenbankSicherungException.
            frei = _freierSpeicher(ordner);
        }
        catch (Exception ex)
        {
            throw new DatenbankSicherungException(
                $"Der freie Speicherplatz für {ordner} konnte nicht ermittelt werden ({ex.Message}).", ex);
        }

        if (frei < benoetigt)
        {
            throw new DatenbankSicherungException(
                $"Zu wenig Speicherplatz für die Sicherung: frei {frei / 1024 / 1024} MB, " +
                $"nötig {benoetigt / 1024 / 1024} MB. Die Datenbank wurde nicht verändert. " +
                "Bitte Speicherplatz freigeben und Einsatzklar neu starten.");
        }
    }

    /// <summary>Unvollständige Sicherungen früherer Versuche: <c>*.db.tmp</c> im Namensmuster.</summary>
    private void TemporaereEntfernen(string ordner)
    {
        foreach (var datei in Directory.EnumerateFiles(ordner, Praefix + "*.db.tmp"))
        {
            var name = Path.GetFileName(datei);
            // The glob alone would also catch foreign names with this prefix. Only files whose
            // name without ".tmp" matches the full pattern are deleted.
            if (!SicherungsMuster().IsMatch(name[..^".tmp".Length]))
            {
                continue;
            }

            Loeschen(datei);
            _logger.LogInformation("Unvollständige Sicherung eines früheren Versuchs entfernt");
        }
    }

    // -- Kopieren und Prüfen ------------------------------------------------

    /// <summary>
    /// Kopiert die Datenbank konsistent nach <paramref name="tmp"/> und gibt die
    /// Zeilenzahlen der Quelle zurück.
    /// </summary>
    /// <remarks>
    /// Das Online-Backup erfasst auch ausstehende WAL-Seiten; <c>File.Copy</c> liefe
    /// an ihnen vorbei, solange der Checkpoint noch nicht gelaufen ist.
    /// </remarks>
    internal static Dictionary<string, long> Kopieren(string quelle, string tmp)
    {
        // Clears a leftover from an earlier attempt so the backup does not write into an existing
        // file.
        Loeschen(tmp);

        // Die offene Lesetransaktion hält für die Dauer des Backups einen festen
        // Stand der Quelle – sonst passten die Zeilenzahlen der Quelle nicht zur Kopie.
        using var snapshot = Oeffnen(quelle, nurLesen: true);
        // The deferred BEGIN pins the snapshot at the first read, which is the row count that
        // follows, so the counts and the backup see the same state.
        Ausfuehren(snapshot, "BEGIN");
        try
        {
            var zeilen = Zeilenzahlen(snapshot);

            using var ziel = Oeffnen(tmp, nurLesen: false);
            snapshot.BackupDatabase(ziel);
            // Switches the copy out of WAL mode so that the single file moved into place is
            // complete without any companions.
            Ausfuehren(ziel, "PRAGMA journal_mode = DELETE");
            return zeilen;
        }
        finally
        {
            // Ends the read transaction on every path, including a failed backup, so the source is
            // not left holding a read snapshot.
            Ausfuehren(snapshot, "COMMIT");
        }
    }

    /// <summary>Integrität, Struktur und Zeilenzahlen der Kopie – ein Scheitern bricht die Sicherung ab.</summary>
    internal static void Pruefen(string quelle, string tmp, Dictionary<string, long> zeilenQuelle)
    {
        using var kopie = Oeffnen(tmp, nurLesen: true);

        var ergebnis = Werte(kopie, "PRAGMA integrity_check");
        // An intact database returns exactly one row, "ok"; otherwise there is one row per error
        // found.
        if (ergebnis.Count != 1 || ergebnis[0] != "ok")
        {
            throw new DatenbankSicherungException("Die Sicherung ist beschädigt (integrity_check). Die Datenbank wurde nicht verändert.");
        }

        using (var datenbank = Oeffnen(quelle, nurLesen: true))
        {
            var struktur = Struktur(datenbank);
            // Both lists are ordered by type and name, so the comparison does not depend on the
            // order of entries in sqlite_master.
            if (!struktur.SequenceEqual(Struktur(kopie)))
            {
                throw new DatenbankSicherungException("Die Sicherung hat eine andere Struktur als die Datenbank. Die Datenbank wurde nicht verändert.");
            }
        }

        var zeilenKopie = Zeilenzahlen(kopie);
        // The count comparison also catches tables that exist only in the copy, and the key lookup
        // catches tables missing from it.
        if (zeilenKopie.Count != zeilenQuelle.Count ||
            zeilenQuelle.Any(z => !zeilenKopie.TryGetValue(z.Key, out var n) || n != z.Value))
        {
            throw new DatenbankSicherungException("Die Sicherung enthält andere Zeilenzahlen als die Datenbank. Die Datenbank wurde nicht verändert.");
        }
    }

    /// <summary>Struktur der Datenbank laut <c>sqlite_master</c>.</summary>
    private static List<string> Struktur(SqliteConnection verbindung) =>
        Werte(verbindung, "SELECT type || '|' || name || '|' || tbl_name || '|' || ifnull(sql, '') FROM sqlite_master ORDER BY type, name");

    /// <summary>Zeilenzahlen je Tabelle (ohne <c>sqlite_*</c>-Tabellen).</summary>
    private static Dictionary<string, long> Zeilenzahlen(SqliteConnection verbindung)
    {
        var zahlen = new Dictionary<string, long>(StringComparer.Ordinal);
        // Internal sqlite_ tables such as sqlite_sequence are left out.
        foreach (var tabelle in Werte(verbindung, "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' ORDER BY name"))
        {
            using var kommando = verbindung.CreateCommand();
            // Table names cannot be parameters, so the name is quoted as an identifier with
            // embedded quotes doubled.
            kommando.CommandText = "SELECT count(*) FROM \"" + tabelle.Replace("\"", "\"\"") + "\"";
            zahlen[tabelle] = (long)kommando.ExecuteScalar()!;
        }

        return zahlen;
    }

    private static List<string> Werte(SqliteConnection verbindung, string sql)
    {
        using var kommando = verbindung.CreateCommand();
        kommando.CommandText = sql;
        using var leser = kommando.ExecuteReader();
        var werte = new List<string>();
        while (leser.Read())
        {
            werte.Add(leser.GetString(0));
        }

        return werte;
    }

    private static void Ausfuehren(SqliteConnection verbindung, string sql)
    {
        using var kommando = verbindung.CreateCommand();
        kommando.CommandText = sql;
        kommando.ExecuteNonQuery();
    }

    /// <summary>Öffnet eine Datenbankdatei ohne Pooling.</summary>
    private static SqliteConnection Oeffnen(string datei, bool nurLesen)
    {
        // A pooled connection keeps the file open after Dispose, which would block the later
        // File.Move or deletion.
        var csb = new SqliteConnectionStringBuilder { DataSource = datei, Mode = nurLesen ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate, Pooling = false };
        var verbindung = new SqliteConnection(csb.ToString());
        verbindung.Open();
        return verbindung;
    }

    /// <summary>Datei und WAL-/SHM-/Journal-Begleiter entfernen; was nicht da ist oder nicht geht, bleibt.</summary>
    internal static void Loeschen(string datei)
    {
        // SQLite keeps its companions beside the file under these suffixes.
        foreach (var kandidat in new[] { datei, datei + "-wal", datei + "-shm", datei + "-journal" })
        {
            try
            {
                if (File.Exists(kandidat))
                {
                    File.Delete(kandidat);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ein nicht löschbares Überbleibsel ist nicht schlimmer als eines, das nicht existiert.
            }
        }
    }

    private static long FreierSpeicherDesLaufwerks(string ordner) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(ordner))!).AvailableFreeSpace;

    /// <summary>
    /// Must match the form produced by Dateiname. The trailing $ excludes the ".db.tmp" files.
    /// </summary>
    [GeneratedRegex(@"^einsatzklar_vor-migration_(?<zeit>\d{8}-\d{6})_[A-Za-z0-9-]+\.db$")]
    private static partial Regex SicherungsMuster();
}
