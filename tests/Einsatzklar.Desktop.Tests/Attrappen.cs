using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Einsatzklar.Core.Abstractions;

namespace Einsatzklar.Desktop.Tests;

/// <summary>Sprachmodell, das vorgegebene Antworten der Reihe nach gibt, danach „Gern.“.</summary>
public sealed class Sprachmodell : ILlmClient
{
    /// <summary>
    /// Shared by all sessions of this model and locked on enqueue and dequeue, because the test
    /// thread queues replies while a session may dequeue on another thread.
    /// </summary>
    private readonly Queue<LlmAntwort> _antworten = new();

    public bool IstKonfiguriert => true;

    /// <summary>
    /// Each tool call gets an id from its position, so two calls become aufruf0 and aufruf1; the
    /// arguments become a JsonElement.
    /// </summary>
    public void Antwortet(string text, params (string Werkzeug, object Argumente)[] aufrufe)
    {
        lock (_antworten)
            _antworten.Enqueue(new LlmAntwort(text, aufrufe.Select((a, i) =>
                new WerkzeugAufruf("aufruf" + i, a.Werkzeug, JsonSerializer.SerializeToElement(a.Argumente))).ToList()));
    }

    /// <summary>
    /// System prompt and tools are ignored; every session reads the same queue, so replies are
    /// consumed in order across sessions.
    /// </summary>
    public ILlmSitzung SitzungStarten(string systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge) => new Sitzung(this);

    private sealed class Sitzung(Sprachmodell modell) : ILlmSitzung
    {
        public Task<LlmAntwort> SendenAsync(LlmEingabe eingabe, CancellationToken cancellationToken = default, Action<string>? textStueck = null)
        {
            LlmAntwort antwort;
            // An empty queue yields "Gern." without tool calls, so extra turns never fail.
            lock (modell._antworten)
                antwort = modell._antworten.TryDequeue(out var naechste) ? naechste : new LlmAntwort("Gern.", []);
            // The whole reply is passed to the streaming callback as a single piece.
            textStueck?.Invoke(antwort.Text);
            return Task.FromResult(antwort);
        }

        public Task VorwaermenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}

/// <summary>Lautsprecher ohne Gerät.</summary>
public sealed class Lautsprecher : IAudioAusgabe
{
    public Task AbspielenAsync(ReadOnlyMemory<byte> audio, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Telefonie, bei der der Test die Anrufe auslöst.</summary>
public sealed class Telefonleitung : ITelephony
{
    public bool IstKonfiguriert => true;
    public string? Hinweis => null;
    public string? TestZielnummer => null;
    public event Action<TelefonAnruf>? AnrufBegonnen;

    public void Anrufen(TelefonAnruf anruf) => AnrufBegonnen?.Invoke(anruf);
    public Task<string> TestanrufStartenAsync(CancellationToken cancellationToken = default) => Task.FromResult("CA-test");
    public Task WeiterleitenAsync(string anrufId, string zielnummer, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task AuflegenAsync(string anrufId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task AnsageUndAuflegenAsync(string anrufId, string ansage, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Spracherkennung, der der Test die Aussagen des Anrufers vorgibt; Mikrofon ohne Ton.</summary>
public sealed class Spracherkennung : ISpeechToText, IAudioEingabe
{
    private readonly Channel<string> _aussagen = Channel.CreateUnbounded<string>();

    public bool IstKonfiguriert => true;

    /// <summary>
    /// The channel is unbounded and never completed here, so TryWrite always accepts the text.
    /// </summary>
    public void Sagt(string text) => _aussagen.Writer.TryWrite(text);

    /// <summary>
    /// Ignores the audio; each statement becomes one final transcript, and cancellation ends the
    /// stream quietly instead of throwing.
    /// </summary>
    public async IAsyncEnumerable<Transkript> ErkennenAsync(IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        while (true)
        {
            string text;
            try { text = await _aussagen.Reader.ReadAsync(cancellationToken); }
            catch (OperationCanceledException) { yield break; }
            yield return new Transkript(text, true);
        }
    }

    /// <summary>
    /// Yields no audio and ends at once.
    /// </summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> AufnehmenAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        yield break;
    }
}

/// <summary>Sprachausgabe, die kurze Stille liefert.</summary>
public sealed class Sprachausgabe : ITextToSpeech
{
    public bool IstKonfiguriert => true;
    /// <summary>
    /// 640 zero bytes for any text, so the length does not depend on what is spoken.
    /// </summary>
    public Task<ReadOnlyMemory<byte>> SprechenAsync(string text, CancellationToken cancellationToken = default) =>
        Task.FromResult<ReadOnlyMemory<byte>>(new byte[640]);
}
