/*
 * Tests how start modes are read from the command line. --abnahme, --abnahme-kopie and
 * --integrationstest each take one absolute, existing folder outside the protected folders. The
 * integration-test mode also reads a configuration file from that folder and keeps a persistent
 * test session with a call limit and a fixed duration. The customer package blocks the
 * integration-test switch in any spelling.
 */
using Einsatzklar.Infrastructure;
using Einsatzklar.Infrastructure.Programm;
using Einsatzklar.Infrastructure.Telefonie;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Einsatzklar.Tests.Programm;

public sealed class StartartenTests
{
    [Fact]
    public void Abnahme_liest_den_Ordner_und_unterscheidet_den_Kopieschalter()
    {
        using var ordner = new TestOrdner();
        var abnahme = ordner.Unterordner("abnahme");

        // The production folder is passed as protected; the acceptance folder lies next to it.
        var konfiguration = Abnahmemodus.AusArgumenten(["--abnahme", abnahme], [ordner.Unterordner("produktiv")]);

        Assert.Equal(abnahme, konfiguration!.Ordner);
        Assert.False(konfiguration.Integrationstest);
        Assert.Equal(Path.Combine(abnahme, "einsatzklar.db"), konfiguration.DatenbankDatei);
        // Without arguments there is no acceptance mode, and that is not an error.
        Assert.Null(Abnahmemodus.AusArgumenten([], []));
        // --abnahme-kopie ist kein --abnahme; stehen beide da, sieht App beide und verweigert den Start.
        string[] nurKopie = ["--abnahme-kopie", abnahme];
        // Wert matches whole switch names, so --abnahme-kopie is not mistaken for --abnahme.
        Assert.Null(Abnahmemodus.Wert(nurKopie, Abnahmemodus.Schalter));
        Assert.Equal(abnahme, Abnahmemodus.Wert(nurKopie, Abnahmemodus.KopieSchalter));
        string[] beide = ["--abnahme-kopie", abnahme, "--abnahme", abnahme];
        Assert.NotNull(Abnahmemodus.Wert(beide, Abnahmemodus.Schalter));
        Assert.NotNull(Abnahmemodus.Wert(beide, Abnahmemodus.KopieSchalter));
    }

    /// <summary>Jeder Modus wird so gelesen wie in App.OnStartup.</summary>
    [Theory]
    [InlineData("--abnahme")]
    [InlineData("--abnahme-kopie")]
    [InlineData("--integrationstest")]
    public void Modus_verweigert_geschuetzten_fehlenden_oder_doppelten_Ordner(string schalter)
    {
        using var ordner = new TestOrdner();
        var produktiv = ordner.Unterordner("produktiv");
        string[] geschuetzt = [produktiv];
        // Reads the arguments the way the start path does for each switch; the copy switch has no
        // reader of its own, so its value goes through Pruefen.
        void Lesen(string[] argumente)
        {
            switch (schalter)
            {
                case "--abnahme": Abnahmemodus.AusArgumenten(argumente, geschuetzt); break;
                case "--integrationstest": Integrationstest.AusArgumenten(argumente, geschuetzt); break;
                default: Abnahmemodus.Pruefen(Abnahmemodus.Wert(argumente, schalter)!, geschuetzt); break;
            }
        }

        // Rejected: the protected folder, a folder inside it, its parent folder, a missing value,
        // a value that is a switch, a nonexistent folder, a relative path, and the switch given
        // twice.
        string[][] falsch =
        [
            [schalter, produktiv],
            [schalter, Path.Combine(produktiv, "innen")],
            [schalter, ordner.Pfad],
            [schalter],
            [schalter, "--weiter"],
            [schalter, Path.Combine(ordner.Pfad, "fehlt")],
            [schalter, "relativ"],
            [schalter, ordner.Unterordner("a"), schalter, ordner.Unterordner("b")],
        ];
        foreach (var argumente in falsch)
            Assert.Throws<AbnahmeKonfigurationException>(() => Lesen(argumente));
    }

    [Fact]
    public void Integrationstest_liest_Testordner_und_Testkonfiguration_und_laesst_sich_verdrahten()
    {
        using var ordner = new TestOrdner();
        var test = ordner.Unterordner("integrationstest");
        var datei = Path.Combine(test, Integrationstest.KonfigurationsDatei);
        // Minimal configuration holding the four keys the test reads back.
        File.WriteAllText(datei, """
            {"BasisUrl": "https://localhost:5181", "AccountSid": "AC00000000000000000000000000000001",
             "Testrufnummer": "+493012345678", "Erlaubnisliste": ["+4917011111111"]}
            """);

        // Returns a nullable pair of acceptance configuration and integration configuration; Value
        // unwraps it.
        var (abnahme, konfiguration) = Integrationstest.AusArgumenten(["--integrationstest", test], [])!.Value;

        Assert.True(abnahme.Integrationstest);
        Assert.Equal(test, abnahme.Ordner);
        Assert.Equal("https://localhost:5181", konfiguration.BasisUrl);
        Assert.Equal("AC00000000000000000000000000000001", konfiguration.AccountSid);
        Assert.Equal("+493012345678", konfiguration.Testrufnummer);
        Assert.Equal(["+4917011111111"], konfiguration.Erlaubnisliste);
        // The integration reader ignores --abnahme and returns null.
        Assert.Null(Integrationstest.AusArgumenten(["--abnahme", test], []));

        // Wie App den Betriebsmodus übergibt; die Testsitzung beginnt im Testordner.
        using var dienste = new ServiceCollection().AddLogging()
            .AddEinsatzklarInfrastructure(new ConfigurationBuilder().Build(),
                new Betriebsmodus(Betriebsart.Integrationstest, abnahme, konfiguration))
            .BuildServiceProvider();
        Assert.False(dienste.GetRequiredService<IntegrationstestZustand>().SitzungAbgelaufen(DateTimeOffset.UtcNow));
        Assert.True(File.Exists(Path.Combine(test, IntegrationstestZustand.SitzungsDatei)));

        // A configuration missing keys is refused, and so is a missing file.
        File.WriteAllText(datei, """{"BasisUrl": "https://localhost:5181"}""");
        Assert.Throws<AbnahmeKonfigurationException>(() => Integrationstest.AusArgumenten(["--integrationstest", test], []));
        File.Delete(datei);
        Assert.Throws<AbnahmeKonfigurationException>(() => Integrationstest.AusArgumenten(["--integrationstest", test], []));
    }

    [Fact]
    public void Testsitzung_zaehlt_Anrufe_dauerhaft_bis_zur_Grenze_und_endet_nach_ihrer_Dauer()
    {
        using var ordner = new TestOrdner();
        // Fixed start instant so session end and call counting can be checked exactly.
        var beginn = new DateTimeOffset(2026, 10, 12, 9, 0, 0, TimeSpan.Zero);
        var zustand = IntegrationstestZustand.Laden(ordner.Pfad, beginn);
        Assert.Equal(beginn + IntegrationstestZustand.Sitzungsdauer, zustand.SitzungsEnde);
        // A call at the start counts, while a call at exactly SitzungsEnde is refused, so the end
        // itself lies outside the session.
        Assert.True(zustand.AnrufZaehlen(beginn));
        Assert.False(zustand.AnrufZaehlen(zustand.SitzungsEnde));

        // Neu geladen bleiben Beginn und gezählte Anrufe; ein späterer Start verlängert nichts.
        var spaeter = beginn.AddHours(1);
        // Loading again later keeps the original start, so the end is not extended.
        var wieder = IntegrationstestZustand.Laden(ordner.Pfad, spaeter);
        Assert.Equal(zustand.SitzungsEnde, wieder.SitzungsEnde);
        // The loop starts at 1 because one call was already counted before reloading. With
        // MaxAnrufe = 3, two more calls succeed and the third one after reload is refused.
        for (var i = 1; i < IntegrationstestZustand.MaxAnrufe; i++)
            Assert.True(wieder.AnrufZaehlen(spaeter));
        Assert.False(wieder.AnrufZaehlen(spaeter));
        // The session expires exactly at SitzungsEnde; one tick earlier it is still running.
        Assert.False(wieder.SitzungAbgelaufen(wieder.SitzungsEnde.AddTicks(-1)));
        Assert.True(wieder.SitzungAbgelaufen(wieder.SitzungsEnde));

        // Eine unklare Sitzungsdatei beendet die Sitzung.
        File.AppendAllText(Path.Combine(ordner.Pfad, IntegrationstestZustand.SitzungsDatei), "unklar\n");
        var unklar = IntegrationstestZustand.Laden(ordner.Pfad, spaeter);
        Assert.True(unklar.SitzungAbgelaufen(spaeter));
        Assert.False(unklar.AnrufZaehlen(spaeter));
    }

    [Fact]
    public void Endkundenpaket_verweigert_den_Integrationstestschalter_und_laesst_die_anderen_Modi_zu()
    {
        // Detection ignores case, surrounding spaces, the "=value" form and the switch's position
        // among the arguments.
        Assert.Equal("--integrationstest", Endkundenpaket.GesperrterSchalter(["--integrationstest", @"C:\Test"]));
        Assert.Equal("--integrationstest", Endkundenpaket.GesperrterSchalter(["--abnahme", @"C:\A", @" --INTEGRATIONSTEST=C:\Test "]));
        Assert.Null(Endkundenpaket.GesperrterSchalter([]));
        Assert.Null(Endkundenpaket.GesperrterSchalter(["--abnahme", @"C:\A"]));
        Assert.Null(Endkundenpaket.GesperrterSchalter(["--abnahme-kopie", @"C:\A"]));
        // The production migration switch stays allowed in the customer package.
        Assert.Null(Endkundenpaket.GesperrterSchalter([ProduktivMigration.Schalter, @"C:\A\einsatzklar.db"]));
    }
}
