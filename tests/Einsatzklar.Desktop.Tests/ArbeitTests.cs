/*
 * Drives the work pages inside a Seitenumgebung: each test seeds data through the real services,
 * renders a page, clicks buttons found by their visible text and then checks both the markup and
 * the stored state read back through the same services. List rows are read from tr.klickbar, and
 * filter buttons are matched by their label prefix. Waits use WaitForAssertion with the shared
 * Frist because the pages load their data after the first render. The call test swaps telephony,
 * recognition and speech output for the doubles from Attrappen and queues the model's reply
 * beforehand.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Core.Testmodus;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Desktop.Pages;
using Einsatzklar.Infrastructure.Daten;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Einsatzklar.Desktop.Tests;

/// <summary>Die Seiten der täglichen Arbeit: Vorgänge, Anrufe, Test-Chat und Testvorgänge.</summary>
public class ArbeitTests
{
    /// <summary>
    /// Ten-second limit taken from Seitenumgebung, so every page test waits equally long.
    /// </summary>
    private static readonly TimeSpan Frist = Seitenumgebung.Frist;

    /// <summary>
    /// Unsaved telephone order in which only the customer name varies, so tests tell rows apart by
    /// customer.
    /// </summary>
    private static Auftrag Vorgang(string kunde) => new()
    {
        Kunde = new Kunde { Name = kunde }, Anliegen = "Heizung ausgefallen", Kanal = Kanal.Telefon,
        Gespraechsverlauf = "Anrufer: Die Heizung ist aus."
    };

    /// <summary>
    /// Customer names of the visible rows in display order; relies on the customer sitting in the
    /// second cell (index 1), so a change in column order breaks every list assertion here.
    /// </summary>
    private static List<string> Kunden(IRenderedComponent<Auftraege> seite) =>
        seite.FindAll("tr.klickbar").Select(z => z.Children[1].TextContent).ToList();

    /// <summary>
    /// Requires the label to start with the view name followed by " (", so a name such as "Frei"
    /// cannot match the "Freigegeben (" button by prefix alone.
    /// </summary>
    private static Task Filtern(IRenderedComponent<Auftraege> seite, string ansicht) =>
        seite.FindAll(".filter button").First(b => b.TextContent.StartsWith(ansicht + " (")).ClickAsync(new());

    /// <summary>
    /// Matches the customer cell exactly; First throws if no row carries that name.
    /// </summary>
    private static Task Waehlen(IRenderedComponent<Auftraege> seite, string kunde) =>
        seite.FindAll("tr.klickbar").First(z => z.Children[1].TextContent == kunde).ClickAsync(new());

    [Fact]
    public async Task Vorgaenge_freigeben_zeigt_ihn_unter_Freigegeben_und_erledigen_unter_Erledigt()
    {
        await using var s = new Seitenumgebung();
        var verwaltung = s.Dienst<AuftragsVerwaltung>();
        var anna = Vorgang("Anna Muster");
        await verwaltung.AblegenAsync(anna);
        await verwaltung.AblegenAsync(Vorgang("Bernd Beispiel"));
        var seite = s.Render<Auftraege>();
        // Waits until both seeded orders are listed, since the list fills after the first render.
        seite.WaitForAssertion(() => Assert.Equal(2, Kunden(seite).Count), Frist);

        await Waehlen(seite, "Anna Muster");
        await seite.Knopf("Freigeben und weitergeben").ClickAsync(new());
        // Checks storage, not only the screen, by reloading the order by its Id.
        Assert.Equal(AuftragStatus.Freigegeben, (await verwaltung.LadenAsync(anna.Id)).Status);
        // The released order leaves the view shown at start, leaving only Bernd.
        Assert.Equal(["Bernd Beispiel"], Kunden(seite));
        await Filtern(seite, "Freigegeben");
        Assert.Equal(["Anna Muster"], Kunden(seite));

        // Knopf compares the whole trimmed label, so this hits the action button "Erledigt" and
        // not the filter button whose label continues with " (".
        await seite.Knopf("Erledigt").ClickAsync(new());
        Assert.Equal(AuftragStatus.Erledigt, (await verwaltung.LadenAsync(anna.Id)).Status);
        await Filtern(seite, "Erledigt");
        Assert.Equal(["Anna Muster"], Kunden(seite));
    }

    [Fact]
    public async Task Vorgaenge_loeschen_entfernt_den_Vorgang_nach_Rueckfrage()
    {
        await using var s = new Seitenumgebung();
        var verwaltung = s.Dienst<AuftragsVerwaltung>();
        await verwaltung.AblegenAsync(Vorgang("Anna Muster"));
        await verwaltung.AblegenAsync(Vorgang("Bernd Beispiel"));
        var seite = s.Render<Auftraege>();
        seite.WaitForAssertion(() => Assert.Equal(2, Kunden(seite).Count), Frist);

        await Waehlen(seite, "Bernd Beispiel");
        // Deleting takes two clicks in this order: the delete button opens the confirmation, the
        // second button confirms.
        await seite.Knopf("Vorgang löschen").ClickAsync(new());
        await seite.Knopf("Ja, endgültig löschen").ClickAsync(new());

        Assert.Equal(["Anna Muster"], Kunden(seite));
        // Storage must hold exactly one order, and it must be Anna's.
        Assert.Equal("Anna Muster", Assert.Single(await verwaltung.ListeAsync()).Kunde.Name);
    }

    [Fact]
    public async Task Anrufe_zeigt_das_Gespraech_eines_laufenden_Anrufs()
    {
        await using var s = new Seitenumgebung();
        var leitung = new Telefonleitung();
        var anrufer = new Spracherkennung();
        // Registered before Render so the hand-built AnrufVerwaltung receives these doubles; the
        // same Spracherkennung is also the call's audio input, and Sagt feeds its recognition
        // loop.
        s.Services.AddSingleton<ITelephony>(leitung);
        s.Services.AddSingleton<ISpeechToText>(anrufer);
        s.Services.AddSingleton<ITextToSpeech>(new Sprachausgabe());
        // Queued before the call starts; the scripted model hands out replies in order.
        s.Llm.Antwortet("Seit wann ist die Heizung kalt?");
        var seite = s.Render<Anrufe>();

        // The call stays open until this source completes; completing it stands for the caller
        // hanging up.
        var aufgelegt = new TaskCompletionSource();
        leitung.Anrufen(new TelefonAnruf("CA1", "+4917012345678", AnrufRichtung.Eingehend, anrufer, new Lautsprecher(), aufgelegt.Task));
        // Waits for the "Hört zu" state so the utterance is sent while the page shows the call
        // listening.
        seite.WaitForAssertion(() => Assert.Equal("Hört zu", seite.Find(".zustand").TextContent), Frist);
        anrufer.Sagt("Meine Heizung ist kalt.");

        seite.WaitForAssertion(() =>
        {
            var verlauf = seite.Find(".verlauf").TextContent;
            Assert.Contains("Meine Heizung ist kalt.", verlauf);
            Assert.Contains("Seit wann ist die Heizung kalt?", verlauf);
        }, Frist);
        Assert.Equal(AnrufStatus.Laeuft, s.Dienst<AnrufVerwaltung>().Anrufe[0].Status);

        aufgelegt.SetResult();
        // The ! asserts a processing task exists; WaitAsync throws TimeoutException if it outlasts
        // the Frist.
        await s.Dienst<AnrufVerwaltung>().LetzteBearbeitung!.WaitAsync(Frist);
        seite.WaitForAssertion(() => Assert.Equal("Beendet", seite.Find(".zustand").TextContent), Frist);
    }

    [Fact]
    public async Task TestChat_zeigt_die_Antwort_und_legt_den_Vorgang_in_der_Test_Datenbank_ab()
    {
        await using var s = new Seitenumgebung();
        s.Llm.Antwortet("Worum geht es genau?");
        // Second reply carries two tool calls whose anonymous argument objects Sprachmodell
        // serialises to JSON.
        s.Llm.Antwortet("Ich gebe das an den Betrieb weiter.",
            ("AnliegenAufnehmen", new { aufgabe = Standardvorlagen.Auffangaufgabe, beschreibung = "Rückruf wegen Heizungswartung", nummer = 0, dringlichkeit = "", dringlichkeit_begruendung = "" }),
            ("Weiterleiten", new { grund = "Rückrufbitte", notfall = false, anliegen = 1 }));
        var seite = s.Render<TestChat>();
        await seite.Knopf("Testgespräch starten").ClickAsync(new());

        // Sets the input through a change event, then presses Senden.
        async Task Schreiben(string text)
        {
            await seite.Find("input[type=text]").InputAsync(new ChangeEventArgs { Value = text });
            await seite.Knopf("Senden").ClickAsync(new());
        }
        await Schreiben("Ich hätte gern einen Rückruf.");
        seite.WaitForAssertion(() => Assert.Contains("Worum geht es genau?", seite.Find(".verlauf").TextContent), Frist);
        await Schreiben("Es geht um die Wartung meiner Heizung.");

        // The second message draws the second reply, whose tool calls lead to the order section
        // showing it as stored.
        seite.WaitForAssertion(() => Assert.Contains("Als Testvorgang abgelegt.", seite.Find("section.vorgang").TextContent), Frist);
        Assert.Contains("Ich gebe das an den Betrieb weiter.", seite.Find(".verlauf").TextContent);
        Assert.Contains("Rückruf wegen Heizungswartung", seite.Find("section.vorgang").TextContent);
        var abgelegt = Assert.Single(await s.Dienst<TestVorgangsVerwaltung>().ListeAsync());
        Assert.Equal(Kanal.TestChat, abgelegt.Kanal);
        // The test database file derived from the main database path now exists, while the regular
        // order list stays empty.
        Assert.True(File.Exists(TestDatenbank.PfadFuer(s.DatenbankDatei)));
        Assert.Empty(await s.Dienst<AuftragsVerwaltung>().ListeAsync());
    }

    [Fact]
    public async Task Testvorgaenge_listet_die_Testvorgaenge_und_loescht_nur_die_Testdaten()
    {
        await using var s = new Seitenumgebung();
        var test = s.Dienst<TestVorgangsVerwaltung>();
        // One test order and one regular order, so the page must show only the former.
        await test.AblegenAsync(new Auftrag { Kunde = new Kunde { Name = "Tina Test" }, Anliegen = "Probeanruf", Kanal = Kanal.TestChat });
        await s.Dienst<AuftragsVerwaltung>().AblegenAsync(Vorgang("Echte Kundin"));
        var seite = s.Render<Testvorgaenge>();
        seite.WaitForAssertion(() => Assert.Contains("Tina Test", seite.Find("table.liste").TextContent), Frist);
        Assert.DoesNotContain("Echte Kundin", seite.Markup);

        // Deleting test data also needs the confirmation click that follows.
        await seite.Knopf("Testdaten löschen").ClickAsync(new());
        await seite.Knopf("Ja, Testdaten löschen").ClickAsync(new());

        // The message counts the deleted test orders, one here.
        Assert.Contains("1 Testvorgänge gelöscht.", seite.Markup);
        Assert.Empty(await test.ListeAsync());
        // The regular order survives deletion of the test data.
        Assert.Single(await s.Dienst<AuftragsVerwaltung>().ListeAsync());
    }
}
