/*
 * Checks that AbnahmeKopie copies a prepared production database into a checked acceptance folder,
 * leaves the source byte-for-byte unchanged and leaves no temporary file behind. It also checks
 * that the copy counts as current when later started with --abnahme, and that it refuses to
 * overwrite an existing copy or to copy a missing source.
 */
using Einsatzklar.Infrastructure.Daten;
using Einsatzklar.Infrastructure.Programm;

namespace Einsatzklar.Tests.Programm;

public sealed class AbnahmeKopieTests
{
    [Fact]
    public void Kopie_der_produktiven_Datenbank_traegt_die_Abnahme_und_ueberschreibt_keine_vorhandene()
    {
        using var ordner = new TestOrdner();
        var produktiv = ordner.Unterordner("produktiv");
        var quelle = Path.Combine(produktiv, "einsatzklar.db");
        // Creates a real, fully prepared database at the source path.
        StartAblauf.StandardVorbereitung().Vorbereiten(quelle);
        var vorher = File.ReadAllBytes(quelle);

        // --abnahme-kopie: Ziel prüfen wie App, dann kopieren.
        var ziel = Abnahmemodus.Pruefen(ordner.Unterordner("abnahme"), [produktiv]);
        var zeilen = AbnahmeKopie.Erstellen(quelle, ziel);

        // Erstellen returns row counts per table; the migration history must hold one row per
        // entry in Sollschema.Migrationsstand.
        Assert.Equal(Sollschema.Migrationsstand.Count, zeilen["__EFMigrationsHistory"]);
        Assert.Equal(vorher, File.ReadAllBytes(quelle));
        // No temporary file may remain next to the target after copying.
        Assert.False(File.Exists(ziel.DatenbankDatei + ".tmp"));
        // --abnahme startet danach auf der Kopie, die als aktuell gilt.
        var abnahme = Abnahmemodus.AusArgumenten(["--abnahme", ziel.Ordner], [produktiv])!;
        Assert.Equal(DatenbankFall.Aktuell, StartAblauf.StandardVorbereitung().Vorbereiten(abnahme.DatenbankDatei).Fall);

        // A second copy into the same target is refused because a database is already there.
        var zweite = Assert.Throws<AbnahmeKonfigurationException>(() => AbnahmeKopie.Erstellen(quelle, ziel));
        Assert.Contains("bereits eine Datenbank", zweite.Message);
        // A fresh, empty target is used so that only the missing source can cause the refusal.
        Assert.Throws<AbnahmeKonfigurationException>(
            () => AbnahmeKopie.Erstellen(Path.Combine(produktiv, "fehlt.db"), Abnahmemodus.Pruefen(ordner.Unterordner("leer"), [produktiv])));
    }
}
