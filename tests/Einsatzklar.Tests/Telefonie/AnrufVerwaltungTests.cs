/*
 * Tests whether AnrufVerwaltung takes a call, based on its acceptance settings. Verwaltung builds
 * the manager from test doubles, a fixed clock of Wednesday 10:00 in Berlin, opening hours of
 * Wednesday 8 to 17, and an in-memory archive. KlingelnAsync rings one call whose audio ends
 * without a word and waits for the manager's latest processing task. A rejected call gets the
 * inactive announcement and leaves nothing behind, while an accepted call ends normally, is hung
 * up and is filed as a telephone case.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Core.Wissen;
using Einsatzklar.Infrastructure.Programm;
using Einsatzklar.Tests.Kern;

namespace Einsatzklar.Tests.Telefonie;

public sealed class AnrufVerwaltungTests
{
    private const string Anrufer = "+491701234567";

    /// <summary>Mittwoch, 9. Dezember 2026, 10:00 Uhr in Berlin.</summary>
    private static readonly FesteZeit Mittwochvormittag = new(new DateTimeOffset(2026, 12, 9, 9, 0, 0, TimeSpan.Zero));

    /// <summary>
    /// The tests share these two objects with Verwaltung, so they can inspect the announcements,
    /// the hang-ups and the filed cases afterwards.
    /// </summary>
    private readonly TelefonieAttrappe _telefonie = new();
    private readonly SpeicherAblage _ablage = new();

    private AnrufVerwaltung Verwaltung(AnnahmeEinstellungen annahme)
    {
        var wissen = new Betriebswissen();
        // Only a Wednesday window exists, so the fixed Wednesday-morning time always lies inside
        // opening hours.
        wissen.Oeffnungszeiten.Fenster.Add(new Oeffnungsfenster { Wochentag = DayOfWeek.Wednesday, Beginn = new(8, 0), Ende = new(17, 0) });
        var sprache = new SpracheAttrappe();
        // One SpracheAttrappe serves as both recognizer and synthesizer.
        return new AnrufVerwaltung(_telefonie, new LlmAttrappe(), sprache, sprache, new Betrieb { Name = "Sanitär Muster" },
            new AnrufEinstellungen(), zeit: Mittwochvormittag, auftraege: new AuftragsVerwaltung(_ablage, new GesperrtesCrm()),
            annahme: annahme, wissen: new WissensVerwaltung(new WissensAblageAttrappe(wissen)));
    }

    /// <summary>Ein Anruf, dessen Tonstrom ohne ein Wort endet; die Leitung bleibt offen.</summary>
    private static async Task KlingelnAsync(AnrufVerwaltung verwaltung, TelefonieAttrappe telefonie)
    {
        var leitung = new StilleLeitung();
        // The call's own completion task never finishes, so the call can only end through its
        // silent audio stream.
        telefonie.Klingeln(new TelefonAnruf("CA1", Anrufer, AnrufRichtung.Eingehend, leitung, leitung, new TaskCompletionSource().Task));
        // Klingeln raises the event synchronously, so LetzteBearbeitung is read after the manager
        // has picked up the call. The timeout makes a hung call fail the test.
        await verwaltung.LetzteBearbeitung!.WaitAsync(TimeSpan.FromSeconds(8));
    }

    [Theory]
    [InlineData(false, Annahmeart.ImmerAktiv)]                  // Assistent ausgeschaltet
    [InlineData(true, Annahmeart.AusserhalbOeffnungszeiten)]    // Anruf während der Öffnungszeit
    public async Task Nicht_angenommener_Anruf_hoert_die_Ansage_und_wird_nicht_abgelegt(bool aktiv, Annahmeart art)
    {
        using var verwaltung = Verwaltung(new AnnahmeEinstellungen { AssistentAktiv = aktiv, Annahmeart = art });

        await KlingelnAsync(verwaltung, _telefonie);

        // Exactly one announcement, the inactive one, is made for CA1, whether the assistant is
        // off or the call falls within opening hours.
        Assert.Equal([("CA1", AnnahmeRegel.InaktivAnsage)], _telefonie.Ansagen);
        Assert.Single(verwaltung.InaktivAbgewieseneAnrufe);
        Assert.Empty(verwaltung.Anrufe);
        Assert.Empty(await _ablage.ListeAsync());
    }

    /// <summary>Das Gespräch endet mit dem Tonstrom; danach wird aufgelegt und der Vorgang abgelegt.
    /// Braucht SprachGespraech.AusfuehrenAsync (mit dem Platzhalter endet der Anruf mit Fehler).</summary>
    [Fact]
    public async Task Angenommener_Anruf_endet_und_legt_den_Vorgang_ab()
    {
        using var verwaltung = Verwaltung(new AnnahmeEinstellungen { AssistentAktiv = true, Annahmeart = Annahmeart.ImmerAktiv });

        await KlingelnAsync(verwaltung, _telefonie);

        var eintrag = Assert.Single(verwaltung.Anrufe);
        // The call ends with status Beendet and no recorded error.
        Assert.Equal((AnrufStatus.Beendet, null), (eintrag.Status, eintrag.Fehler));
        Assert.Equal(["CA1"], _telefonie.Aufgelegt);
        Assert.Empty(_telefonie.Ansagen);
        var vorgang = Assert.Single(await _ablage.ListeAsync());
        // The filed case keeps the telephone channel and the caller's number as the customer's
        // phone number.
        Assert.Equal((Kanal.Telefon, Anrufer), (vorgang.Kanal, vorgang.Kunde.Telefonnummer));
    }
}
