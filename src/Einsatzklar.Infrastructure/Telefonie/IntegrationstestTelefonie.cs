using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Pilot;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Anrufsperre des Integrationstest-Modus (docs/integrationstest_modus.md, Abschnitt 3). Annahme der
/// erwarteten eingehenden Anrufe ist erlaubt; Weiterleitung und ausgehende Anrufe gibt es nicht.
/// Die Grenzen werden bei jedem Anruf neu geprüft; wird eine Grenze erreicht, wird der verbundene
/// Anruf beendet.
/// </summary>
public sealed class IntegrationstestTelefonie : ITelephony, IHostedService, IAsyncDisposable
{
    /// <summary>Wie lange ein Aufruf der Auflegen-Antwort höchstens abwarten darf. Eine
    /// Sitzungsgrenze, die Höchstdauer oder ein Abbruch wartet sonst unbegrenzt auf einen
    /// eingefrorenen Twilio-Aufruf.</summary>
    public static readonly TimeSpan AuflegenFrist = TimeSpan.FromSeconds(5);

    /// <summary>Sprachbudget eines einzelnen Anrufs.</summary>
    public static readonly SprachGrenzen SprachGrenzenJeAnruf =
        new(3000, 180, 40, 1, 220);

    /// <summary>
    /// Anrufdatei: je angenommenem Anruf eine Zeile mit Anrufkennung und Fristbeginn.
    /// </summary>
    public const string AnrufeDatei = "integrationstest-anrufe.txt";

    /// <summary>
    /// Eine Zeile der Anrufdatei: Anrufkennung und Fristbeginn in UTC-Ticks.
    /// </summary>
    private static readonly Regex AnrufZeile = new(
        "\\ACA[0-9a-f]{32};[0-9]{1,19}\\z", RegexOptions.CultureInvariant);

    private readonly ITelephony _innen;
    private readonly IHostedService _dienst;
    private readonly IntegrationstestZulassung _zulassung;
    private readonly ILogger _logger;
    private readonly TimeSpan _maxDauer;
    private readonly TimeSpan _nachfrist;
    private readonly Func<DateTimeOffset> _jetzt;
    private readonly IStromSteuerung? _steuerung;
    private readonly string? _anrufeDatei;
    private readonly bool _zustandUnklar;
    private readonly CancellationTokenSource _ende = new();
    private readonly object _sperre = new();
    private readonly HashSet<string> _aktiv = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Laufend> _laufend = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _fristbeginn = new(StringComparer.Ordinal);
    private bool _sitzungBeendet;

    /// <summary>Ein laufender Anruf mit dem Abbruch seiner Sprachdienste und seinem Budget.</summary>
    private sealed record Laufend(CancellationTokenSource Sprache, SprachBudget Budget);

    /// <summary>
    /// The Twilio telephony serves as inner telephony, hosted service and media-stream control. The
    /// grace period is 15 s.
    /// </summary>
    public IntegrationstestTelefonie(
        TwilioTelefonie twilio,
        IntegrationstestZulassung zulassung,
        ILogger<IntegrationstestTelefonie> logger,
        string? ordner)
        : this(twilio, twilio, zulassung, logger, Integrationstest.MaxAnrufdauer,
            static () => DateTimeOffset.UtcNow, twilio, ordner, TimeSpan.FromSeconds(15))
    {
    }

    /// <summary>
    /// Without control or folder, deadline starts are not persisted.
    /// </summary>
    internal IntegrationstestTelefonie(
        ITelephony innen,
        IHostedService dienst,
        IntegrationstestZulassung zulassung,
        ILogger logger,
        TimeSpan maxDauer,
        Func<DateTimeOffset> jetzt)
        : this(innen, dienst, zulassung, logger, maxDauer, jetzt, null, null, TimeSpan.FromSeconds(15))
    {
    }

    internal IntegrationstestTelefonie(
        ITelephony innen,
        IHostedService dienst,
        IntegrationstestZulassung zulassung,
        ILogger logger,
        TimeSpan maxDauer,
        Func<DateTimeOffset> jetzt,
        IStromSteuerung? steuerung,
        string? ordner,
        TimeSpan nachfrist)
    {
        _innen = innen;
        _dienst = dienst;
        _zulassung = zulassung;
        _logger = logger;
        _maxDauer = maxDauer;
        _jetzt = jetzt;
        _steuerung = steuerung;
        _nachfrist = nachfrist;
        // Ohne Ordner wird der Fristbeginn nicht gespeichert (im Unit-Test).
        if (ordner is not null)
        {
            _anrufeDatei = Path.Combine(ordner, AnrufeDatei);
            // If the call file cannot be read cleanly, every incoming call is rejected for the
            // lifetime of this instance, because Begonnen checks this flag and nothing resets it.
            _zustandUnklar = !AnrufeLaden(_anrufeDatei, _fristbeginn);
            if (_zustandUnklar)
                logger.LogWarning(
                    "INTEGRATIONSTEST: {Datei} ist unklar; es werden keine Anrufe angenommen", AnrufeDatei);
        }
        // Subscribing last means no call can arrive before the stored deadline starts are loaded.
        _innen.AnrufBegonnen += Begonnen;
    }

    public bool IstKonfiguriert => _innen.IstKonfiguriert;
    public string? Hinweis => _innen.Hinweis;
    public string? Stoerung => _sitzungBeendet
        ? "Die Testsitzung ist beendet; es werden keine Anrufe mehr angenommen."
        : _innen.Stoerung;
    public string? TestZielnummer => null;
    public event Action<TelefonAnruf>? AnrufBegonnen;

    /// <summary>Für den Selbsttest: ob die Sitzungsfrist abgelaufen ist.</summary>
    public bool SitzungBeendet => _sitzungBeendet;

    /// <summary>Für den Selbsttest: Zahl der laufenden Anrufe.</summary>
    public int Laufende { get { lock (_sperre) return _laufend.Count; } }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // If no time is left, the inner service is never started.
        var rest = _zulassung.Zustand.SitzungsEnde - _jetzt();
        if (rest <= TimeSpan.Zero)
        {
            _sitzungBeendet = true;
            _zulassung.Sperren();
            _logger.LogWarning(
                "INTEGRATIONSTEST: Sitzung des Testordners bereits beendet; Telefonie nicht gestartet");
            return;
        }
        await _dienst.StartAsync(cancellationToken).ConfigureAwait(false);
        _ = SitzungsEndeAsync(rest);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancelling first ends the session timer and any pending deadline waits before the inner
        // service stops.
        _ende.Cancel();
        await _dienst.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        _ende.Cancel();
        _innen.AnrufBegonnen -= Begonnen;
        if (_dienst is IAsyncDisposable d) await d.DisposeAsync().ConfigureAwait(false);
    }

    // --- ausgehende Anrufe und weiterführende Aktionen sind gesperrt ------------
    public Task<string> TestanrufStartenAsync(CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException("Ausgehende Testanrufe sind im Integrationstest gesperrt.");

    public Task WeiterleitenAsync(string anrufId, string zielnummer, CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("INTEGRATIONSTEST: Weiterleitung gesperrt, Anruf wird beendet");
        return BeendenAsync(anrufId, "Weiterleitung gesperrt");
    }

    public Task AuflegenAsync(string anrufId, CancellationToken cancellationToken = default) =>
        BeendenAsync(anrufId, "Auflegen");

    /// <summary>Eine Ansage mit anschließendem Auflegen wird an die innere Telefonie durchgereicht.</summary>
    public Task AnsageUndAuflegenAsync(string anrufId, string ansage, CancellationToken cancellationToken = default) =>
        _innen.AnsageUndAuflegenAsync(anrufId, ansage, cancellationToken);

    public Task<string> VerbindungPruefenAsync(CancellationToken cancellationToken = default) =>
        _innen.VerbindungPruefenAsync(cancellationToken);

    /// <summary>
    /// Der einzige laufende Anruf zur Sprachzustellung, samt Abbruch und Budget seiner
    /// Sprachdienste; nach der Sitzungsgrenze, nach einem Sprachdienst-Stopp oder bei mehr als
    /// einem Anruf ist keiner zugänglich.
    /// </summary>
    internal bool SprachZugang(out string anrufId, out CancellationToken ende, out SprachBudget? budget)
    {
        lock (_sperre)
        {
            // With more than one entry, no call is exposed, so speech is never routed to an
            // ambiguous call.
            if (!_sitzungBeendet && _laufend.Count == 1)
            {
                var (id, laufend) = _laufend.First();
                if (!laufend.Sprache.IsCancellationRequested && laufend.Budget.Gestoppt is null)
                {
                    anrufId = id;
                    ende = laufend.Sprache.Token;
                    budget = laufend.Budget;
                    return true;
                }
            }
        }
        // On failure the out values are an empty ID, a default token and no budget.
        anrufId = "";
        ende = default;
        budget = null;
        return false;
    }

    /// <summary>
    /// Ein Sprachdienst ist an einer Grenze stehen geblieben oder mit einem Fehler ausgefallen;
    /// der Anruf wird beendet.
    /// </summary>
    internal void SprachGestoppt(string anrufId)
    {
        _logger.LogWarning("INTEGRATIONSTEST: Sprachdienste gestoppt (Grenze erreicht oder Fehler); "
            + "Anruf wird beendet");
        _ = BeendenAsync(anrufId, "Sprachgrenze");
    }

    private void Begonnen(TelefonAnruf anruf)
    {
        // Sitzung beendet, ein weiterer Anruf nebenbei, Höchstdauer oder Zugang nicht speicherbar:
        // sofort beenden statt annehmen (docs/integrationstest_modus.md, Abschnitte 3 und 4).
        // Anrufzustand unklar: keine Anrufe annehmen, solange der Zustand nicht feststeht.
        string? ablehnung = null;
        var frist = DateTimeOffset.MinValue;
        lock (_sperre)
        {
            // The checks run in order. Verankern only writes when no other call is active and the
            // session is neither ended nor unclear.
            if (_sitzungBeendet) ablehnung = "Sitzung beendet";
            else if (_zustandUnklar) ablehnung = "Anrufzustand unklar";
            else if (_aktiv.Count >= 1) ablehnung = "bereits ein Anruf aktiv";
            else if (!Verankern(anruf.AnrufId, out var beginn)) ablehnung = "Anrufzustand nicht speicherbar";
            else if ((frist = beginn + _maxDauer) <= _jetzt()) ablehnung = "Höchstdauer bereits erreicht";
            if (ablehnung is null)
            {
                // _aktiv and _laufend are filled under one lock. _aktiv.Count >= 1 thereby limits
                // the session to one call.
                _aktiv.Add(anruf.AnrufId);
                _laufend[anruf.AnrufId] = new Laufend(new CancellationTokenSource(),
                    new SprachBudget(SprachGrenzenJeAnruf, SprachPreise.S0Konservativ, null));
            }
        }

        if (ablehnung is not null)
        {
            // Passing anruf.Beendet makes EndeUeberwachenAsync lock the session if the rejected
            // call does not end.
            _ = BeendenAsync(anruf.AnrufId, ablehnung, anruf.Beendet);
            return;
        }

        // Nach dem Ende des Anrufs die Sprachdienste abbrechen und das Ende der Zulassung melden.
        _ = anruf.Beendet.ContinueWith(_ =>
        {
            Laufend? laufend;
            lock (_sperre)
            {
                _aktiv.Remove(anruf.AnrufId);
                _laufend.Remove(anruf.AnrufId, out laufend);
            }
            laufend?.Sprache.Cancel();
            _zulassung.AnrufBeendet(anruf.AnrufId);
        }, TaskScheduler.Default);
        _ = HoechstdauerAsync(anruf, frist);
        // Subscribers only see calls that were accepted.
        AnrufBegonnen?.Invoke(anruf);
    }

    /// <summary>
    /// Bestimmt den Fristbeginn des Anrufs als den frühesten aus der eigenen Uhr, der Zulassung des
    /// Media Streams und einem bereits gespeicherten Eintrag. Ein neuer Fristbeginn wird vor der
    /// Annahme in die Anrufdatei geschrieben.
    /// </summary>
    private bool Verankern(string anrufId, out DateTimeOffset beginn)
    {
        var jetzt = _jetzt();
        beginn = jetzt;
        // The earliest time wins, so the deadline can only move earlier. Example: now 10:05,
        // stream admitted at 10:03, stored 10:01 gives a start of 10:01.
        if (_steuerung?.ZugelassenUm(anrufId) is { } bis && bis < beginn) beginn = bis;

        // A call that is already recorded, for example after a restart, is not written again and
        // keeps its stored start.
        if (_fristbeginn.TryGetValue(anrufId, out var eingetragen))
        {
            if (eingetragen < beginn) beginn = eingetragen;
            return true;
        }
        // The file is written before _fristbeginn is updated. If writing fails, the call is
        // unrecorded and gets rejected.
        if (_anrufeDatei is not null)
        {
            try
            {
                // Fristbeginn durchschreibend auf den Dateispeicher bringen, bevor der Anruf
                // angenommen wird.
                using (var datei = new FileStream(_anrufeDatei, FileMode.Append, FileAccess.Write,
                    FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    using var schreiber = new StreamWriter(datei);
                    // The line must match AnrufZeile. An ID of any other form makes the next load
                    // fail and the state unclear.
                    schreiber.Write(anrufId + ";" + beginn.UtcTicks.ToString(CultureInfo.InvariantCulture) + "\n");
                    schreiber.Flush();
                    // Flush(true) also pushes the operating-system buffers to the storage device.
                    datei.Flush(true);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        _fristbeginn[anrufId] = beginn;
        return true;
    }

    /// <summary>
    /// Anrufdatei lesen. Eine fehlende Datei ist ein leerer, aber gesicherter Zustand; eine
    /// fehlerhafte Zeile, eine doppelte Anrufkennung oder ein Lesefehler macht den Zustand unklar.
    /// </summary>
    private static bool AnrufeLaden(string datei, Dictionary<string, DateTimeOffset> ziel)
    {
        if (!File.Exists(datei)) return true;
        try
        {
            // Only '\n' separates lines. The empty element after the final newline is skipped at
            // the next line.
            foreach (var zeile in File.ReadAllText(datei).Split('\n'))
            {
                if (zeile.Length == 0) continue;
                if (!AnrufZeile.IsMatch(zeile)) return false;
                var teil = zeile.Split(';');
                // NumberStyles.None allows only digits. Nineteen digits can exceed long.MaxValue,
                // which throws OverflowException and is caught below.
                var ticks = long.Parse(teil[1], NumberStyles.None, CultureInfo.InvariantCulture);
                // This is checked before construction because the DateTimeOffset constructor
                // throws on ticks beyond its maximum. A duplicate ID also makes the state unclear.
                if (ticks > DateTimeOffset.MaxValue.UtcTicks
                    || !ziel.TryAdd(teil[0], new DateTimeOffset(ticks, TimeSpan.Zero)))
                    return false;
            }
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or OverflowException)
        {
            return false;
        }
    }

    private async Task HoechstdauerAsync(TelefonAnruf anruf, DateTimeOffset frist)
    {
        // Task.Delay throws on negative durations other than -1 ms, so an already expired deadline
        // waits zero.
        var warten = frist - _jetzt();
        if (warten < TimeSpan.Zero) warten = TimeSpan.Zero;
        // If _ende is cancelled, WhenAny returns the cancelled delay without throwing. So stopping
        // or disposing also ends a running call.
        var erster = await Task.WhenAny(anruf.Beendet, Task.Delay(warten, _ende.Token)).ConfigureAwait(false);
        // IsCompleted avoids hanging up a call that ended at the same moment as the deadline.
        if (erster != anruf.Beendet && !anruf.Beendet.IsCompleted)
            await BeendenAsync(anruf.AnrufId, "Höchstdauer erreicht", anruf.Beendet).ConfigureAwait(false);
    }

    private async Task SitzungsEndeAsync(TimeSpan rest)
    {
        try
        {
            await Task.Delay(rest, _ende.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        await SitzungBeendenAsync().ConfigureAwait(false);
    }

    internal async Task SitzungBeendenAsync()
    {
        string[] aktive;
        lock (_sperre)
        {
            // The flag and the snapshot are taken under the same lock that Begonnen checks first.
            // A call is therefore either in the snapshot or rejected with "Sitzung beendet".
            _sitzungBeendet = true;
            aktive = _aktiv.ToArray();
        }
        _zulassung.Sperren();
        _logger.LogWarning("INTEGRATIONSTEST: Sitzungsende erreicht; keine weiteren Anrufe");
        foreach (var anrufId in aktive)
            await BeendenAsync(anrufId, "Sitzungsende").ConfigureAwait(false);
        await _dienst.StopAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async Task BeendenAsync(string anrufId, string grund, Task? beendet = null)
    {
        _logger.LogWarning("INTEGRATIONSTEST: Anruf wird beendet ({Grund})", grund);
        Laufend? laufend;
        lock (_sperre)
        {
            // The entry is only read here; it is removed solely by the continuation on
            // anruf.Beendet.
            _laufend.TryGetValue(anrufId, out laufend);
        }
        // Speech is cancelled before the hang-up, so speech services stop even if the hang-up
        // hangs or fails.
        laufend?.Sprache.Cancel();
        try
        {
            // WaitAsync stops waiting after AuflegenFrist and throws TimeoutException, which the
            // catch below logs. The caller's token is deliberately not passed, so a cancelled
            // caller cannot skip the hang-up.
            await _innen.AuflegenAsync(anrufId, default).WaitAsync(AuflegenFrist).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogWarning("INTEGRATIONSTEST: Auflegen fehlgeschlagen ({Fehler})", e.GetType().Name);
        }
        // Local disconnection runs whether or not the hang-up succeeded.
        if (_steuerung?.LokalTrennen(anrufId) == true)
            _logger.LogWarning("INTEGRATIONSTEST: Media Stream lokal getrennt");
        // End monitoring only happens when the caller passes the call's completion task; the paths
        // from AuflegenAsync, WeiterleitenAsync, SprachGestoppt and SitzungBeendenAsync do not.
        if (beendet is not null)
            _ = EndeUeberwachenAsync(beendet);
    }

    private async Task EndeUeberwachenAsync(Task beendet)
    {
        try
        {
            // If the call is not completed within the grace period (15 s by default), the session
            // is locked and the inner service is stopped.
            await beendet.WaitAsync(_nachfrist).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.LogError(
                "INTEGRATIONSTEST: Anruf nach dem Beenden nicht als beendet erkannt; Sitzung gesperrt, Webserver gestoppt");
            lock (_sperre)
            {
                _sitzungBeendet = true;
            }
            _zulassung.Sperren();
            await _dienst.StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // Ein mit Fehler abgeschlossener Anruf gilt ebenfalls als beendet.
        }
    }
}
