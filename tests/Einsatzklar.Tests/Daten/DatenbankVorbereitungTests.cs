/*
 * Checks the startup preparation of the database file in its four outcomes. A new file is created,
 * a current file is left as it is, and a file in an old schema stage is backed up and migrated
 * with its rows intact. A foreign, unknown-newer, corrupt or empty file is rejected without being
 * changed. The files are built by hand with raw SQLite commands, so the preparation sees them
 * exactly as they lie on disk.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Infrastructure.Daten;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Einsatzklar.Tests.Daten;

public sealed class DatenbankVorbereitungTests
{
    [Fact]
    public async Task Start_legt_neue_Datenbank_an_und_findet_sie_beim_zweiten_Start_aktuell()
    {
        // The folder is not prepared, so the startup flow itself has to create the database.
        using var ordner = new DatenOrdner();
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        // Runs the full startup sequence with the standard preparation and an empty host, then
        // stops and disposes the host so that the second call starts from the file alone.
        async Task<VorbereitungsErgebnis> Starten()
        {
            var gestartet = await StartAblauf.DatenbankVorbereitenUndHostStartenAsync(
                () => StartAblauf.StandardVorbereitung().Vorbereiten(ordner.Datei),
                () => new HostBuilder().Build(),
                zeit.Token);
            await gestartet.Host.StopAsync(zeit.Token);
            gestartet.Host.Dispose();
            return gestartet.Datenbank;
        }

        var erster = await Starten();
        Assert.Equal(DatenbankFall.NeuAngelegt, erster.Fall);
        // A new file receives every migration up to the target schema's state.
        Assert.Equal(Sollschema.Migrationsstand, erster.AngewendeteMigrationen);

        var zweiter = await Starten();
        Assert.Equal(DatenbankFall.Aktuell, zweiter.Fall);
        // A current file needs no backup.
        Assert.Null(zweiter.Sicherung);
    }

    [Fact]
    public async Task Altschema_wird_gesichert_uebernommen_und_migriert()
    {
        using var ordner = new DatenOrdner();
        var id = Guid.NewGuid();
        // Column list of the old schema stage S2, used to build the legacy table.
        var spalten = AltschemaStaende.Spalten(Schemastand.S2);
        // The Id is written as uppercase text; the load at the end must still find the row by its
        // Guid.
        var werte = new Dictionary<string, string>
        {
            ["Id"] = id.ToString().ToUpperInvariant(), ["KundeName"] = "Erika Muster", ["Anliegen"] = "Heizung fällt aus",
            ["Dringlichkeit"] = "Dringend", ["Kanal"] = "Telefon", ["Zusammenfassung"] = "Heizung kalt",
            ["Status"] = "ZuPruefen", ["ErstelltAm"] = "2026-01-05 10:00:00+01:00",
        };
        // Pooling=False releases the file when the connection is disposed, before the preparation
        // and the backup open it.
        using (var verbindung = new SqliteConnection($"Data Source={ordner.Datei};Pooling=False"))
        {
            verbindung.Open();
            using var befehl = verbindung.CreateCommand();
            // Every column is TEXT, with NOT NULL and PRIMARY KEY added from the column flags. The
            // script also creates the status index and inserts the single row, with its values
            // quoted inline.
            befehl.CommandText =
                "CREATE TABLE \"Auftraege\" (" + string.Join(", ", spalten.Select(s =>
                    $"\"{s.Name}\" TEXT{(s.NichtNull ? " NOT NULL" : "")}{(s.Schluessel ? " PRIMARY KEY" : "")}")) + ");" +
                "CREATE INDEX \"IX_Auftraege_Status\" ON \"Auftraege\" (\"Status\");" +
                "INSERT INTO \"Auftraege\" (" + string.Join(", ", werte.Keys.Select(k => $"\"{k}\"")) + ") VALUES (" +
                string.Join(", ", werte.Values.Select(w => $"'{w}'")) + ");";
            befehl.ExecuteNonQuery();
        }

        var ergebnis = StartAblauf.StandardVorbereitung().Vorbereiten(ordner.Datei);

        Assert.Equal(DatenbankFall.Uebernommen, ergebnis.Fall);
        Assert.Equal(Sollschema.Migrationsstand, ergebnis.AngewendeteMigrationen);
        // Adopting an old file must produce a backup in the backup folder derived from the
        // database path, with a row count per table; here that count is one order.
        var sicherung = Assert.IsType<Sicherung>(ergebnis.Sicherung);
        Assert.True(File.Exists(sicherung.Pfad));
        Assert.Equal(DatenbankSicherung.Sicherungsordner(ordner.Datei), Path.GetDirectoryName(sicherung.Pfad));
        Assert.Equal(1, sicherung.Zeilen["Auftraege"]);
        // Outside Windows the backup folder must be accessible to its owner only.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute,
                File.GetUnixFileMode(Path.GetDirectoryName(sicherung.Pfad)!));

        using var dienste = ordner.Dienste();
        var auftrag = await dienste.GetRequiredService<IAuftragRepository>().LadenAsync(id);
        Assert.Equal("Heizung fällt aus", auftrag.Anliegen);
        Assert.Equal("Erika Muster", auftrag.Kunde.Name);
    }

    /// <summary>
    /// The four cases are a database with an unrelated table, a migration history holding a
    /// migration the program does not know, a text file, and a zero-byte file. The zero-byte file
    /// is expected to count as unusable rather than as a new database.
    /// </summary>
    [Theory]
    [InlineData("fremd", DatenbankFehlerart.Schemafremd)]
    [InlineData("neuer", DatenbankFehlerart.UnbekannterVerlauf)]
    [InlineData("kaputt", DatenbankFehlerart.Unbrauchbar)]
    [InlineData("leer", DatenbankFehlerart.Unbrauchbar)]
    public void Fremde_oder_beschaedigte_Datei_wird_abgewiesen_und_nicht_veraendert(string art, DatenbankFehlerart erwartet)
    {
        using var ordner = new DatenOrdner();
        switch (art)
        {
            case "kaputt":
                File.WriteAllText(ordner.Datei, "Dies ist keine SQLite-Datenbank, sondern nur Text.");
                break;
            case "leer":
                File.WriteAllBytes(ordner.Datei, []);
                break;
            default:
                using (var verbindung = new SqliteConnection($"Data Source={ordner.Datei};Pooling=False"))
                {
                    verbindung.Open();
                    using var befehl = verbindung.CreateCommand();
                    befehl.CommandText = art == "fremd"
                        ? "CREATE TABLE \"Kunden\" (\"Id\" TEXT PRIMARY KEY, \"Name\" TEXT);"
                        : "CREATE TABLE \"__EFMigrationsHistory\" (\"MigrationId\" TEXT PRIMARY KEY, \"ProductVersion\" TEXT NOT NULL);" +
                          "INSERT INTO \"__EFMigrationsHistory\" VALUES ('29990101000000_Zukunft', '99.0.0');";
                    befehl.ExecuteNonQuery();
                }
                break;
        }
        // The bytes read before preparation are the reference for proving that the file stays
        // untouched.
        var vorher = File.ReadAllBytes(ordner.Datei);

        var fehler = Assert.Throws<DatenbankVorbereitungException>(
            () => StartAblauf.StandardVorbereitung().Vorbereiten(ordner.Datei));

        Assert.Equal(erwartet, fehler.Art);
        Assert.Equal(vorher, File.ReadAllBytes(ordner.Datei));
        // A rejected file must not even leave a backup folder behind.
        Assert.False(Directory.Exists(DatenbankSicherung.Sicherungsordner(ordner.Datei)));
    }
}
