/*
 * Exercises the SQLite-backed stores end to end against a real database file in a throwaway
 * folder: orders, branch templates, knowledge and opening hours, the separate test-mode database,
 * and the background job that deletes old conversation histories. Each test prepares the file the
 * way program start does, then resolves services from a provider wired as in normal operation.
 * Tests that build a second provider on the same folder act as a restart, so they only pass if the
 * state lives in the file and not in memory. The last test skips preparation so that the cleanup
 * job runs into an error.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Testmodus;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Core.Wissen;
using Einsatzklar.Infrastructure.Daten;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Tests.Daten;

public sealed class AblagenTests
{
    /// <summary>
    /// Builds an unsaved order with one captured field. The channel can be switched to the test
    /// chat for the test-mode case, and the history text is what the cleanup test later expects to
    /// vanish or survive.
    /// </summary>
    private static Auftrag NeuerAuftrag(Kanal kanal = Kanal.Telefon, string verlauf = "Anrufer: Hallo") => new()
    {
        Kunde = new Kunde { Name = "Max Beispiel", Telefonnummer = "+491701234567", Adresse = "Hauptstr. 1, Köln" },
        Anliegen = "Wasserhahn tropft",
        Gewerk = "SHK",
        Dringlichkeit = Dringlichkeit.Dringend,
        Kanal = kanal,
        Zusammenfassung = "Tropfender Wasserhahn in der Küche",
        Gespraechsverlauf = verlauf,
        Aufgabe = "shk_auftrag",
        Felder = [new VorgangFeld { Schluessel = "anliegen", Bezeichnung = "Anliegen", Typ = FeldTyp.Text, Wert = "Wasserhahn tropft", Reihenfolge = 1 }],
    };

    [Fact]
    public async Task Vorgang_wird_gespeichert_gelistet_bearbeitet_und_geloescht()
    {
        using var ordner = new DatenOrdner().Vorbereitet();
        using var dienste = ordner.Dienste();
        var ablage = dienste.GetRequiredService<IAuftragRepository>();
        var auftrag = NeuerAuftrag();

        await ablage.SpeichernAsync(auftrag);
        // A freshly saved order must show up under the to-review status, and exactly once.
        var geladen = Assert.Single(await ablage.ListeAsync(AuftragStatus.ZuPruefen));
        // Identity, conversation id and creation time must survive the round trip unchanged;
        // comparing tuples checks all three in one assertion.
        Assert.Equal((auftrag.Id, auftrag.GespraechId, auftrag.ErstelltAm), (geladen.Id, geladen.GespraechId, geladen.ErstelltAm));
        Assert.Equal(("Max Beispiel", "+491701234567", "Hauptstr. 1, Köln"), (geladen.Kunde.Name, geladen.Kunde.Telefonnummer, geladen.Kunde.Adresse));
        Assert.Equal((Kanal.Telefon, Dringlichkeit.Dringend, "SHK", "shk_auftrag"), (geladen.Kanal, geladen.Dringlichkeit, geladen.Gewerk, geladen.Aufgabe));
        Assert.Equal("Anrufer: Hallo", geladen.Gespraechsverlauf);
        var feld = Assert.Single(geladen.Felder);
        Assert.Equal(("anliegen", "Wasserhahn tropft"), (feld.Schluessel, feld.Wert));

        // The loaded copy is edited, released and saved under the same Id, which must update the
        // stored row. Afterwards nothing is left to review, and a direct load shows the new status
        // and text.
        geladen.Anliegen = "Wasserhahn und Spülkasten";
        geladen.Freigeben(DateTimeOffset.Now);
        await ablage.SpeichernAsync(geladen);
        Assert.Empty(await ablage.ListeAsync(AuftragStatus.ZuPruefen));
        var bearbeitet = await ablage.LadenAsync(auftrag.Id);
        Assert.Equal((AuftragStatus.Freigegeben, "Wasserhahn und Spülkasten"), (bearbeitet.Status, bearbeitet.Anliegen));

        // Listing without a status returns every order, so an empty list proves the delete removed
        // it.
        await ablage.LoeschenAsync(auftrag.Id);
        Assert.Empty(await ablage.ListeAsync());
    }

    [Fact]
    public async Task Gewaehlte_Branche_ist_nach_Neustart_die_aktive()
    {
        using var ordner = new DatenOrdner().Vorbereitet();
        string eigene;
        // The first provider is disposed before the second one is built, which acts as a restart;
        // the active branch must then come from the file.
        using (var dienste = ordner.Dienste())
        {
            var branchen = dienste.GetRequiredService<BranchenVerwaltung>();
            var branche = await branchen.EigeneBrancheNeuAsync("Schlüsseldienst Meyer");
            eigene = branche.Schluessel;
            await branchen.SpeichernAsync(branche, waehlen: true);
            // Eine weitere, nicht gewählte Branche ändert die Auswahl nicht.
            await branchen.SpeichernAsync(Standardvorlagen.Finden(Standardvorlagen.Immobilienverwaltung)!, waehlen: false);
        }

        using (var dienste = ordner.Dienste())
        {
            var branchen = dienste.GetRequiredService<BranchenVerwaltung>();
            var aktiv = await branchen.AktiveAsync();
            Assert.Equal((eigene, "Schlüsseldienst Meyer"), (aktiv.Schluessel, aktiv.Name));
            // A newly created own branch starts with exactly one task, the catch-all task.
            Assert.Equal(Standardvorlagen.Auffangaufgabe, Assert.Single(aktiv.Aufgaben).Schluessel);

            // Selecting the other branch switches the active one. That branch was already saved
            // once above, so a count of two shows that saving the same key again replaces the
            // entry rather than adding one.
            await branchen.SpeichernAsync(Standardvorlagen.Finden(Standardvorlagen.Immobilienverwaltung)!, waehlen: true);
            Assert.Equal(Standardvorlagen.Immobilienverwaltung, (await branchen.AktiveAsync()).Schluessel);
            Assert.Equal(2, (await branchen.GespeicherteAsync()).Count);
        }
    }

    [Fact]
    public async Task Wissen_und_Oeffnungszeiten_werden_gespeichert_und_ersetzt()
    {
        using var ordner = new DatenOrdner().Vorbereitet();
        using (var dienste = ordner.Dienste())
        {
            var wissen = dienste.GetRequiredService<WissensVerwaltung>();
            await wissen.EintraegeSpeichernAsync(
            [
                new Wissenseintrag { Art = WissensArt.Frage, Titel = "Kommen Sie am Wochenende?", Inhalt = "Nur im Notdienst." },
                new Wissenseintrag { Art = WissensArt.Leistung, Titel = "Heizungswartung" },
            ]);
            // The two Monday windows are given afternoon first, yet the text below lists them
            // morning first, so the rendered hours are sorted by start time.
            await wissen.OeffnungszeitenSpeichernAsync(new Oeffnungszeiten
            {
                Fenster =
                [
                    new Oeffnungsfenster { Wochentag = DayOfWeek.Monday, Beginn = new(13, 0), Ende = new(17, 30) },
                    new Oeffnungsfenster { Wochentag = DayOfWeek.Monday, Beginn = new(8, 0), Ende = new(12, 0) },
                ],
                Schliesszeiten = [new Schliesszeit { Von = new(2026, 12, 24), Bis = new(2026, 12, 26), Bezeichnung = "Weihnachten" }],
            });
        }

        using (var dienste = ordner.Dienste())
        {
            var wissen = dienste.GetRequiredService<WissensVerwaltung>();
            var stand = await wissen.LadenAsync();
            // Entries come back in the order they were saved.
            Assert.Equal(["Kommen Sie am Wochenende?", "Heizungswartung"], stand.Eintraege.Select(e => e.Titel));
            Assert.Equal((WissensArt.Frage, "Nur im Notdienst."), (stand.Eintraege[0].Art, stand.Eintraege[0].Inhalt));
            // Days without any window are named as closed, and the closures follow after the
            // weekly plan.
            Assert.Equal("Mo 08:00–12:00 und 13:00–17:30; Di geschlossen; Mi geschlossen; Do geschlossen; Fr geschlossen; " +
                "Sa geschlossen; So geschlossen. Geschlossen: 24.12.2026 bis 26.12.2026 (Weihnachten)", stand.Oeffnungszeiten.Text());

            // Saving is a full replacement, not a merge: one new entry leaves exactly one entry,
            // and an empty hours object clears both the windows and the closures.
            await wissen.EintraegeSpeichernAsync([new Wissenseintrag { Art = WissensArt.Information, Titel = "Neu" }]);
            await wissen.OeffnungszeitenSpeichernAsync(new Oeffnungszeiten());
            stand = await wissen.LadenAsync();
            Assert.Equal("Neu", Assert.Single(stand.Eintraege).Titel);
            Assert.False(stand.Oeffnungszeiten.IstErfasst);
            Assert.Empty(stand.Oeffnungszeiten.Schliesszeiten);
        }
    }

    [Fact]
    public async Task Testvorgang_landet_nur_in_der_Testdatenbank()
    {
        using var ordner = new DatenOrdner().Vorbereitet();
        using var dienste = ordner.Dienste();
        var tests = dienste.GetRequiredService<TestVorgangsVerwaltung>();
        var testvorgang = NeuerAuftrag(Kanal.TestChat);

        // An order from the test chat channel is accepted; a telephone order is refused with an
        // exception and never stored.
        await tests.AblegenAsync(testvorgang);
        await Assert.ThrowsAsync<InvalidOperationException>(() => tests.AblegenAsync(NeuerAuftrag(Kanal.Telefon)));

        Assert.Equal(testvorgang.Id, Assert.Single(await tests.ListeAsync()).Id);
        // The main repository stays empty, and the test database lives in its own file whose path
        // is derived from the main database file.
        Assert.Empty(await dienste.GetRequiredService<IAuftragRepository>().ListeAsync());
        Assert.True(File.Exists(TestDatenbank.PfadFuer(ordner.Datei)));
    }

    [Fact]
    public async Task Bereinigung_loescht_Verlaeufe_nach_der_Frist_und_behaelt_juengere()
    {
        using var ordner = new DatenOrdner().Vorbereitet();
        using var dienste = ordner.Dienste();
        // The timeout bounds the polling loop below, so a cleanup that never runs fails the test
        // instead of hanging it.
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var ablage = dienste.GetRequiredService<IAuftragRepository>();
        // The two orders straddle the retention limit by one day on each side; with a setting of
        // 30, one was completed 31 days ago and the other 29 days ago.
        var tage = dienste.GetRequiredService<AuftragsEinstellungen>().VerlaufAufbewahrungTage;
        // Releases and then completes an order, with both steps backdated by the given number of
        // days.
        Auftrag Erledigt(int vorTagen)
        {
            var auftrag = NeuerAuftrag();
            auftrag.Freigeben(DateTimeOffset.Now.AddDays(-vorTagen));
            auftrag.Erledigen(DateTimeOffset.Now.AddDays(-vorTagen));
            return auftrag;
        }
        var alt = Erledigt(tage + 1);
        var jung = Erledigt(tage - 1);
        await ablage.SpeichernAsync(alt);
        await ablage.SpeichernAsync(jung);
        // Loaded while the history is still present; this copy is saved again once the cleanup has
        // run.
        var vorDerBereinigung = await ablage.LadenAsync(alt.Id);

        // ActivatorUtilities constructs the hosted service and fills its constructor parameters
        // from the provider.
        using var dienst = ActivatorUtilities.CreateInstance<VerlaeufeBereinigen>(dienste);
        await dienst.StartAsync(zeit.Token);
        // The service works in the background after StartAsync, so the test polls every 50 ms
        // until the old order's history is gone.
        while ((await ablage.LadenAsync(alt.Id, zeit.Token)).Gespraechsverlauf is not null)
            await Task.Delay(50, zeit.Token);
        await dienst.StopAsync(zeit.Token);

        // Besides clearing the history, the cleanup records when it did so.
        Assert.NotNull((await ablage.LadenAsync(alt.Id)).VerlaufGeloeschtAm);
        // Eine vor der Bereinigung geladene Fassung bringt den gelöschten Verlauf nicht zurück.
        await ablage.SpeichernAsync(vorDerBereinigung!);
        Assert.Null((await ablage.LadenAsync(alt.Id)).Gespraechsverlauf);
        // The younger order keeps its history.
        Assert.Equal("Anrufer: Hallo", (await ablage.LadenAsync(jung.Id)).Gespraechsverlauf);
    }

    [Fact]
    public async Task Bereinigung_protokolliert_Fehler_und_laeuft_weiter()
    {
        // Datenbank nicht vorbereitet: die Bereinigung scheitert an der fehlenden Tabelle.
        using var ordner = new DatenOrdner();
        using var dienste = ordner.Dienste();
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var protokoll = new Protokoll();

        // The service is built by hand so that it logs into the capturing logger below.
        using var dienst = new VerlaeufeBereinigen(dienste.GetRequiredService<AuftragsVerwaltung>(), protokoll);
        await dienst.StartAsync(zeit.Token);
        // Waits for the first error-level log entry, bounded by the timeout.
        await protokoll.Fehler.Task.WaitAsync(zeit.Token);

        // The background task must still be running after it logged the failure, so an error does
        // not end the loop.
        Assert.False(dienst.ExecuteTask!.IsCompleted);
        await dienst.StopAsync(zeit.Token);
    }

    /// <summary>
    /// Logger that completes Fehler on the first error-level entry. TrySetResult keeps later errors
    /// from throwing, and asynchronous continuations keep the waiting test from resuming inside the
    /// service's logging call.
    /// </summary>
    private sealed class Protokoll : ILogger<VerlaeufeBereinigen>
    {
        public TaskCompletionSource Fehler { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (logLevel == LogLevel.Error) Fehler.TrySetResult();
        }
    }
}
