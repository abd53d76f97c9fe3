/*
 * Exercises the speech conversation through the Gespraechsaufbau harness, which exposes a fake
 * model, speaker, recognizer and dialog. Each test starts the call, feeds caller transcripts with
 * Sagen, waits until a counter or state on the conversation reaches a target value, asserts on
 * what was played and what the model received, and then hangs up. The cases cover the greeting, an
 * answer being withdrawn when the caller keeps talking, a caller interrupting playback,
 * gas-emergency safety sentences, and the two ways of ending. They also check that a recognizer
 * error surfaces unwrapped.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Sprache;

namespace Einsatzklar.Tests.Sprache;

public class SprachGespraechTests
{
    [Fact]
    public async Task Begruessung_zuerst_dann_die_Antwort_nach_der_Satzende_Pause_gespielt_und_gemessen()
    {
        var a = new Gespraechsaufbau();
        await a.StartenAsync();
        // The greeting is played as the sentences Saetze.Zerlegen makes of the first history
        // entry, and no model input exists yet.
        Assert.Equal(Saetze.Zerlegen(a.Dialog.Verlauf[0].Text), a.Lautsprecher.Gespielt);
        Assert.Empty(a.Modell.Eingaben);

        a.Sagen("Ich brauche einen Termin für die Heizungswartung.");
        await a.VorstellenBisAsync(() => a.Gespraech.Messungen.Count == 1);

        // The default fake model numbers its answers, so the first round ends with this sentence.
        Assert.Equal("Das ist Antwort Nummer 1.", a.Lautsprecher.Gespielt[^1]);
        RundenMessung messung = a.Gespraech.Messungen[0];
        // The answer must not start before the sentence-end pause has passed, so the measured wait
        // can never be shorter than that pause.
        Assert.True(messung.Wartezeit >= a.Gespraech.SatzendePause, $"Wartezeit {messung.Wartezeit}");
        Assert.Equal(1, messung.Modellaufrufe);
        await a.AuflegenAsync();
    }

    [Fact]
    public async Task Weiterreden_vor_der_Pause_nimmt_die_erste_Antwort_zurueck_und_wird_eine_Aussage()
    {
        var a = new Gespraechsaufbau();
        // On the first call the model streams the start of an answer and then blocks until its
        // token is cancelled. Any later call answers with the acknowledgement.
        a.Modell.Antwort = async (n, ct, stueck) =>
        {
            if (n == 1)
            {
                stueck?.Invoke("Oh je, das ist wirklich ärgerlich. Seit ");
                await Task.Delay(Timeout.Infinite, ct);
            }
            return await TestModell.Sagen("Danke, ich nehme das auf.", stueck);
        };
        await a.StartenAsync();

        a.Sagen("Meine Heizung ist kaputt.");
        // Waiting for the first model input makes sure the caller's continuation arrives while
        // that first answer is still pending.
        await Gespraechsaufbau.WartenAsync(() => a.Modell.Eingaben.Count == 1);
        // A non-final transcript only updates Zwischentext; the final one below completes the
        // statement.
        a.Sagen("Und zwar", endgueltig: false);
        await Gespraechsaufbau.WartenAsync(() => a.Gespraech.Zwischentext == "Und zwar");
        a.Sagen("Und zwar seit gestern.");
        await a.VorstellenBisAsync(() => a.Gespraech.Messungen.Count == 1);

        const string ganz = "Meine Heizung ist kaputt. Und zwar seit gestern.";
        // The second model call gets both utterances merged into one text, in this example "Meine
        // Heizung ist kaputt." plus "Und zwar seit gestern.".
        Assert.Contains(ganz, a.Modell.Eingaben[1].Texte);
        // The history holds exactly one caller entry, the merged one, rather than two separate
        // entries.
        Assert.Equal([ganz], a.Dialog.Verlauf.Where(n => n.Sprecher == Sprecher.Anrufer).Select(n => n.Text));
        Assert.Equal("Danke, ich nehme das auf.", a.Lautsprecher.Gespielt[^1]);
        // The fragment streamed by the cancelled first answer must never reach the speaker.
        Assert.DoesNotContain(a.Lautsprecher.Gespielt, s => s.Contains("ärgerlich"));
        Assert.Equal(1, a.Gespraech.NachgereichteAussagen);
        await a.AuflegenAsync();
    }

    [Fact]
    public async Task Anrufer_unterbricht_die_Antwort_und_wird_danach_beantwortet()
    {
        var a = new Gespraechsaufbau();
        // The first answer has two sentences so that there is still something left to drop when
        // the caller interrupts.
        a.Modell.Antwort = (n, _, stueck) => TestModell.Sagen(
            n == 1 ? "Dafür brauche ich einige Angaben von Ihnen. Zuerst bitte Ihre Adresse." : "Gern, fragen Sie nur.", stueck);
        // The fake speaker keeps playing the sentence starting with "Dafür", so the conversation
        // stays in Spricht while the caller starts talking.
        a.Lautsprecher.Anhalten = text => text.StartsWith("Dafür", StringComparison.Ordinal);
        await a.StartenAsync();

        a.Sagen("Meine Heizung ist kaputt.");
        await a.VorstellenBisAsync(() => a.Gespraech.Zustand == SprachZustand.Spricht);
        a.Sagen("Moment mal bitte", endgueltig: false);
        // A partial transcript arriving during playback is what counts as the single interruption.
        await Gespraechsaufbau.WartenAsync(() => a.Gespraech.Unterbrechungen == 1);
        a.Sagen("Moment mal bitte, eine Frage noch.");
        await a.VorstellenBisAsync(() => a.Gespraech.Messungen.Count == 2);

        Assert.Equal("Gern, fragen Sie nur.", a.Lautsprecher.Gespielt[^1]);
        // The second sentence of the interrupted answer is never played, and the speaker reports
        // exactly one discarded item.
        Assert.DoesNotContain("Zuerst bitte Ihre Adresse.", a.Lautsprecher.Gespielt);
        Assert.Equal(1, a.Lautsprecher.Verworfen);
        Assert.Equal(1, a.Gespraech.Unterbrechungen);
        await a.AuflegenAsync();
    }

    [Fact]
    public async Task Gasnotfall_Sicherheitssaetze_in_Abschnitten_gespielt_quittiert_und_gemeldet()
    {
        var a = new Gespraechsaufbau();
        await a.StartenAsync();

        a.Sagen("Bei uns im Keller riecht es stark nach Gas.");
        await a.VorstellenBisAsync(() => a.Gespraech.Messungen.Count == 1);
        List<string> ereignisse = a.Lautsprecher.Ereignisse;
        // The first hint sentence is expected in the first "[" … "]" section and the second in the
        // next, per the assertion below.
        IReadOnlyList<string> hinweis = Saetze.Zerlegen(Gefahrensignal.GasHinweis);
        int beginn = ereignisse.IndexOf("[");
        // Slicing from the first "[" skips the greeting. Each hint sentence appears between its
        // own bracket markers, and the model's answer follows after both.
        Assert.Equal(["[", hinweis[0], "]", "[", hinweis[1], "]", "Das ist Antwort Nummer 1."], ereignisse[beginn..]);

        a.Sagen("Ich bin jetzt draußen vor dem Haus.");
        await a.VorstellenBisAsync(() => a.Gespraech.Messungen.Count == 2);
        // In the next round the model input carries a note that the safety hints were output
        // completely.
        Assert.Contains(a.Modell.Eingaben[1].Texte, t => t.Contains("technisch vollständig ausgegeben", StringComparison.Ordinal));

        await a.AuflegenAsync();
        a.Dialog.VorzeitigBeenden();
        // Because the hints were played in full, ending the dialog early must not attach the
        // incomplete-hints note to the single order.
        Assert.DoesNotContain(TelefonDialog.SicherheitshinweiseUnvollstaendigVermerk, a.Dialog.Auftraege.Single().Zusammenfassung);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Auflegen_endet_regulaer_mit_Zustand_Beendet(bool abbruchWaehrendDesModells)
    {
        var a = new Gespraechsaufbau();
        // This model never answers: it waits until cancelled, so the throw is unreachable and the
        // call stays inside the model.
        a.Modell.Antwort = async (_, ct, _) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException("nicht erreichbar");
        };
        await a.StartenAsync();

        if (abbruchWaehrendDesModells)
        {
            a.Sagen("Meine Heizung ist kaputt.");
            await Gespraechsaufbau.WartenAsync(() => a.Modell.Eingaben.Count == 1);
            // Cancelling the harness token while the model call is pending must still let Lauf
            // finish without an exception within five seconds.
            a.Abbruch.Cancel();
            await a.Lauf.WaitAsync(TimeSpan.FromSeconds(5));
        }
        else
        {
            await a.AuflegenAsync();
        }

        Assert.Equal(SprachZustand.Beendet, a.Gespraech.Zustand);
    }

    [Fact]
    public async Task Erkennungsfehler_kommt_unverpackt_heraus()
    {
        var a = new Gespraechsaufbau();
        await a.StartenAsync();

        var fehler = new InvalidOperationException("WaveIn: kein Mikrofon");
        // Completing the recognizer channel with an error simulates a failing microphone.
        a.Erkennung.Ergebnisse.Writer.TryComplete(fehler);

        Exception geworfen = await Assert.ThrowsAsync<InvalidOperationException>(() => a.Lauf.WaitAsync(TimeSpan.FromSeconds(5)));
        // The very same exception instance must come out, not wrapped in another exception, and
        // the state must still end as Beendet.
        Assert.Same(fehler, geworfen);
        Assert.Equal(SprachZustand.Beendet, a.Gespraech.Zustand);
    }
}
