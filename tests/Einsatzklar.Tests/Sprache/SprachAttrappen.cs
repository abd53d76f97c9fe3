/*
 * Test doubles that let SprachGespraech run without audio hardware, speech services or real time.
 * HandUhr is a manual TimeProvider whose timers fire only when Vorstellen advances it. TestStimme
 * turns text into its UTF-8 bytes and TestLautsprecher decodes them back, so played sentences are
 * checked as strings. TestErkennung yields transcripts the test writes into a channel, and
 * TestModell records every model input and answers through a replaceable delegate.
 * Gespraechsaufbau wires them into a TelefonDialog and a SprachGespraech and offers helpers to
 * start, speak, wait, advance the clock and hang up.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Channels;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Sprache;

namespace Einsatzklar.Tests.Sprache;

/// <summary>Uhr, die nur vorrückt, wenn der Test es sagt; ihre Wecker feuern auf dem Threadpool.</summary>
internal sealed class HandUhr : TimeProvider
{
    /// <summary>
    /// Guards _jetzt and _wecker; the nested Wecker class takes the same lock.
    /// </summary>
    private readonly Lock _sperre = new();
    private readonly List<Wecker> _wecker = [];
    /// <summary>
    /// Current time in ticks, starting at 0.
    /// </summary>
    private long _jetzt;

    /// <summary>
    /// One timestamp unit per TimeSpan tick, so timestamp differences convert directly into
    /// durations.
    /// </summary>
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;

    public override long GetTimestamp()
    {
        lock (_sperre)
        {
            return _jetzt;
        }
    }

    /// <summary>
    /// UTC time is a fixed base instant plus the elapsed ticks.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => new DateTimeOffset(2025, 3, 4, 9, 0, 0, TimeSpan.Zero).AddTicks(GetTimestamp());

    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
    {
        var wecker = new Wecker(this, callback, state);
        // Registers the timer unless dueTime is infinite; period is ignored.
        wecker.Change(dueTime, period);
        return wecker;
    }

    public void Vorstellen(TimeSpan dauer)
    {
        List<Wecker> faellig;
        lock (_sperre)
        {
            _jetzt += dauer.Ticks;
            // Due timers are collected and removed under the lock so each fires once. Their
            // callbacks then run on the thread pool outside the lock, so a callback that calls
            // Change or Dispose cannot deadlock, and Vorstellen does not wait for it. Example: a
            // timer due in 300 ms fires on the twelfth 25 ms step.
            faellig = _wecker.Where(w => w.Faellig <= _jetzt).ToList();
            _wecker.RemoveAll(faellig.Contains);
        }
        foreach (Wecker wecker in faellig)
        {
            ThreadPool.QueueUserWorkItem(_ => wecker.Ausloesen());
        }
    }

    /// <summary>Ein einmaliger Wecker; Wiederholungen braucht SprachGespraech nicht.</summary>
    private sealed class Wecker(HandUhr uhr, TimerCallback callback, object? state) : ITimer
    {
        /// <summary>
        /// Absolute due time in the clock's ticks.
        /// </summary>
        public long Faellig;

        /// <summary>
        /// Removes any earlier registration first, so rescheduling replaces it. A due time of zero
        /// fires only on the next Vorstellen call, even a zero-length one, never inside Change.
        /// </summary>
        public bool Change(TimeSpan dueTime, TimeSpan period)
        {
            lock (uhr._sperre)
            {
                uhr._wecker.Remove(this);
                // An infinite dueTime leaves the timer unregistered, which stops it.
                if (dueTime != Timeout.InfiniteTimeSpan)
                {
                    Faellig = uhr._jetzt + dueTime.Ticks;
                    uhr._wecker.Add(this);
                }
            }
            return true;
        }

        public void Ausloesen() => callback(state);

        public void Dispose()
        {
            lock (uhr._sperre)
            {
                uhr._wecker.Remove(this);
            }
        }

        public ValueTask DisposeAsync()
        {
            Dispose();
            return default;
        }
    }
}

/// <summary>Spracherkennung, deren Ergebnisse der Test einspeist.</summary>
internal sealed class TestErkennung : ISpeechToText
{
    /// <summary>
    /// Unbounded, so Sagen never blocks. Completing the writer ends ErkennenAsync and so the
    /// conversation's transcript stream.
    /// </summary>
    public Channel<Transkript> Ergebnisse { get; } = Channel.CreateUnbounded<Transkript>();

    public bool IstKonfiguriert => true;

    /// <summary>
    /// The audio stream is ignored; transcripts come only from the channel.
    /// </summary>
    public async IAsyncEnumerable<Transkript> ErkennenAsync(IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await foreach (Transkript transkript in Ergebnisse.Reader.ReadAllAsync(cancellationToken))
        {
            yield return transkript;
        }
    }
}

/// <summary>Sprachausgabe, deren Audio der Text in UTF-8 ist.</summary>
internal sealed class TestStimme : ITextToSpeech
{
    public bool IstKonfiguriert => true;

    public Task<ReadOnlyMemory<byte>> SprechenAsync(string text, CancellationToken cancellationToken = default) =>
        Task.FromResult<ReadOnlyMemory<byte>>(Encoding.UTF8.GetBytes(text));
}

internal sealed class TestMikrofon : IAudioEingabe
{
    /// <summary>
    /// Yields an empty stream; the await only makes the iterator asynchronous.
    /// </summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> AufnehmenAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        yield break;
    }
}

/// <summary>Lautsprecher, der Abspielen, Abschnitte und Verwerfen als Ereignisse mitschreibt.</summary>
internal sealed class TestLautsprecher : IAudioAusgabe
{
    /// <summary>
    /// Each collection has its own lock because playback and section calls may arrive from
    /// different threads.
    /// </summary>
    private readonly List<string> _ereignisse = [];
    private readonly HashSet<string> _belege = [];

    /// <summary>Sätze, deren Wiedergabe hängt, bis sie abgebrochen wird.</summary>
    public Func<string, bool> Anhalten { get; set; } = _ => false;

    /// <summary>
    /// Count of WiedergabeVerwerfenAsync calls, incremented atomically.
    /// </summary>
    public int Verworfen;

    /// <summary>Gespielte Sätze, dazu „[“ für einen begonnenen Abschnitt und „]“ für einen abgeschlossenen.</summary>
    public List<string> Ereignisse
    {
        get
        {
            lock (_ereignisse)
            {
                // Returns a copy so callers can enumerate while the conversation keeps adding
                // events.
                return [.. _ereignisse];
            }
        }
    }

    public List<string> Gespielt => Ereignisse.Where(e => e is not ("[" or "]")).ToList();

    public async Task AbspielenAsync(ReadOnlyMemory<byte> audio, CancellationToken cancellationToken = default)
    {
        // Decodes the bytes TestStimme produced back into the sentence text.
        string text = Encoding.UTF8.GetString(audio.Span);
        // The sentence is recorded before any hang, so it counts as played even if it is cut off.
        Melden(text);
        if (Anhalten(text))
        {
            // Waits until cancelled, then throws the cancellation exception as an interrupted
            // playback would.
            await Task.Delay(Timeout.Infinite, cancellationToken);
        }
    }

    public void AbschnittBeginnen() => Melden("[");

    public Task<string?> AbschnittAbschliessenAsync(CancellationToken cancellationToken = default)
    {
        // Each call records "]" and issues a new receipt numbered by the count so far: "marke0",
        // then "marke1" and so on.
        Melden("]");
        lock (_belege)
        {
            string beleg = "marke" + _belege.Count;
            _belege.Add(beleg);
            return Task.FromResult<string?>(beleg);
        }
    }

    public bool AbschnitteBelegbar => true;

    /// <summary>
    /// Receipts are never removed, so every receipt ever issued stays confirmed.
    /// </summary>
    public bool AbschnittBelegt(string beleg)
    {
        lock (_belege)
        {
            return _belege.Contains(beleg);
        }
    }

    public Task WiedergabeVerwerfenAsync()
    {
        // Only counts the call; there is no queued audio to drop.
        Interlocked.Increment(ref Verworfen);
        return Task.CompletedTask;
    }

    private void Melden(string ereignis)
    {
        lock (_ereignisse)
        {
            _ereignisse.Add(ereignis);
        }
    }
}

/// <summary>Sprachmodell, das je Aufruf die Antwort des Tests liefert und die Eingaben mitschreibt.</summary>
internal sealed class TestModell : ILlmClient, ILlmSitzung
{
    private readonly List<LlmEingabe> _eingaben = [];

    /// <summary>Die Antwort zum n-ten Aufruf (ab 1).</summary>
    public Func<int, CancellationToken, Action<string>?, Task<LlmAntwort>> Antwort { get; set; } =
        (n, _, stueck) => Sagen($"Das ist Antwort Nummer {n}.", stueck);

    public List<LlmEingabe> Eingaben
    {
        get
        {
            lock (_eingaben)
            {
                return [.. _eingaben];
            }
        }
    }

    public bool IstKonfiguriert => true;

    /// <summary>
    /// Every session is this same object, so all sessions share one input log and one call counter;
    /// prompt and tools are ignored.
    /// </summary>
    public ILlmSitzung SitzungStarten(string systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge) => this;

    public Task VorwaermenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task<LlmAntwort> SendenAsync(LlmEingabe eingabe, CancellationToken cancellationToken = default, Action<string>? textStueck = null)
    {
        int nummer;
        // The number is taken under the same lock as the append, so it equals the input's 1-based
        // position in the log even when calls overlap.
        lock (_eingaben)
        {
            _eingaben.Add(eingabe);
            nummer = _eingaben.Count;
        }
        return Antwort(nummer, cancellationToken, textStueck);
    }

    /// <summary>Streamt den Text Wort für Wort und liefert ihn als Antwort ohne Werkzeugaufrufe.</summary>
    public static Task<LlmAntwort> Sagen(string text, Action<string>? stueck)
    {
        // Each word is passed on with a trailing space: "Das ist" arrives as "Das " and "ist ".
        // The full text is then returned with an empty tool-call list.
        foreach (string wort in text.Split(' '))
        {
            stueck?.Invoke(wort + " ");
        }
        return Task.FromResult(new LlmAntwort(text, []));
    }
}

/// <summary>Ein SprachGespraech mit allen Attrappen, der Hand-Uhr und kurzen Fristen.</summary>
internal sealed class Gespraechsaufbau
{
    /// <summary>
    /// Real-time limit for each waiting helper and for hanging up.
    /// </summary>
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(5);

    public HandUhr Uhr { get; } = new();
    public TestErkennung Erkennung { get; } = new();
    public TestLautsprecher Lautsprecher { get; } = new();
    public TestModell Modell { get; } = new();
    public TelefonDialog Dialog { get; }
    public SprachGespraech Gespraech { get; }
    public CancellationTokenSource Abbruch { get; } = new();
    public Task Lauf { get; private set; } = Task.CompletedTask;

    public Gespraechsaufbau()
    {
        // The dialog gets the hand clock too, so its timing follows the test's clock.
        Dialog = new TelefonDialog(Modell, new Betrieb { Name = "Testbetrieb" }, zeit: Uhr) { Anrufernummer = "+4917012345678" };
        // Short pauses keep the number of clock steps small: a 300 ms sentence-end pause takes
        // twelve 25 ms steps.
        Gespraech = new SprachGespraech(Dialog, Erkennung, new TestStimme(), new TestMikrofon(), Lautsprecher, Uhr)
        {
            SatzendePause = TimeSpan.FromMilliseconds(300),
            SatzendePauseUnvollstaendig = TimeSpan.FromMilliseconds(600),
            NachfrageNachStille = TimeSpan.Zero,
        };
    }

    /// <summary>Startet das Gespräch und wartet, bis die Begrüßung gesprochen ist und zugehört wird.</summary>
    public async Task StartenAsync()
    {
        // Runs the conversation in the background so the test can speak while it is running.
        Lauf = Task.Run(() => Gespraech.AusfuehrenAsync(Abbruch.Token));
        await WartenAsync(() => Lautsprecher.Gespielt.Count > 0 && Gespraech.Zustand == SprachZustand.HoertZu);
    }

    /// <summary>
    /// endgueltig = false sends an interim recognition result instead of a final one.
    /// </summary>
    public void Sagen(string text, bool endgueltig = true) => Erkennung.Ergebnisse.Writer.TryWrite(new Transkript(text, endgueltig));

    /// <summary>Wartet in Echtzeit, ohne die Uhr zu stellen.</summary>
    public static async Task WartenAsync(Func<bool> bedingung)
    {
        var uhr = Stopwatch.StartNew();
        while (!bedingung())
        {
            if (uhr.Elapsed > Frist)
            {
                throw new TimeoutException("Bedingung nicht rechtzeitig erfüllt.");
            }
            await Task.Delay(2);
        }
    }

    /// <summary>Stellt die Uhr in 25-ms-Schritten vor, bis die Bedingung gilt.</summary>
    public async Task VorstellenBisAsync(Func<bool> bedingung)
    {
        // After each 25 ms step the loop waits 3 ms of real time so the thread-pool callbacks and
        // the conversation can react before the condition is checked again.
        var uhr = Stopwatch.StartNew();
        while (!bedingung())
        {
            if (uhr.Elapsed > Frist)
            {
                throw new TimeoutException("Bedingung nicht rechtzeitig erfüllt.");
            }
            Uhr.Vorstellen(TimeSpan.FromMilliseconds(25));
            await Task.Delay(3);
        }
    }

    /// <summary>Beendet den Audiostrom und wartet auf das Ende des Gesprächs.</summary>
    public async Task AuflegenAsync()
    {
        // Completing the channel ends the transcript stream. WaitAsync throws TimeoutException if
        // the run does not finish within Frist, and passes on any exception from the run.
        Erkennung.Ergebnisse.Writer.TryComplete();
        await Lauf.WaitAsync(Frist);
    }
}
