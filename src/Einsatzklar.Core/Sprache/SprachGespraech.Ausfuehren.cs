using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Core.Sprache;

public sealed partial class SprachGespraech
{
    /// <summary>
    /// Führt das Gespräch: Begrüßung, dann Runde um Runde Zuhören, Satzende abwarten, Antwort vorbereiten und
    /// sprechen, bis der Dialog endet, der Audiostrom endet oder <paramref name="ct"/> abgebrochen wird. Ein
    /// Auflegen oder Abbruch endet regulär; ein Fehler der Spracherkennung kommt unverändert heraus.
    /// </summary>
    public async Task AusfuehrenAsync(CancellationToken ct)
    {
        // Unbounded, so the recognition loop never waits on a slow round. ErkennenAsync is the
        // only writer.
        Channel<Aussage> kanal = Channel.CreateUnbounded<Aussage>();
        ChannelReader<Aussage> aussagen = kanal.Reader;
        using CancellationTokenSource ende = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // CancellationToken.None ensures the task starts and completes the channel in every case.
        // It is stopped only through ende, which the finally block cancels after the conversation.
        Task erkennung = Task.Run(() => ErkennenAsync(kanal.Writer, ende.Token), CancellationToken.None);
        // Fire-and-forget warm-up; its result and errors are not observed.
        _ = _dialog.VorwaermenAsync(ct);

        try
        {
            // Released at once. The first history entry is split into sentences and spoken as the
            // greeting.
            Ansage begruessung = new(this, ct, freigegeben: true);
            foreach (string satz in Saetze.Zerlegen(_dialog.Verlauf[0].Text))
            {
                begruessung.Uebergeben(satz);
            }
            begruessung.Abschliessen();
            try
            {
                // A failed greeting is logged and the conversation continues. Only cancellation of
                // ct propagates.
                await begruessung.FertigAsync();
            }
            catch (Exception fehler) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(fehler, "Begrüßung konnte nicht gesprochen werden");
            }

            // Carries a statement whose answer was never played into the next round, where its
            // text is prefixed to the new one.
            Aussage? nichtGehoert = null;
            while (!_dialog.IstBeendet)
            {
                Setze(SprachZustand.HoertZu);
                Aussage aussage;
                try
                {
                    aussage = await NaechsteAussageAsync(aussagen, ct);
                }
                catch (ChannelClosedException)
                {
                    // Liefert den Fehler der Erkennung unverändert; ohne Fehler endete der Audiostrom.
                    await aussagen.Completion;
                    break;
                }
                if (nichtGehoert is { } frueher)
                {
                    aussage = aussage with { Text = $"{frueher.Text} {aussage.Text}" };
                }
                nichtGehoert = await RundeAsync(aussage, aussagen, ct);
            }

            // Reached only when the dialog ended, not when the audio stream ended. The order
            // matters: new hazards and the one repetition come first. The listening window runs
            // only when no interrupted safety announcement is pending. Then come the receipts, and
            // last the adoption of statements into the history.
            if (_dialog.IstBeendet)
            {
                await SicherheitAmGespraechsendeAsync(aussagen, ct);
                if (_fallA is null)
                {
                    await HoerfensterAsync(aussagen, ct);
                }
                await QuittungenAbwartenAsync(ct);
                AussagenNachUnterbrechungUebernehmen(aussagen);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs on every exit path. It stops a filler, evaluates the last safety announcement
            // and flags unconfirmed safety sentences. Only then does it stop recognition and wait
            // for it, so no results arrive after the state is Beendet. Recognition errors are not
            // rethrown here.
            FuellsatzAbbrechen();
            if (_sicherheitOffen is { } offen)
            {
                _sicherheitOffen = null;
                Auswerten(offen);
            }
            if (_unbelegteSicherheitssaetze.Count > 0)
            {
                _dialog.SicherheitshinweiseMoeglicherweiseUnvollstaendig();
            }
            ende.Cancel();
            try
            {
                await erkennung;
            }
            catch (Exception)
            {
            }
            Setze(SprachZustand.Beendet);
        }
    }

    /// <summary>
    /// Eine Runde zu einer Aussage: Satzende abwarten, die Antwort vorsorglich vorbereiten, bei weiterer Rede
    /// zurücknehmen und die Aussagen zusammenführen, sonst die Antwort sprechen. Liefert die Aussage, deren Antwort
    /// gar nicht gehört wurde und die der nächsten vorangestellt wird.
    /// </summary>
    private async Task<Aussage?> RundeAsync(Aussage aussage, ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        while (true)
        {
            Setze(SprachZustand.WartetAufSatzende);
            bool unvollstaendig = Satzende.WirktUnvollstaendig(aussage.Text);
            TimeSpan pause = unvollstaendig ? SatzendePauseUnvollstaendig : SatzendePause;
            // Only an incomplete-seeming statement gets the longer pause first. Speech during that
            // pause merges the following statement, and the round starts over with the combined
            // text.
            if (unvollstaendig && await StilleAbwartenAsync(pause, aussagen, ct))
            {
                // Eine unvollständig wirkende Aussage geht erst nach der längeren Pause an das Modell.
                if (await AeusserungAbwartenAsync(aussagen, ct))
                {
                    aussage = Zusammenfuehren(aussage, aussagen);
                    NachgereichteAussagen++;
                }
                continue;
            }

            SicherheitsstandMelden();
            // Not yet released: the answer is synthesised speculatively while the caller may still
            // be talking, and it can be dropped without anything being played.
            Ansage ansage = new(this, ct, freigegeben: false);
            using CancellationTokenSource zuruecknehmen = new();
            // Start of the model call. The continuation below turns it into the model duration,
            // whether the call succeeds, fails or is cancelled.
            long start = _zeit.GetTimestamp();
            Task<string> antwort = _dialog.AnruferSagtAsync(aussage.Text, ct, zuruecknehmen.Token,
                ansage.Stueck, ansage.SatzAbschliessen, ansage.Sicherheitsabschnitt);
            // CancellationToken.None and ExecuteSynchronously make the measurement run at
            // completion in every outcome.
            Task<TimeSpan> sprachmodell = antwort.ContinueWith(_ => _zeit.GetElapsedTime(start), CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            bool zusammengefuehrt = false;
            bool entschieden = false;
            // True means the caller went on speaking before both the pause and the prepared answer
            // were ready.
            while (await SprichtWeiterAsync(pause, ansage, antwort, aussagen, ct))
            {
                if (!await AeusserungAbwartenAsync(aussagen, ct))
                {
                    continue; // Echo oder Geräusch: die Antwort bleibt.
                }
                // Cancels only the retractable answer, not the session.
                zuruecknehmen.Cancel();
                try
                {
                    await antwort;
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                }

                // The answer completed and ended the dialog, so it cannot be retracted. The new
                // statement is only checked for a new hazard.
                if (antwort.IsCompletedSuccessfully && _dialog.IstBeendet)
                {
                    // Eine Abschlussantwort lässt sich nicht zurücknehmen; nur eine neue Gefahr ersetzt sie.
                    aussagen.TryRead(out Aussage erste);
                    // AeusserungAbwartenAsync confirmed a queued statement, so the read just above
                    // always succeeds.
                    Aussage danach = Zusammenfuehren(erste, aussagen);
                    if (_dialog.NeueGefahrNachAbschluss(danach.Text) is { Count: > 0 } gefahren)
                    {
                        ansage.Verwerfen();
                        ansage = GefahrVorAbschluss(gefahren, ansage, danach.Text, ct);
                    }
                    else
                    {
                        ansage.Abschliessen();
                        ansage.Freigeben();
                    }
                    entschieden = true;
                    break;
                }

                // The answer is already in the dialog, so the dialog is told it was not spoken
                // before the statements are merged.
                if (antwort.IsCompletedSuccessfully)
                {
                    _dialog.AntwortNichtGesprochen();
                }
                ansage.Verwerfen();
                aussage = Zusammenfuehren(aussage, aussagen);
                NachgereichteAussagen++;
                zusammengefuehrt = true;
                break;
            }
            if (zusammengefuehrt)
            {
                continue;
            }

            if (!entschieden)
            {
                // The answer failed before the caller spoke on. It is discarded and the fixed
                // error sentence is spoken instead. The round ends with nothing to carry over.
                if (antwort.IsCompleted && !antwort.IsCompletedSuccessfully)
                {
                    ansage.Verwerfen();
                    _logger.LogError(antwort.Exception, "Antwort konnte nicht erzeugt werden");
                    await FestenSatzSprechenAsync(FehlerAntwort, ct);
                    return null;
                }
                // Release playback, then wait for the model to finish streaming. Abschliessen
                // afterwards flushes the last partial sentence and closes the sentence channel.
                ansage.Freigeben();
                try
                {
                    await antwort;
                }
                catch (Exception fehler) when (!ct.IsCancellationRequested)
                {
                    _logger.LogError(fehler, "Antwort abgebrochen");
                }
                ansage.Abschliessen();
            }

            try
            {
                // Playback failures are logged. The round still records its measurement and safety
                // sentences.
                await ansage.FertigAsync();
            }
            catch (Exception fehler) when (!ct.IsCancellationRequested)
            {
                _logger.LogError(fehler, "Antwort konnte nicht gesprochen werden");
            }

            // Measured only when audio actually started. ErsterSatz falls back to the playback
            // start if no sentence was handed over.
            if (ansage.Wiedergabebeginn is { } beginn)
            {
                Messen(aussage, ansage.ErsterSatz ?? beginn, beginn, await sprachmodell);
            }
            // Kept for evaluation at the start of the next round or at the end of the
            // conversation.
            if (ansage.Sicherheitssaetze.Count > 0)
            {
                _sicherheitOffen = ansage;
            }
            if (!ansage.Unterbrochen)
            {
                return null;
            }
            // Interrupted before any audio: the statement is carried into the next round if the
            // dialog accepts that the answer was not spoken.
            if (!ansage.Wiedergabebeginn.HasValue)
            {
                return _dialog.AntwortNichtGesprochen() ? aussage : null;
            }
            // Interrupted after audio started, so the answer counts as only partly heard.
            _dialog.AntwortNichtVollstaendigGehoert();
            // A cut-off closing answer that carries safety sentences is kept for the waiting and
            // adoption steps at the end.
            if (_dialog.IstBeendet && ansage.Sicherheitssaetze.Count > 0)
            {
                _fallA = ansage;
            }
            return null;
        }
    }

    /// <summary>
    /// Wartet, bis die laufende Äußerung eine Aussage eingereiht hat oder ohne eine endet, höchstens
    /// <see cref="HaengendeAeusserung"/> nach der letzten Sprachaktivität; true, wenn eine Aussage bereitliegt.
    /// </summary>
    private async Task<bool> AeusserungAbwartenAsync(ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        while (true)
        {
            // Polls every 25 ms. A statement that is already queued wins over every other
            // condition.
            if (aussagen.TryPeek(out _))
            {
                return true;
            }
            // The utterance is over or recognition has finished. Check once more, since a final
            // result may have just been written.
            if (!_aeusserungLaeuft || aussagen.Completion.IsCompleted)
            {
                return aussagen.TryPeek(out _);
            }
            // An utterance with no final result for longer than HaengendeAeusserung counts as
            // ended, so a lost result cannot block the round.
            if (_zeit.GetElapsedTime(Interlocked.Read(in _letzteSprachaktivitaet)) > HaengendeAeusserung)
            {
                _aeusserungLaeuft = false;
                return false;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), _zeit, ct);
        }
    }

    private sealed partial class Ansage
    {
        /// <summary>
        /// Meldet die Ansage bereit, sobald der erste Satz Audio hat, wartet auf die Freigabe und spielt die Sätze
        /// der Reihe nach; Sicherheitssätze je in einem eigenen Abschnitt, dessen Beleg vermerkt wird. Ein Abbruch
        /// nach der Freigabe gilt als Unterbrechung.
        /// </summary>
        private async Task AbspielenAsync()
        {
            CancellationToken token = _wiedergabe.Token;
            bool gespielt = false;
            try
            {
                try
                {
                    // Bereit is signalled once the first sentence has audio, its synthesis has
                    // ended, or the sentence channel closed empty. SprichtWeiterAsync uses it to
                    // decide whether the answer can start.
                    if (await _saetze.Reader.WaitToReadAsync(token) && _saetze.Reader.TryPeek(out Satz? erster))
                    {
                        await erster.Audio.WaitToReadAsync(token);
                    }
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // Die Synthese des ersten Satzes ist fehlgeschlagen; der Fehler zeigt sich bei der Wiedergabe.
                }
                _bereit.TrySetResult();

                // A speculative answer waits here until Freigeben. Verwerfen cancels the token,
                // which lands in the catch below.
                await _freigabe.Task.WaitAsync(token);

                await foreach (Satz satz in _saetze.Reader.ReadAllAsync(token))
                {
                    if (satz.Sicherheit is not null)
                    {
                        // Each safety sentence gets its own section, so its receipt can be checked
                        // on its own.
                        _g._lautsprecher.AbschnittBeginnen();
                    }
                    await foreach (ReadOnlyMemory<byte> block in satz.Audio.ReadAllAsync(token))
                    {
                        if (!gespielt)
                        {
                            gespielt = true;
                            Wiedergabebeginn = _g._zeit.GetTimestamp();
                            _g.Setze(SprachZustand.Spricht);
                        }
                        await _g._lautsprecher.AbspielenAsync(block, token);
                    }
                    // Marked as output only when synthesis delivered the whole sentence. A cut-off
                    // synthesis leaves the sentence unconfirmed.
                    if (satz.Sicherheit is { } sicherheit && satz.Vollstaendig)
                    {
                        sicherheit.Ausgegeben = true;
                        sicherheit.Beleg = await _g._lautsprecher.AbschnittAbschliessenAsync(token);
                    }
                }

                if (gespielt)
                {
                    // Waits until the speaker has played everything, not only until the blocks
                    // were queued.
                    await _g._lautsprecher.WiedergabeAbwartenAsync(token);
                }
            }
            catch (OperationCanceledException) when (!_sitzung.IsCancellationRequested)
            {
                // Session cancellation is not caught here and reaches FertigAsync. A cancellation
                // before release means the answer was discarded; it counts neither as spoken nor
                // as interrupted.
                if (!_freigabe.Task.IsCompleted)
                {
                    return; // Vor der Freigabe verworfen: nichts gesprochen.
                }
                // After release, any other cancellation is an interruption by the caller.
                Unterbrochen = true;
                UnterbrochenUm = _g._zeit.GetTimestamp();
                _g.Unterbrechungen++;
                if (gespielt)
                {
                    try
                    {
                        await _g._lautsprecher.WiedergabeVerwerfenAsync();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                // Signalled in every outcome so nobody waits on Bereit forever. TrySetResult
                // accepts the repeated call.
                _bereit.TrySetResult();
                // Returns to listening only if this playback set Spricht and the session is still
                // running.
                if (gespielt && _g.Zustand == SprachZustand.Spricht && !_sitzung.IsCancellationRequested)
                {
                    _g.Setze(SprachZustand.HoertZu);
                }
            }
        }
    }
}
