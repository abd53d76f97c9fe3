/*
 * Wraps Azure Speech for two jobs: streaming recognition of pushed PCM audio and text-to-speech
 * synthesis. Recognition builds a recognizer per call, feeds the caller's audio on a background
 * task and turns SDK events into transcripts, which an unbounded channel hands back to the async
 * iterator. Synthesis, voice listing and streamed synthesis share one lazily created synthesizer
 * and take turns through a one-permit semaphore. Every SDK configuration goes through
 * Konfiguration, which refuses to run when locked or when key or region is blank.
 */
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Channels;
using Einsatzklar.Core.Abstractions;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Einsatzklar.Infrastructure.Sprache;

/// <summary>
/// Sprache über Azure Speech Services: Spracherkennung (<see cref="ISpeechToText"/>) und
/// Sprachausgabe (<see cref="ITextToSpeech"/>) über denselben Ressourcen-Schlüssel.
///
/// <para>Die Erkennung erwartet PCM mit 16 kHz, 16 Bit, mono. Neben den Endergebnissen
/// werden auch die „Recognizing"-Zwischenergebnisse weitergereicht; fehlt ein Endergebnis,
/// wird das letzte Zwischenergebnis verwendet.</para>
///
/// <para><b>Telemetrie</b>: Jede Konfiguration über <see cref="NeueKonfiguration"/> schaltet
/// die SDK-Telemetrie über <see cref="TelemetrieEigenschaft"/> ab.</para>
/// </summary>
public sealed class AzureSpeechDienst : ISpeechToText, ITextToSpeech, IDisposable
{
    /// <summary>
    /// Read once in the constructor; later changes to the options source are not seen.
    /// </summary>
    private readonly AzureSpeechOptionen _optionen;
    private readonly ILogger<AzureSpeechDienst> _logger;
    /// <summary>
    /// Created on first use by a synthesis or voice-list call and then reused; it is only created
    /// or used while _syntheseSperre is held.
    /// </summary>
    private SpeechSynthesizer? _synthesizer;
    /// <summary>
    /// Stays null until the Stimme setter runs, so the getter falls back to the options voice.
    /// </summary>
    private string? _stimme;

    /// <summary>
    /// Schaltet die Speech-SDK-Telemetrie ab — siehe Klassendokumentation (Telemetrie).
    /// </summary>
    public const string TelemetrieEigenschaft = "SPEECH-TelemetryDataEnabled";

    /// <summary>
    /// With one permit, calls that use the shared synthesizer run one after another. In streamed
    /// synthesis the background task releases the permit, not the iterator.
    /// </summary>
    private readonly SemaphoreSlim _syntheseSperre = new(1, 1);

    public AzureSpeechDienst(IOptions<AzureSpeechOptionen> optionen, ILogger<AzureSpeechDienst> logger)
    {
        _optionen = optionen.Value;
        _logger = logger;
    }

    /// <summary>
    /// Im Abnahmemodus gesperrt: es wird keine Verbindung zu Azure aufgebaut.
    /// </summary>
    public bool Gesperrt { get; init; }

    /// <summary>
    /// Needs all three conditions; Konfiguration tests Gesperrt separately first, so a locked
    /// service gets its own error message.
    /// </summary>
    public bool IstKonfiguriert
        => !Gesperrt
           && !string.IsNullOrWhiteSpace(_optionen.Key)
           && !string.IsNullOrWhiteSpace(_optionen.Region);

    public async IAsyncEnumerable<Transkript> ErkennenAsync(
        IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var config = Konfiguration();
        config.SpeechRecognitionLanguage = _optionen.Sprache;
        // The SDK expects this property as a string; the value sets how long a pause ends a
        // segment.
        config.SetProperty(PropertyId.Speech_SegmentationSilenceTimeoutMs, _optionen.SprechpauseMs.ToString());
        var format = AudioStreamFormat.GetWaveFormatPCM(AudioFormat.Abtastrate, AudioFormat.BitsProAbtastwert, AudioFormat.Kanaele);
        using var eingang = AudioInputStream.CreatePushStream(format);
        using var audioKonfiguration = AudioConfig.FromStreamInput(eingang);
        using var erkenner = new SpeechRecognizer(config, audioKonfiguration);

        // The phrase list biases recognition towards these terms. A null option list falls back to
        // the defaults, while an empty list adds nothing.
        var fachbegriffe = PhraseListGrammar.FromRecognizer(erkenner);
        foreach (var begriff in _optionen.Fachbegriffe ?? AzureSpeechOptionen.StandardFachbegriffe)
        {
            fachbegriffe.AddPhrase(begriff);
        }

        // Unbounded, so the SDK event handlers never wait on a slow consumer; TryWrite only fails
        // once the channel is completed.
        var ergebnisse = Channel.CreateUnbounded<Transkript>();
        // RecognitionResult.Text ist der gesamte Hypothesentext der laufenden Äußerung, nicht der
        // Zuwachs: das letzte Zwischenergebnis umfasst die vollständige Äußerung.
        string? letztesZwischenergebnis = null;

        erkenner.Recognizing += (_, e) =>
        {
            if (!string.IsNullOrWhiteSpace(e.Result.Text))
            {
                letztesZwischenergebnis = e.Result.Text;
                ergebnisse.Writer.TryWrite(new Einsatzklar.Core.Abstractions.Transkript(e.Result.Text, false));
            }
        };
        // Example: interim results "Brand im" and "Brand im Keller", then a final result without
        // RecognizedSpeech. The handler emits "Brand im Keller" as final and clears the stored
        // hypothesis so it cannot carry into the next utterance.
        erkenner.Recognized += (_, e) =>
        {
            var text = e.Result.Reason == ResultReason.RecognizedSpeech ? e.Result.Text : null;
            if (string.IsNullOrWhiteSpace(text) && letztesZwischenergebnis is not null)
            {
                _logger.LogInformation("Kein Endergebnis ({Grund}), letztes Zwischenergebnis wird verwendet", e.Result.Reason);
                text = letztesZwischenergebnis;
            }

            letztesZwischenergebnis = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                ergebnisse.Writer.TryWrite(new Einsatzklar.Core.Abstractions.Transkript(text, true));
            }
        };
        erkenner.Canceled += (_, e) =>
        {
            // CancellationReason.Error: der Dienst hat die Sitzung mit einem Fehler beendet;
            // jedes andere Ende schließt die Ergebnisse ohne Fehler ab.
            if (e.Reason == CancellationReason.Error)
            {
                _logger.LogError("Azure-Spracherkennung abgebrochen: {Code} {Details}", e.ErrorCode, e.ErrorDetails);
                // A channel completed with an exception lets the reader drain buffered transcripts
                // and then throws it to the consumer.
                ergebnisse.Writer.TryComplete(new InvalidOperationException($"Azure-Spracherkennung meldet {e.ErrorCode}: {e.ErrorDetails}"));
                return;
            }

            ergebnisse.Writer.TryComplete();
        };
        // TryComplete only takes effect once, so whichever of Canceled or SessionStopped comes
        // first decides the outcome, including an error.
        erkenner.SessionStopped += (_, _) => ergebnisse.Writer.TryComplete();

        await erkenner.StartContinuousRecognitionAsync();
        // Endet auch, wenn der Aufrufer die Ergebnisse nicht mehr abruft.
        using var einspeisungBeenden = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // This task runs with CancellationToken.None so it always reaches the finally block.
        // Closing the push stream there tells the service that no more audio follows.
        var einspeisung = Task.Run(async () =>
        {
            try
            {
                await foreach (var stueck in audio.WithCancellation(einspeisungBeenden.Token))
                {
                    // The push stream takes a byte array, so each chunk is copied.
                    eingang.Write(stueck.ToArray());
                }
            }
            catch (OperationCanceledException)
            {
                // Beabsichtigtes Ende des Eingangs.
            }
            catch (Exception ex)
            {
                // A failing audio source ends the transcript stream with that exception instead of
                // leaving the consumer waiting.
                ergebnisse.Writer.TryComplete(ex);
            }
            finally
            {
                eingang.Close();
            }
        }, CancellationToken.None);

        // The finally block runs on normal end, early break or cancellation. It stops recognition,
        // stops the feeder and awaits it, so the stream is closed before the using declarations
        // dispose it.
        try
        {
            await foreach (var ergebnis in ergebnisse.Reader.ReadAllAsync(cancellationToken))
            {
                yield return ergebnis;
            }
        }
        finally
        {
            await erkenner.StopContinuousRecognitionAsync();
            einspeisungBeenden.Cancel();
            await einspeisung;
        }
    }

    // -------- Stimme --------

    /// <summary>
    /// Aktuelle Stimme: die zuletzt gesetzte, sonst die aus den Optionen.
    /// Das Setzen gilt für die nächsten Sprachausgaben.
    /// </summary>
    public string Stimme
    {
        get => _stimme ?? _optionen.Stimme;
        set
        {
            // Ssml reads the getter, so the new voice reaches the next request's voice element
            // without rebuilding the synthesizer.
            _stimme = value;
            _logger.LogInformation("Stimme gewechselt auf {Stimme}", value);
        }
    }

    /// <summary>
    /// Azure-Neuronalstimmen der eingestellten Sprache, für das Auswahlfeld; mehrsprachige
    /// Stimmen stehen hinten.
    /// </summary>
    public async Task<IReadOnlyList<StimmenInfo>> StimmenAsync()
    {
        await _syntheseSperre.WaitAsync();
        try
        {
            _synthesizer ??= NeuerSynthesizer();
            using var ergebnis = await _synthesizer.GetVoicesAsync(_optionen.Sprache);
            if (ergebnis.Reason != ResultReason.VoicesListRetrieved)
            {
                throw new InvalidOperationException($"Stimmenliste nicht verfügbar: {ergebnis.ErrorDetails}");
            }

            // Ordering by a bool puts false first, so single-language voices come before
            // multilingual ones, each sorted by short name. Every gender other than Female is
            // labelled "männlich".
            return ergebnis.Voices
                .Select(v => new StimmenInfo(v.ShortName, v.LocalName,
                    v.Gender == SynthesisVoiceGender.Female ? "weiblich" : "männlich",
                    v.ShortName.Contains("Multilingual", StringComparison.OrdinalIgnoreCase)))
                .OrderBy(v => v.Mehrsprachig)
                .ThenBy(v => v.Name)
                .ToList();
        }
        finally
        {
            _syntheseSperre.Release();
        }
    }

    // -------- Sprachausgabe --------

    public async Task<ReadOnlyMemory<byte>> SprechenAsync(string text, CancellationToken cancellationToken = default)
    {
        await _syntheseSperre.WaitAsync(cancellationToken);
        try
        {
            _synthesizer ??= NeuerSynthesizer();
            // WaitAsync only stops waiting on cancellation; the SDK call keeps running, and the
            // finally block still releases the permit.
            using var ergebnis = await _synthesizer.SpeakSsmlAsync(Ssml(text)).WaitAsync(cancellationToken);
            if (ergebnis.Reason == ResultReason.SynthesizingAudioCompleted)
            {
                return ergebnis.AudioData; // 16 kHz/16 bit mono PCM
            }

            // Any result other than completed audio is read as a cancellation and turned into an
            // exception.
            var details = SpeechSynthesisCancellationDetails.FromResult(ergebnis);
            _logger.LogError("Azure-Sprachausgabe fehlgeschlagen: {Code} {Details}", details.ErrorCode, details.ErrorDetails);
            throw new InvalidOperationException($"Azure-Sprachausgabe meldet {details.ErrorCode}: {details.ErrorDetails}");
        }
        finally
        {
            _syntheseSperre.Release();
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> SprechenGestreamtAsync(
        string text,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var stuecke = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        // The permit is taken before the background task starts, and the task's finally block
        // gives it back on every path.
        await _syntheseSperre.WaitAsync(cancellationToken);
        var hintergrund = Task.Run(async () =>
        {
            Exception? fehler = null;
            try
            {
                _synthesizer ??= NeuerSynthesizer();
                using var ergebnis = await _synthesizer.StartSpeakingSsmlAsync(Ssml(text));
                using var datenstrom = AudioDataStream.FromResult(ergebnis);
                // 3200 bytes is 100 ms of audio: 16000 samples per second × 2 bytes × 0.1 s.
                var puffer = new byte[3200];
                while (!cancellationToken.IsCancellationRequested)
                {
                    var gelesen = datenstrom.ReadData(puffer);
                    if (gelesen == 0)
                    {
                        break;
                    }

                    // The buffer is reused on every read, so each chunk is copied before it is
                    // queued.
                    stuecke.Writer.TryWrite(puffer.AsSpan(0, (int)gelesen).ToArray());
                }

                // A read of zero bytes means either normal end or cancellation, and only the
                // stream status tells them apart.
                if (datenstrom.GetStatus() == StreamStatus.Canceled)
                {
                    var details = SpeechSynthesisCancellationDetails.FromStream(datenstrom);
                    _logger.LogError("Azure-Sprachausgabe fehlgeschlagen: {Code} {Details}", details.ErrorCode, details.ErrorDetails);
                    fehler = new InvalidOperationException($"Azure-Sprachausgabe meldet {details.ErrorCode}: {details.ErrorDetails}");
                }
            }
            catch (Exception ex)
            {
                fehler = ex;
            }
            finally
            {
                _syntheseSperre.Release();
                // The permit is released before completion, so the next caller can start at once.
                // A null fehler completes normally; otherwise the consumer gets the error after
                // the queued chunks.
                stuecke.Writer.TryComplete(fehler);
            }
        }, CancellationToken.None);

        await foreach (var stueck in stuecke.Reader.ReadAllAsync(cancellationToken))
        {
            yield return stueck;
        }

        // The task catches every exception, so this await only makes sure the permit is back
        // before the iterator ends.
        await hintergrund;
    }

    /// <summary>
    /// SecurityElement.Escape replaces XML-special characters in the voice, rate and text, so "A
    /// &amp; B" becomes "A &amp;amp; B" and the markup stays well-formed.
    /// </summary>
    private string Ssml(string text)
        => $"""<speak version="1.0" xmlns="http://www.w3.org/2001/10/synthesis" xml:lang="{_optionen.Sprache}"><voice name="{SecurityElement.Escape(Stimme)}"><prosody rate="{SecurityElement.Escape(_optionen.Sprechtempo)}">{SecurityElement.Escape(text)}</prosody></voice></speak>""";

    private SpeechSynthesizer NeuerSynthesizer()
    {
        // Verbindung vorab öffnen, damit der erste Satz nicht auf den Aufbau wartet
        var sprachkonfiguration = Konfiguration();
        sprachkonfiguration.SpeechSynthesisVoiceName = _optionen.Stimme;
        // Raw 16 kHz 16-bit mono PCM, the same format the recognizer expects. The null AudioConfig
        // returns audio in the result instead of playing it.
        sprachkonfiguration.SetSpeechSynthesisOutputFormat(SpeechSynthesisOutputFormat.Raw16Khz16BitMonoPcm);
        var sprachausgabe = new SpeechSynthesizer(sprachkonfiguration, (AudioConfig?)null);
        Connection.FromSpeechSynthesizer(sprachausgabe).Open(true);
        return sprachausgabe;
    }

    private SpeechConfig Konfiguration()
    {
        if (Gesperrt)
        {
            throw new InvalidOperationException("Im Abnahmemodus gesperrt: Azure Speech. Es wurde keine Verbindung aufgebaut.");
        }

        if (!IstKonfiguriert)
        {
            throw new InvalidOperationException("Azure Speech ist nicht konfiguriert (User Secrets \"AzureSpeech:Key\" und \"AzureSpeech:Region\").");
        }

        // The null-forgiving operators hold because IstKonfiguriert has just confirmed key and
        // region are not blank.
        return NeueKonfiguration(_optionen.Key!, _optionen.Region!);
    }

    /// <summary>
    /// Neue Speech-Konfiguration für Schlüssel und Region, mit abgeschalteter Telemetrie.
    /// </summary>
    public static SpeechConfig NeueKonfiguration(string key, string region)
    {
        var konfiguration = SpeechConfig.FromSubscription(key, region);
        // Every configuration, for both recognition and synthesis, passes through here, so none is
        // created with telemetry on.
        konfiguration.SetProperty(TelemetrieEigenschaft, "false");
        return konfiguration;
    }

    /// <summary>
    /// Only the shared synthesizer and the semaphore live beyond a call; recognizer resources are
    /// disposed at the end of each ErkennenAsync.
    /// </summary>
    public void Dispose()
    {
        _synthesizer?.Dispose();
        _syntheseSperre.Dispose();
    }
}
