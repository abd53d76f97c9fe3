/*
 * Tests the production migration mode. A database at an old migration state is backed up and
 * migrated, and a second run finds it current and makes no backup. Path checks reject mismatched
 * or missing files without creating or altering any file. The switch parser accepts only a single
 * absolute path.
 */
using Einsatzklar.Infrastructure.Daten;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Einsatzklar.Tests.Programm;

public sealed class ProduktivMigrationTests
{
    [Fact]
    public async Task Alte_produktive_Datenbank_wird_gesichert_und_migriert()
    {
        using var ordner = new TestOrdner();
        // Bounds the setup migration to 30 seconds so a hang fails the test.
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var datei = Path.Combine(ordner.Pfad, "einsatzklar.db");
        // Migrates only up to the named baseline, which yields an old database. With Pooling=False
        // no pooled connection keeps the file open after the context is disposed.
        await using (var kontext = new EinsatzklarDbContext(new DbContextOptionsBuilder<EinsatzklarDbContext>()
                         .UseSqlite($"Data Source={datei};Pooling=False").Options))
            await kontext.GetService<IMigrator>().MigrateAsync("20261010160434_Baseline", zeit.Token);

        // So wie App: Pfade prüfen, dann mit der Umstellungsvorbereitung ausführen.
        var geprueft = ProduktivMigration.Pruefen(datei, datei, datei);
        // Runs with the checked path and the preparation delegate, as the start path does.
        var ergebnis = ProduktivMigration.Ausfuehren(geprueft, StartAblauf.UmstellungsVorbereitung().Vorbereiten);

        Assert.Equal(DatenbankFall.Migriert, ergebnis.Fall);
        Assert.True(File.Exists(ergebnis.Sicherung));
        // The backup lands in the folder given by DatenbankSicherung.Sicherungsordner for this
        // database.
        Assert.Equal(DatenbankSicherung.Sicherungsordner(datei), Path.GetDirectoryName(ergebnis.Sicherung));
        Assert.Contains(ergebnis.Sicherung!, ProduktivMigration.Meldung(ergebnis));

        // A second run on the migrated file must find it current and create no backup.
        var nochmal = ProduktivMigration.Ausfuehren(geprueft, StartAblauf.UmstellungsVorbereitung().Vorbereiten);
        Assert.Equal(DatenbankFall.Aktuell, nochmal.Fall);
        Assert.Null(nochmal.Sicherung);
    }

    [Fact]
    public void Migration_wird_abgelehnt_wenn_Pfade_abweichen_oder_die_Datei_fehlt()
    {
        using var ordner = new TestOrdner();
        var datei = Path.Combine(ordner.Pfad, "einsatzklar.db");
        // The file holds plain text, not a database, so any attempt to migrate it would alter or
        // break it.
        File.WriteAllText(datei, "produktive Datenbank");
        var vorher = File.ReadAllBytes(datei);
        var andere = Path.Combine(ordner.Unterordner("andere"), "einsatzklar.db");

        // Each of these calls differs in at least one path or names a file that does not exist,
        // and each must throw.
        Assert.Throws<ProduktivMigrationException>(() => ProduktivMigration.Pruefen(datei, andere, datei));
        Assert.Throws<ProduktivMigrationException>(() => ProduktivMigration.Pruefen(datei, datei, andere));
        Assert.Throws<ProduktivMigrationException>(() => ProduktivMigration.Pruefen(andere, andere, andere));
        Assert.Throws<ProduktivMigrationException>(
            () => ProduktivMigration.Ausfuehren(andere, StartAblauf.UmstellungsVorbereitung().Vorbereiten));
        // The rejections must neither create the other file nor change the existing one.
        Assert.False(File.Exists(andere));
        Assert.Equal(vorher, File.ReadAllBytes(datei));
    }

    [Fact]
    public void Migrationsschalter_liefert_den_Pfad_und_lehnt_fehlenden_relativen_oder_doppelten_Pfad_ab()
    {
        var datei = Path.Combine(Path.GetTempPath(), "einsatzklar.db");

        // A different switch yields null rather than an error.
        Assert.Null(ProduktivMigration.ErwarteterPfad(["--abnahme", Path.GetTempPath()]));
        // Both the separate-value form and the "=value" form are accepted.
        Assert.Equal(datei, ProduktivMigration.ErwarteterPfad(["--produktiv-migration", datei]));
        Assert.Equal(datei, ProduktivMigration.ErwarteterPfad([$"--produktiv-migration={datei}"]));
        // Rejected: missing value, a value that is itself a switch, a relative path, and the
        // switch given twice.
        string[][] falsch =
        [
            ["--produktiv-migration"],
            ["--produktiv-migration", "--abnahme"],
            ["--produktiv-migration", "einsatzklar.db"],
            ["--produktiv-migration", datei, "--produktiv-migration", datei],
        ];
        foreach (var argumente in falsch)
            Assert.Throws<ProduktivMigrationException>(() => ProduktivMigration.ErwarteterPfad(argumente));
    }
}
