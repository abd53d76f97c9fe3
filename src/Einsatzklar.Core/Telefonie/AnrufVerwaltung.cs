using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Sprache;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Core.Wissen;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Core.Telefonie;

/// <summary>
/// Nimmt ankommende Anrufe der Telefonie an und fuehrt zu jedem Anruf ein eigenes
/// <see cref="SprachGespraech"/>. Gearbeitet wird ausschliesslich gegen die anbieterunabhaengigen
/// Abstraktionen, damit das Modul testbar bleibt.
///
/// <para>
/// <b>Anrufweiterleitung:</b> Endet das <see cref="SprachGespraech"/> und enthaelt die Erfassung des
/// Dialogs eine Weiterleitung, wird der Anruf ueber <see cref="ITelephony.WeiterleitenAsync"/> an die
/// Notdienstnummer des Betriebs oder, ohne sie, an <see cref="AnrufEinstellungen.Weiterleitungsziel"/>
/// weitergeleitet; sonst wird aufgelegt.
/// </para>
/// </summary>
public sealed class AnrufVerwaltung : IDisposable
{
    /// <summary>
    /// Ansage, wenn die gewaehlte Branche nur fuer den Testbetrieb freigegeben ist.
    /// </summary>
    public const string GesperrtAnsage =
        "Dieser Anschluss ist derzeit nicht erreichbar. Auf Wiederhören.";

    private readonly ITelephony _telefonie;
    private readonly ILlmClient _llm;
    private readonly ISpeechToText _erkennung;
    private readonly ITextToSpeech _ausgabe;
    private readonly Betrieb _betrieb;
    private readonly AnrufEinstellungen _einstellungen;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;
    private readonly TimeProvider _zeit;
    private readonly AuftragsVerwaltung? _auftraege;
    private readonly BranchenVerwaltung? _branchen;
    private readonly AnnahmeEinstellungen? _annahme;
    private readonly WissensVerwaltung? _wissen;
    /// <summary>
    /// One lock guards the call list and both rejection lists. The getters return copies, so
    /// callers can enumerate them while the telephony event adds new entries.
    /// </summary>
    private readonly Lock _sperre = new();
    private readonly List<AnrufEintrag> _anrufe = [];
    private readonly List<DateTimeOffset> _gesperrt = [];
    private readonly List<DateTimeOffset> _inaktiv = [];

    /// <summary>
    /// Meldet sich an der Telefonie an und nimmt ab sofort jeden ankommenden Anruf entgegen.
    /// </summary>
    public AnrufVerwaltung(
        ITelephony telefonie,
        ILlmClient llm,
        ISpeechToText erkennung,
        ITextToSpeech ausgabe,
        Betrieb betrieb,
        AnrufEinstellungen einstellungen,
        ILoggerFactory? loggerFactory = null,
        TimeProvider? zeit = null,
        AuftragsVerwaltung? auftraege = null,
        BranchenVerwaltung? branchen = null,
        AnnahmeEinstellungen? annahme = null,
        WissensVerwaltung? wissen = null)
    {
        _telefonie = telefonie;
        _llm = llm;
        _erkennung = erkennung;
        _ausgabe = ausgabe;
        _betrieb = betrieb;
        _einstellungen = einstellungen;
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _logger = _loggerFactory.CreateLogger<AnrufVerwaltung>();
        _zeit = zeit ?? TimeProvider.System;
        _auftraege = auftraege;
        _branchen = branchen;
        _annahme = annahme;
        _wissen = wissen;

        // Calls that arrive from this point on are handled. Dispose removes this same handler.
        _telefonie.AnrufBegonnen += AnrufAnnehmen;
    }

    /// <summary>Die Telefonie, an der der Assistent haengt.</summary>
    public ITelephony Telefonie => _telefonie;

    /// <summary>
    /// Anrufe, die der Assistent seit dem Start angenommen hat, der neueste zuerst.
    /// </summary>
    public IReadOnlyList<AnrufEintrag> Anrufe
    {
        get
        {
            // The list is copied under the lock and reversed, so the newest call comes first and
            // later additions do not change the returned list.
            using (_sperre.EnterScope()) return _anrufe.AsEnumerable().Reverse().ToList();
        }
    }

    /// <summary>Jede Aenderung an den <see cref="Anrufe">Anrufen</see> oder an den Zaehlern abgewiesener Anrufe.</summary>
    public event Action? Geaendert;

    /// <summary>
    /// Die zuletzt gestartete Bearbeitung eines Anrufs; erlaubt, auf ihr Ende zu warten.
    /// </summary>
    public Task? LetzteBearbeitung { get; private set; }

    /// <summary>
    /// Zeitpunkte der Anrufe, die der Assistent <b>nicht angenommen</b> hat, weil die gewaehlte
    /// Branche nur fuer den Testbetrieb freigegeben ist.
    /// </summary>
    public IReadOnlyList<DateTimeOffset> GesperrteAnrufe

    {
        get
        {
            using (_sperre.EnterScope()) return [.. _gesperrt];
        }
    }

    /// <summary>
    /// Zeitpunkte der Anrufe, die der Assistent <b>nicht angenommen</b> hat, weil er ausgeschaltet
    /// war oder die Betriebsart den Anruf nicht annahm.
    /// </summary>
    public IReadOnlyList<DateTimeOffset> InaktivAbgewieseneAnrufe

    {
        get
        {
            using (_sperre.EnterScope()) return [.. _inaktiv];
        }
    }

    /// <summary>
    /// Die Annahmeeinstellungen, nach denen der Assistent entscheidet; <c>null</c>, wenn jeder
    /// Anruf angenommen wird.
    /// </summary>
    public AnnahmeEinstellungen Annahme => _annahme!;

    /// <summary>
    /// Startet die Bearbeitung des Anrufs, ohne den Aufrufer zu blockieren.
    /// </summary>
    private void AnrufAnnehmen(TelefonAnruf anruf)
    {
        // The task is stored, not awaited, so the raiser of the event is not blocked. With
        // overlapping calls, only the most recently started one is kept here.
        LetzteBearbeitung = BearbeitenAsync(anruf);
    }

    /// <summary>Der ganze Ablauf eines Anrufs von der Annahme bis zum Ende.</summary>
    private async Task BearbeitenAsync(TelefonAnruf anruf)
    {
        // The branch is read for every call, so a change of the active branch takes effect on the
        // next call.
        var branche = await BrancheAsync().ConfigureAwait(false);
        // A test-only branch rejects the call before the knowledge base is loaded or a dialog is
        // built.
        if (branche.NurTestbetrieb)
        {
            await AbweisenAsync(anruf, _gesperrt, GesperrtAnsage, "Die gewählte Branche ist nur für den Testbetrieb freigegeben")
                .ConfigureAwait(false);
            return;
        }

        // If the knowledge base cannot be read, only the exception type is logged and the call
        // continues with the empty knowledge base.
        var wissen = _wissen is null
            ? Betriebswissen.Leer
            : await _wissen.LadenOderLeerAsync(ex =>
                _logger.LogError("Wissensbasis nicht lesbar ({Fehlertyp}); Anruf ohne Wissensbasis", ex.GetType().Name)).ConfigureAwait(false);

        if (_annahme is not null)
        {
            // A null decision counts as accepting. Only a decision whose Aktiv is false rejects
            // the call.
            var entscheidung = AnnahmeRegel.Pruefen(_annahme, wissen.Oeffnungszeiten, Ortszeit.Jetzt(_zeit));
            if (entscheidung is not null && !entscheidung.Aktiv)
            {
                await AbweisenAsync(anruf, _inaktiv, AnnahmeRegel.InaktivAnsage, $"Der Assistent ist nicht aktiv ({entscheidung.Grund})")
                    .ConfigureAwait(false);
                return;
            }
        }

        // The forwarding target is chosen the same way here and after the conversation: the
        // emergency number first, the configured target if that is blank.
        var dialog = new TelefonDialog(_llm, _betrieb, branche, Kanal.Telefon, _zeit, wissen)
        {
            Anrufernummer = anruf.Rufnummer,
            FuellsatzBeiZweiterRunde = true,
            // Eine Verbindung kann der Dialog nur anbieten, wenn es ein Weiterleitungsziel gibt.
            VerbindungsversuchMoeglich = !string.IsNullOrWhiteSpace(
                string.IsNullOrWhiteSpace(_betrieb.NotdienstNummer) ? _einstellungen.Weiterleitungsziel : _betrieb.NotdienstNummer),
        };

        var gespraech =
            new SprachGespraech(dialog, _erkennung, _ausgabe, anruf.Eingabe, anruf.Ausgabe, _zeit, _loggerFactory.CreateLogger<SprachGespraech>())
            {
                UnterbrechenErlaubt = _einstellungen.UnterbrechenErlaubt,
                SatzendePause = _einstellungen.SatzendePause,
                SatzendePauseUnvollstaendig = _einstellungen.SatzendePauseUnvollstaendig,
                NachfrageNachStille = _einstellungen.NachfrageNachStille,
                FuellsatzNachDenkpause = SprachGespraech.StandardFuellsatzNachDenkpause,
                HoerfensterNachAbschluss = SprachGespraech.StandardHoerfenster
            };

        // The entry is listed before the conversation runs, so observers see the call while it is
        // in progress.
        var eintrag = new AnrufEintrag(anruf, gespraech, _zeit.GetLocalNow());
        using (_sperre.EnterScope())
            _anrufe.Add(eintrag);
        // Subscribed only for the lifetime of this call and removed again in finally.
        gespraech.Geaendert += Melden;
        _logger.LogInformation("Anruf {Richtung} angenommen", anruf.Richtung);
        Melden();

        // Cancelled when the line ends, so a caller hanging up interrupts the running
        // conversation.
        using var abbruch = new CancellationTokenSource();
        _ = anruf.Beendet.ContinueWith(_ =>
        {
            // Endet die Leitung erst nach dem Anruf, ist die Quelle schon freigegeben.
            try { abbruch.Cancel(); }
            catch (ObjectDisposedException) { }
        }, TaskScheduler.Default);
        try
        {
            await gespraech.AusfuehrenAsync(abbruch.Token).ConfigureAwait(false);

            // Hat der Anrufer bereits aufgelegt, bleibt nichts weiterzuleiten oder aufzulegen.
            if (!anruf.Beendet.IsCompleted)
            {
                var weiterleitungsziel = string.IsNullOrWhiteSpace(_betrieb.NotdienstNummer)
                    ? _einstellungen.Weiterleitungsziel
                    : _betrieb.NotdienstNummer;
                // Forwarding needs both a dialog result that asks for it and a non-blank target.
                // In every other case the call is hung up.
                if (dialog.Erfassung.IstWeitergeleitet && !string.IsNullOrWhiteSpace(weiterleitungsziel))
                {
                    _logger.LogInformation("Anruf wird weitergeleitet");
                    // CancellationToken.None keeps forwarding independent of abbruch, which may
                    // already be cancelled at this point.
                    await _telefonie.WeiterleitenAsync(anruf.AnrufId, weiterleitungsziel, CancellationToken.None)
                        .ConfigureAwait(false);
                    eintrag.Status = AnrufStatus.Weitergeleitet;
                }
                else
                {
                    await _telefonie.AuflegenAsync(anruf.AnrufId, CancellationToken.None).ConfigureAwait(false);
                    eintrag.Status = AnrufStatus.Beendet;
                }
            }
            else
                eintrag.Status = AnrufStatus.Beendet;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Fehler im Anruf");
            eintrag.Status = AnrufStatus.Fehler;
            eintrag.Fehler = ex.Message;
            // Hanging up after a failure is best effort. Its own exception is only logged, so the
            // finally block still runs.
            try { await _telefonie.AuflegenAsync(anruf.AnrufId, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex2) { _logger.LogWarning(ex2, "Auflegen nach Fehler fehlgeschlagen"); }
        }
        finally
        {
            // Unsubscribed before the final notification, so no further conversation changes reach
            // observers after the call is finished.
            gespraech.Geaendert -= Melden;
            _logger.LogInformation("Anruf beendet ({Status})", eintrag.Status);
            // Orders are stored on every path, including failures, so data captured in a broken
            // call is kept.
            await AuftragAblegenAsync(dialog).ConfigureAwait(false);
            Melden();
        }
    }

    /// <returns>
    /// Die aktive Branche; ohne Branchenverwaltung oder bei nicht lesbarer Konfiguration die
    /// Standardvorlage, damit der Anruf trotzdem laeuft.
    /// </returns>
    private async Task<Branche> BrancheAsync()
    {
        // Without branch management, every call runs with the handwerk standard template.
        if (_branchen is null)
            return Standardvorlagen.Standard();
        try
        {
            return await _branchen.AktiveAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, not its message.
            _logger.LogError("Branchenkonfiguration nicht lesbar ({Fehlertyp}); Anruf läuft mit der Standardvorlage", ex.GetType().Name);
            return Standardvorlagen.Standard();
        }
    }

    /// <summary>
    /// Nimmt den Anruf nicht an: zaehlt ihn, spielt die Ansage ab und legt auf; scheitert die
    /// Ansage, wird direkt aufgelegt.
    /// </summary>
    private async Task AbweisenAsync(TelefonAnruf anruf, List<DateTimeOffset> zaehler, string ansage, string grund)
    {
        // The call is counted before the announcement, so the rejection is recorded even if the
        // caller has already hung up or the announcement fails.
        using (_sperre.EnterScope())
            zaehler.Add(_zeit.GetLocalNow());
        _logger.LogWarning("Anruf nicht angenommen: {Grund}", grund);
        Melden();
        // The caller is already gone, so there is nothing to announce or hang up.
        if (anruf.Beendet.IsCompleted)
            return;
        try
        {
            await _telefonie.AnsageUndAuflegenAsync(anruf.AnrufId, ansage, CancellationToken.None).ConfigureAwait(false);
            // This return skips the fallback hang-up. That hang-up is reached only when the
            // announcement throws.
            return;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Ansage beim nicht angenommenen Anruf fehlgeschlagen ({Fehlertyp}); es wird direkt aufgelegt", ex.GetType().Name);
        }
        try { await _telefonie.AuflegenAsync(anruf.AnrufId, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning("Auflegen des nicht angenommenen Anrufs fehlgeschlagen ({Fehlertyp})", ex.GetType().Name); }
    }

    private async Task AuftragAblegenAsync(TelefonDialog dialog)
    {
        if (_auftraege is null)
            return;

        // Called before the orders are read, also for calls that ended normally.
        dialog.VorzeitigBeenden();
        foreach (var auftrag in dialog.Auftraege)
        {
            // Each order is stored on its own. One failure is logged and the remaining orders are
            // still stored.
            try { await _auftraege.AblegenAsync(auftrag).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogError(ex, "Auftrag konnte nicht gespeichert werden"); }
        }
    }

    private void Melden() => Geaendert?.Invoke();

    /// <summary>Meldet sich von der Telefonie ab. Ein laufender Anruf endet mit der Leitung.</summary>
    public void Dispose()
    {
        // Only unsubscribes. Calls already running continue until their line ends.
        _telefonie.AnrufBegonnen -= AnrufAnnehmen;
    }
}
