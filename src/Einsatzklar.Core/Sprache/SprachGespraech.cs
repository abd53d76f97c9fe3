using System.Text.RegularExpressions;
using System.Threading.Channels;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Dialog;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Core.Sprache;

/// <summary>
/// Führt das Telefongespräch per Sprache: Erkennung der Äußerungen des Anrufers, Ansagen über die Sprachausgabe,
/// Unterbrechungen durch den Anrufer, Füllsätze in Denkpausen und Sicherheitssätze, deren Wiedergabe quittiert wird.
/// </summary>
public sealed partial class SprachGespraech
{
    /// <summary>Empfohlene Denkpause, nach der ein Füllsatz gesprochen wird.</summary>
    public static readonly TimeSpan StandardFuellsatzNachDenkpause = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Wie lange nach einer unterbrochenen Ansage höchstens auf den Anrufer gewartet wird, bevor Gefahrhinweise oder
    /// unterbrochene Sicherheitssätze gesprochen werden.
    /// </summary>
    public static readonly TimeSpan WiederaufnahmeHoechstensWarten = TimeSpan.FromSeconds(4);

    /// <summary>Wie lange höchstens auf die Quittungen der Wiedergabe für Sicherheitssätze gewartet wird.</summary>
    public static readonly TimeSpan QuittungenHoechstensWarten = TimeSpan.FromSeconds(2);

    /// <summary>Empfohlene Dauer des Hörfensters nach der Abschlussansage.</summary>
    public static readonly TimeSpan StandardHoerfenster = TimeSpan.FromMilliseconds(1500);

    /// <summary>Obergrenze für das Hörfenster: eine Äußerung, die länger dauert, beendet es unabhängig vom Satzende.</summary>
    public static readonly TimeSpan HoerfensterAeusserungHoechstens = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Einzelne Worte, die nach einer Unterbrechung auch allein übernommen werden, sofern sie nicht in den eigenen
    /// Ansagen vorkommen.
    /// </summary>
    public static readonly IReadOnlySet<string> SicherheitsEinwoerter = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "feuer", "gas", "hilfe", "rauch", "raus",
    };

    /// <summary>Nach dieser Stille ohne Sprechende und ohne Ergebnis wird eine Äußerung doch als beendet gewertet.</summary>
    private static readonly TimeSpan HaengendeAeusserung = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Letters and digits in any script; counts words for the single-word rule.
    /// </summary>
    private static readonly Regex EinWort = new(@"[\p{L}\p{N}]+", RegexOptions.CultureInvariant);

    /// <summary>Ab wann auf Quittungen gewartet wird, wenn vorher schon ein Hörfenster begonnen hat.</summary>
    private long? _quittungenAb;

    /// <summary>Sicherheitssätze, deren Wiedergabe noch nicht quittiert ist, nach ihrem Text.</summary>
    private readonly Dictionary<string, Sicherheitssatz> _unbelegteSicherheitssaetze = new(StringComparer.Ordinal);

    /// <summary>Wie viele Aussagen nach einer unterbrochenen Ansage höchstens in den Verlauf übernommen werden.</summary>
    public const int MaxAussagenNachUnterbrechung = 3;

    /// <summary>Längste Aussage, die ungekürzt übernommen wird.</summary>
    public const int MaxZeichenJeAussage = 500;

    /// <summary>Die zuletzt unterbrochene Sicherheitsansage, nach der noch auf den Anrufer gewartet wird.</summary>
    private Ansage? _fallA;

    /// <summary>Aussagen, die während des Wartens nach einer unterbrochenen Sicherheitsansage gelesen wurden.</summary>
    private readonly List<Aussage> _fallAPuffer = [];

    /// <summary>
    /// Caps how many statements FallAAbwartenAsync takes from the channel while waiting. Further
    /// statements stay queued for the later adoption step.
    /// </summary>
    private const int MaxFallAPuffer = 10;

    /// <summary>Der Text, in dem nach einer unterbrochenen Sicherheitsansage eine neue Gefahr erkannt wurde.</summary>
    private string? _fallAGefahrText;

    /// <summary>Zusätzlich gesprochene Hinweise, damit ihr Echo nicht als Aussage des Anrufers gilt.</summary>
    private readonly List<string> _zusaetzlichGesprochen = [];

    /// <summary>Wie lange nach der Abschlussansage noch auf Worte des Anrufers gewartet wird.</summary>
    public TimeSpan HoerfensterNachAbschluss { get; init; } = TimeSpan.Zero;

    public SprachGespraech(
        TelefonDialog dialog,
        ISpeechToText erkennung,
        ITextToSpeech ausgabe,
        IAudioEingabe mikrofon,
        IAudioAusgabe lautsprecher,
        TimeProvider? zeit = null,
        ILogger? logger = null)
    {
        _dialog = dialog;
        _erkennung = erkennung;
        _ausgabe = ausgabe;
        _mikrofon = mikrofon;
        _lautsprecher = lautsprecher;
        _zeit = zeit ?? TimeProvider.System;
        _logger = logger ?? NullLogger.Instance;
        // Silence is counted from construction, so the first pause checks do not measure from
        // timestamp 0.
        _letzteSprachaktivitaet = _zeit.GetTimestamp();
    }

    /// <summary>Wie oft eine erkannte Äußerung das Echo der eigenen Ansage war und deshalb nicht gewertet wurde.</summary>
    public int EchosIgnoriert { get; private set; }

    public TelefonDialog Dialog => _dialog;

    private readonly TelefonDialog _dialog;
    private readonly ISpeechToText _erkennung;
    private readonly ITextToSpeech _ausgabe;
    private readonly IAudioEingabe _mikrofon;
    private readonly IAudioAusgabe _lautsprecher;
    private readonly TimeProvider _zeit;
    private readonly ILogger _logger;
    private readonly Lock _sperre = new();
    /// <summary>
    /// Playback token of the newest announcement. Each Ansage constructor replaces it, and
    /// Unterbrechen cancels it.
    /// </summary>
    private CancellationTokenSource? _wiedergabe;

    /// <summary>Der Text der laufenden oder letzten Ansage, um ihr Echo zu erkennen.</summary>
    private volatile string? _letzteAnsage;

    /// <summary>Zeitstempel der letzten Sprachaktivität des Anrufers.</summary>
    private long _letzteSprachaktivitaet;

    /// <summary>Ob gerade eine Äußerung läuft, vom ersten Zwischenergebnis bis zum Endergebnis.</summary>
    private volatile bool _aeusserungLaeuft;

    private CancellationTokenSource? _fuellsatz;
    private volatile bool _fuellsatzUnterbrochen;

    /// <summary>Die letzte Ansage mit Sicherheitssätzen, deren Quittung noch aussteht.</summary>
    private Ansage? _sicherheitOffen;

    /// <summary>Ob die einmalige Wiederholung unterbrochener Sicherheitssätze bereits verbraucht ist.</summary>
    private bool _wiederaufnahmeVerbraucht;

    /// <summary>Der feste Satz nach langer Stille auf eine Frage.</summary>
    public const string NachfrageAntwort = "Entschuldigung, ich habe Sie gerade nicht verstanden. Können Sie das bitte noch einmal sagen?";

    /// <summary>Der feste Hinweis, wenn die Antwort nicht erzeugt werden konnte.</summary>
    public const string FehlerAntwort = "Entschuldigung, da ist gerade etwas schiefgelaufen. Können Sie das bitte noch einmal sagen?";

    public int Unterbrechungen { get; private set; }

    /// <summary>Wie oft unterbrochene Sicherheitssätze wiederholt wurden.</summary>
    public int Wiederaufnahmen { get; private set; }

    /// <summary>Wie oft im Gespräch ein Füllsatz nach einer Denkpause gesprochen wurde.</summary>
    public int ZeitgesteuerteFuellsaetze { get; private set; }

    /// <summary>Wie lange zuletzt auf die Quittungen der Sicherheitssätze gewartet wurde.</summary>
    public TimeSpan QuittungenGewartet { get; private set; }

    /// <summary>Wie viele Aussagen nach der unterbrochenen Ansage in den Gesprächsverlauf übernommen wurden.</summary>
    public int AussagenNachUnterbrechung { get; private set; }

    /// <summary>Wie lange das letzte Hörfenster gedauert hat.</summary>
    public TimeSpan HoerfensterGedauert { get; private set; }

    public int NachgereichteAussagen { get; private set; }

    /// <summary>Wie oft eine neue Gefahr nach einer unterbrochenen Sicherheitsansage gemeldet wurde.</summary>
    public int GefahrHinweiseInFallA { get; private set; }

    /// <summary>Wie oft eine neue Gefahr nach der Abschlussansage gemeldet wurde.</summary>
    public int GefahrHinweiseNachAbschluss { get; private set; }

    private readonly List<RundenMessung> _messungen = [];

    public SprachZustand Zustand { get; private set; }

    /// <summary>Der aktuelle Wortlaut des Anrufers im Entstehen.</summary>
    public string? Zwischentext { get; private set; }

    /// <summary>Die Messungen aller bisherigen Runden.</summary>
    public IReadOnlyList<RundenMessung> Messungen => _messungen;

    /// <summary>Ob eine erkannte Äußerung des Anrufers die eigene Ansage unterbrechen darf.</summary>
    public bool UnterbrechenErlaubt { get; init; } = true;

    /// <summary>Wie viele erkannte Wörter des Anrufers genügen, um die eigene Ansage zu unterbrechen.</summary>
    public int UnterbrechungAbWoertern { get; init; } = 2;

    /// <summary>Wie lange nach dem letzten Ergebnis Stille herrschen muss, bis die Äußerung als beendet gilt.</summary>
    public TimeSpan SatzendePause { get; init; } = TimeSpan.FromMilliseconds(900);

    /// <summary>Die längere Satzende-Pause für Äußerungen, die noch nicht vollständig wirken.</summary>
    public TimeSpan SatzendePauseUnvollstaendig { get; init; } = TimeSpan.FromMilliseconds(1800);

    /// <summary>Wie lange nach einer Frage auf eine Antwort gewartet wird, bevor einmal nachgefragt wird.</summary>
    public TimeSpan NachfrageNachStille { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>Nach welcher Denkpause ein Füllsatz gesprochen wird; null schaltet Füllsätze ab.</summary>
    public TimeSpan FuellsatzNachDenkpause { get; init; } = TimeSpan.Zero;

    /// <summary>Wie lange nach einer Unterbrechung Aussagen des Anrufers noch übernommen werden.</summary>
    public TimeSpan ErfassungNachUnterbrechung { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Meldet Änderungen am beobachtbaren Zustand, etwa für eine Anzeige.</summary>
    public event Action? Geaendert;

    /// <summary>
    /// Übernimmt nach einer unterbrochenen Sicherheitsansage höchstens <see cref="MaxAussagenNachUnterbrechung"/>
    /// Aussagen des Anrufers in den Gesprächsverlauf, ohne Echos und ohne bereits erfasste Worte.
    /// </summary>
    private void AussagenNachUnterbrechungUebernehmen(ChannelReader<Aussage> aussagen)
    {
        // Only an interrupted announcement that actually started playing qualifies. The field is
        // cleared, so adoption runs at most once per such announcement.
        if (_fallA is not { Wiedergabebeginn: { } wiedergabebeginn, UnterbrochenUm: { } unterbrochenUm })
        {
            return;
        }
        _fallA = null;

        // Echoes are checked against the last assistant entry plus the extra hints. Single words
        // are checked against all assistant texts.
        string letzteAnsage = string.Join(" ",
            new string?[] { _dialog.Verlauf.LastOrDefault(n => n.Sprecher == Sprecher.Assistent)?.Text }.Concat(_zusaetzlichGesprochen));
        // Caller texts already in the history, compared trimmed and ordinal, are not adopted
        // again.
        HashSet<string> schonErfasst = _dialog.Verlauf
            .Where(n => n.Sprecher == Sprecher.Anrufer)
            .Select(n => n.Text.Trim())
            .ToHashSet(StringComparer.Ordinal);
        string eigene = string.Join(" ", _dialog.Verlauf.Where(n => n.Sprecher == Sprecher.Assistent).Select(n => n.Text).Concat(_zusaetzlichGesprochen));

        var uebernommen = new List<string>();
        // The buffer from FallAAbwartenAsync comes first, then everything still queued. The
        // channel is emptied either way, so statements beyond the limit are dropped.
        var kandidaten = new List<Aussage>(_fallAPuffer);
        _fallAPuffer.Clear();
        while (aussagen.TryRead(out Aussage weitere))
        {
            kandidaten.Add(weitere);
        }

        foreach (Aussage kandidat in kandidaten)
        {
            string text = kandidat.Text.Trim();
            // Skips statements beyond the limit of three, statements from before playback started,
            // and statements more than ErfassungNachUnterbrechung (30 s by default) after the
            // interruption.
            if (uebernommen.Count >= MaxAussagenNachUnterbrechung
                || kandidat.Zeitpunkt < wiedergabebeginn
                || _zeit.GetElapsedTime(unterbrochenUm, kandidat.Zeitpunkt) > ErfassungNachUnterbrechung)
            {
                continue;
            }
            // A one-word statement passes only under EinwortZulaessig.
            if (Echo.Wortzahl(text) < 2 && !EinwortZulaessig(text, eigene))
            {
                continue;
            }
            if (Echo.IstEcho(text, letzteAnsage) || schonErfasst.Contains(text) || uebernommen.Contains(text))
            {
                continue;
            }
            // Cut to exactly MaxZeichenJeAussage characters: 499 characters plus the ellipsis give
            // 500.
            uebernommen.Add(text.Length <= MaxZeichenJeAussage ? text : text.Substring(0, MaxZeichenJeAussage - 1) + "…");
        }

        if (uebernommen.Count == 0)
        {
            return;
        }
        AussagenNachUnterbrechung = uebernommen.Count;
        _logger.LogInformation("{Anzahl} Aussage(n) nach der unterbrochenen Sicherheitsansage in den Gesprächsverlauf übernommen", uebernommen.Count);
        _dialog.NachDenSicherheitshinweisenGesagt(uebernommen);
        // If the hazard text seen while waiting starts with an adopted statement (ellipsis removed
        // for the comparison), the dialog records that the hazard came during the closing.
        if (_fallAGefahrText is { } gefahr && uebernommen.Any(u => gefahr.StartsWith(u.TrimEnd('…'), StringComparison.Ordinal)))
        {
            _dialog.GefahrWaehrendAbschlussVermerken();
        }
    }

    /// <summary>
    /// Wartet nach einer unterbrochenen Sicherheitsansage auf Aussagen des Anrufers und liefert die erste neue Gefahr,
    /// die darin erkannt wird; leer, wenn der Anrufer schweigt oder die Wartezeit abläuft.
    /// </summary>
    private async Task<IReadOnlyList<Gefahr>> FallAAbwartenAsync(Ansage unterbrochen, ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        // Waits at most WiederaufnahmeHoechstensWarten in total, however many statements arrive.
        long beginn = _zeit.GetTimestamp();
        string eigene = string.Join(" ", _dialog.Verlauf.Where(n => n.Sprecher == Sprecher.Assistent).Select(n => n.Text).Concat(_zusaetzlichGesprochen));
        while (true)
        {
            // Every statement read is buffered, even a skipped one, so the adoption step still
            // sees it.
            if (_fallAPuffer.Count < MaxFallAPuffer && aussagen.TryRead(out Aussage aussage))
            {
                _fallAPuffer.Add(aussage);
                // Results from before the interrupted playback belong to the earlier exchange.
                if (unterbrochen.Wiedergabebeginn is { } wiedergabebeginn && aussage.Zeitpunkt < wiedergabebeginn)
                {
                    continue;
                }
                string text = aussage.Text.Trim();
                // Checked against all own texts, not only the last announcement.
                if (Echo.IstEcho(text, eigene))
                {
                    continue;
                }
                if (_dialog.NeueGefahrNachAbschluss(text) is { Count: > 0 } gefahren)
                {
                    // Kept so the adoption step can link an adopted statement to this hazard.
                    _fallAGefahrText = text;
                    return gefahren;
                }
                continue;
            }

            if (_zeit.GetElapsedTime(beginn) >= WiederaufnahmeHoechstensWarten)
            {
                return Array.Empty<Gefahr>();
            }
            TimeSpan fehlend = _zeit.GetElapsedTime(Interlocked.Read(in _letzteSprachaktivitaet));
            if (_aeusserungLaeuft && fehlend > HaengendeAeusserung)
            {
                _aeusserungLaeuft = false;
            }
            // Ends early once the caller has been silent for SatzendePause with no utterance
            // running and nothing queued.
            if (!_aeusserungLaeuft && fehlend >= SatzendePause && aussagen.Count == 0)
            {
                return Array.Empty<Gefahr>();
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), _zeit, ct);
        }
    }

    /// <summary>
    /// True only for one word from SicherheitsEinwoerter that does not occur in the own texts. That
    /// test is a case-insensitive substring match: "Feuer!" passes unless an own text contains
    /// "feuer" anywhere, for example inside "Feuerwehr".
    /// </summary>
    private static bool EinwortZulaessig(string text, string eigeneTexte)
    {
        MatchCollection worte = EinWort.Matches(text);
        if (worte.Count != 1)
        {
            return false;
        }
        string wort = worte[0].Value;
        return SicherheitsEinwoerter.Contains(wort) && !eigeneTexte.Contains(wort, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A confirmation is sticky. Once it is true, the speaker is not asked again.
    /// </summary>
    private bool Belegt(Sicherheitssatz satz)
    {
        if (satz.Belegt)
        {
            return true;
        }
        // Without confirmable sections, complete output counts as confirmation. With them, only a
        // receipt from the speaker for the sentence's section does.
        bool belegt = !_lautsprecher.AbschnitteBelegbar
            ? satz.Ausgegeben
            : satz.Beleg is { } beleg && _lautsprecher.AbschnittBelegt(beleg);
        if (belegt)
        {
            satz.Belegt = true;
        }
        return belegt;
    }

    /// <summary>Vermerkt die Sicherheitssätze der Ansage als quittiert oder offen und liefert die Texte der offenen.</summary>
    private List<string> Auswerten(Ansage ansage)
    {
        var offen = new List<string>();
        foreach (Sicherheitssatz satz in ansage.Sicherheitssaetze)
        {
            if (Belegt(satz))
            {
                // A confirmed sentence also clears an earlier unconfirmed entry with the same
                // text.
                _unbelegteSicherheitssaetze.Remove(satz.Text);
            }
            else
            {
                // Keyed by text, so a later announcement of the same sentence replaces the older
                // entry.
                _unbelegteSicherheitssaetze[satz.Text] = satz;
                if (!offen.Contains(satz.Text))
                {
                    offen.Add(satz.Text);
                }
            }
        }
        return offen;
    }

    /// <summary>
    /// The one repetition needs an interrupted announcement, confirmable sections and active
    /// output. It is available once per conversation.
    /// </summary>
    private bool WiederaufnahmeMoeglich(Ansage ansage, List<string> offen, CancellationToken ct) =>
        offen.Count > 0 && ansage.Unterbrochen && _lautsprecher.AbschnitteBelegbar && _lautsprecher.AusgabeAktiv
        && !_wiederaufnahmeVerbraucht && !ct.IsCancellationRequested;

    /// <summary>Meldet dem Dialog, wie weit die Sicherheitssätze der letzten Ansage gesprochen wurden.</summary>
    private void SicherheitsstandMelden()
    {
        // Runs before each new answer. The previous safety announcement is evaluated once and its
        // state reported to the dialog.
        Ansage? ansage = _sicherheitOffen;
        if (ansage is null)
        {
            return;
        }
        _sicherheitOffen = null;
        List<string> offen = Auswerten(ansage);
        Sicherheitsstand stand;
        if (offen.Count == 0)
        {
            stand = Sicherheitsstand.TechnischVollstaendig;
        }
        else if (WiederaufnahmeMoeglich(ansage, offen, CancellationToken.None))
        {
            // Uses up the single repetition now. The dialog receives the open sentences to include
            // with the next answer.
            _wiederaufnahmeVerbraucht = true;
            Wiederaufnahmen++;
            stand = Sicherheitsstand.Wiederaufnahme;
            _logger.LogInformation("Unterbrochene Sicherheitssätze werden mit der nächsten Antwort einmal wiederholt ({Anzahl})", offen.Count);
        }
        else
        {
            // Tells a repetition already used apart from sentences that simply went unconfirmed.
            stand = _wiederaufnahmeVerbraucht ? Sicherheitsstand.WiederaufnahmeVerbraucht : Sicherheitsstand.Unbestaetigt;
        }
        _dialog.SicherheitsstandMelden(stand, offen);
    }

    /// <summary>
    /// Spricht am Gesprächsende neue Gefahrhinweise nach einer unterbrochenen Sicherheitsansage und wiederholt
    /// unterbrochene Sicherheitssätze einmal.
    /// </summary>
    private async Task SicherheitAmGespraechsendeAsync(ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        // At the end there is no next answer to carry the repetition, so it is spoken here.
        Ansage? offeneAnsage = _sicherheitOffen;
        _sicherheitOffen = null;
        List<string> offen = offeneAnsage is null ? [] : Auswerten(offeneAnsage);
        bool wiederaufnahme = offeneAnsage is not null && WiederaufnahmeMoeglich(offeneAnsage, offen, ct);
        Ansage? unterbrochen = _fallA;
        // Nothing to do without a possible repetition or an interrupted closing announcement.
        if (!wiederaufnahme && unterbrochen is null)
        {
            return;
        }

        try
        {
            IReadOnlyList<Gefahr> gefahren = Array.Empty<Gefahr>();
            // With an interrupted announcement, listen for a new hazard first. Otherwise only wait
            // for a pause, so the repetition does not talk over the caller.
            if (unterbrochen is not null)
            {
                gefahren = await FallAAbwartenAsync(unterbrochen, aussagen, ct);
            }
            else
            {
                await AnruferPauseAbwartenAsync(ct);
            }
            // Nothing is spoken once the session is cancelled or output has stopped.
            if (ct.IsCancellationRequested || !_lautsprecher.AusgabeAktiv)
            {
                return;
            }

            List<string> hinweise = gefahren.SelectMany(g => Saetze.Zerlegen(Gefahrensignal.Hinweis(g))).ToList();
            // Sentences already among the hazard hints are not spoken a second time.
            List<string> wiederholen = wiederaufnahme ? offen.Where(s => !hinweise.Contains(s)).ToList() : [];
            if (hinweise.Count == 0 && wiederholen.Count == 0)
            {
                return;
            }
            if (hinweise.Count > 0)
            {
                GefahrHinweiseInFallA += gefahren.Count;
                _zusaetzlichGesprochen.AddRange(hinweise);
                _logger.LogInformation("Neue Gefahr während der Abschlussantwort: Soforthinweis vor dem Gesprächsende");
            }
            if (wiederholen.Count > 0)
            {
                _wiederaufnahmeVerbraucht = true;
                Wiederaufnahmen++;
                _logger.LogInformation("Unterbrochene Sicherheitssätze werden vor dem Gesprächsende einmal wiederholt ({Anzahl})", wiederholen.Count);
            }

            Ansage gesprochen = await SicherheitssaetzeSprechenAsync(hinweise.Concat(wiederholen), ct);
            // Up to three more rounds. If the caller interrupts these hints with yet another
            // hazard, the new hints are spoken in turn.
            for (int runde = 0;
                 runde < 3 && gesprochen.Unterbrochen && gesprochen.Wiedergabebeginn.HasValue
                 && !ct.IsCancellationRequested && _lautsprecher.AusgabeAktiv;
                 runde++)
            {
                IReadOnlyList<Gefahr> weitere = await FallAAbwartenAsync(gesprochen, aussagen, ct);
                if (weitere.Count == 0 || ct.IsCancellationRequested || !_lautsprecher.AusgabeAktiv)
                {
                    break;
                }
                List<string> weitereHinweise = weitere.SelectMany(g => Saetze.Zerlegen(Gefahrensignal.Hinweis(g))).ToList();
                GefahrHinweiseInFallA += weitere.Count;
                _zusaetzlichGesprochen.AddRange(weitereHinweise);
                _logger.LogInformation("Weitere neue Gefahr während der Wiederholung: Soforthinweis");
                gesprochen = await SicherheitssaetzeSprechenAsync(weitereHinweise, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception fehler)
        {
            // Not rethrown, so the remaining end steps in AusfuehrenAsync still run.
            _logger.LogError(fehler, "Wiederholung der Sicherheitssätze fehlgeschlagen");
        }
    }

    /// <summary>
    /// Wertet die offene Sicherheitsansage aus und wartet, solange noch Abschnitte mit Sicherheitssätzen in der
    /// Wiedergabe offen sind, höchstens <see cref="QuittungenHoechstensWarten"/> lang auf ihre Quittung.
    /// </summary>
    private async Task QuittungenAbwartenAsync(CancellationToken ct)
    {
        if (_sicherheitOffen is { } offen)
        {
            _sicherheitOffen = null;
            Auswerten(offen);
        }

        // Without confirmable sections there is no receipt to wait for.
        if (!_lautsprecher.AbschnitteBelegbar)
        {
            return;
        }

        // Counts from the start of the listening window when there was one, so window and receipt
        // wait together stay near QuittungenHoechstensWarten. Example: after a 1.5 s window, about
        // 0.5 s of waiting remains here.
        long beginn = _quittungenAb ?? _zeit.GetTimestamp();
        try
        {
            while (_lautsprecher.AusgabeAktiv)
            {
                bool uebrig = false;
                // Copied because confirmed entries are removed inside the loop.
                foreach ((string text, Sicherheitssatz satz) in _unbelegteSicherheitssaetze.ToArray())
                {
                    if (Belegt(satz))
                    {
                        _unbelegteSicherheitssaetze.Remove(text);
                    }
                    else if (satz.Beleg is { } beleg && _lautsprecher.AbschnittOffen(beleg))
                    {
                        // Only sections still open in playback keep the wait going. A sentence
                        // without a receipt ID, or with a closed section, does not.
                        uebrig = true;
                    }
                }
                if (!uebrig || _zeit.GetElapsedTime(beginn) >= QuittungenHoechstensWarten)
                {
                    break;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(10), _zeit, ct);
            }
        }
        finally
        {
            QuittungenGewartet = _zeit.GetElapsedTime(beginn);
            // Only waits longer than 15 ms are logged.
            if (QuittungenGewartet > TimeSpan.FromMilliseconds(15))
            {
                _logger.LogInformation("Auf Quittungen der Sicherheitssätze {Ms} ms gewartet", (int)QuittungenGewartet.TotalMilliseconds);
            }
        }
    }

    /// <summary>
    /// Hört nach der Abschlussansage noch zu. Enthält eine Aussage des Anrufers eine neue Gefahr, wird sofort ein
    /// Hinweis gesprochen; sonst endet das Hörfenster nach Stille oder nach der Äußerungs-Obergrenze.
    /// </summary>
    private async Task HoerfensterAsync(ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        // Also the start of the receipt wait in QuittungenAbwartenAsync.
        long beginn = _zeit.GetTimestamp();
        _quittungenAb = beginn;
        Setze(SprachZustand.HoertZu);
        // Set at the first sign of caller speech and never reset. From then on the window lasts at
        // most HoerfensterAeusserungHoechstens.
        long? aktivitaet = null;
        string eigene = string.Join(" ", _dialog.Verlauf.Where(n => n.Sprecher == Sprecher.Assistent).Select(n => n.Text).Concat(_zusaetzlichGesprochen));

        try
        {
            while (!ct.IsCancellationRequested && _lautsprecher.AusgabeAktiv)
            {
                bool neue = false;
                while (aussagen.TryRead(out Aussage kandidat))
                {
                    string text = kandidat.Text.Trim();
                    // Echoes of any own text, including the extra hints, are dropped.
                    if (Echo.IstEcho(text, eigene))
                    {
                        continue;
                    }
                    neue = true;
                    aktivitaet ??= _zeit.GetTimestamp();

                    if ((_dialog.NeueGefahrNachAbschluss(text) is { Count: > 0 } gefahren))
                    {
                        // A new hazard ends the window once its hints are spoken.
                        await GefahrNachAbschlussansageAsync(gefahren, text, ct);
                        return;
                    }
                }
                // A non-echo interim result also counts as activity before any final result
                // exists.
                if (!aktivitaet.HasValue && _aeusserungLaeuft && Zwischentext is { } zwischen && !Echo.IstEcho(zwischen, eigene))
                {
                    aktivitaet = _zeit.GetTimestamp();
                }
                // With no activity, the window ends after HoerfensterNachAbschluss. At the default
                // of zero it ends on the first pass.
                if (!aktivitaet.HasValue && _zeit.GetElapsedTime(beginn) >= HoerfensterNachAbschluss)
                {
                    break;
                }
                if (aktivitaet.HasValue && _zeit.GetElapsedTime(aktivitaet.Value) >= HoerfensterAeusserungHoechstens)
                {
                    break;
                }
                // A statement arrived and the utterance is over, so there is no reason to keep
                // listening.
                if (neue && !_aeusserungLaeuft)
                {
                    break;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(25), _zeit, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Recorded on every exit, including cancellation.
            HoerfensterGedauert = _zeit.GetElapsedTime(beginn);
        }
    }

    /// <summary>Spricht die Hinweise zu einer neuen Gefahr, die nach der Abschlussansage gemeldet wurde, und hält sie im Dialog fest.</summary>
    private async Task GefahrNachAbschlussansageAsync(IReadOnlyList<Gefahr> gefahren, string aussage, CancellationToken ct)
    {
        string[] hinweise = gefahren.SelectMany(g => Saetze.Zerlegen(Gefahrensignal.Hinweis(g))).ToArray();
        GefahrHinweiseNachAbschluss += gefahren.Count;
        _zusaetzlichGesprochen.AddRange(hinweise);
        _logger.LogInformation("Neue Gefahr nach der Abschlussansage: Soforthinweis vor dem Gesprächsende");
        _dialog.GefahrNachAbschlussansageFesthalten(aussage, string.Join(" ", hinweise));
        Ansage neu = await SicherheitssaetzeSprechenAsync(hinweise, ct);
        // Receipts are timed from the end of the hints, not from the window start.
        _quittungenAb = _zeit.GetTimestamp();
        // An interrupted hint becomes the interrupted announcement used by the adoption step.
        if (neu.Unterbrochen && neu.Wiedergabebeginn.HasValue)
        {
            _fallA = neu;
        }
    }

    /// <summary>Spricht mehrere Sicherheitssätze in einer Ansage und wertet danach ihre Quittungen aus.</summary>
    private async Task<Ansage> SicherheitssaetzeSprechenAsync(IEnumerable<string> saetze, CancellationToken ct)
    {
        // Released at once and marked as safety throughout, so each sentence gets its own
        // confirmable section.
        Ansage ansage = new(this, ct, freigegeben: true);
        ansage.Sicherheitsabschnitt(true);
        foreach (string satz in saetze)
        {
            ansage.Uebergeben(satz);
        }
        ansage.Sicherheitsabschnitt(false);
        ansage.Abschliessen();
        try
        {
            await ansage.FertigAsync();
        }
        finally
        {
            // Evaluated even when playback failed, so unconfirmed sentences are recorded before
            // the exception propagates.
            Auswerten(ansage);
        }
        return ansage;
    }

    /// <summary>
    /// Wartet, bis der Anrufer eine Satzende-Pause lang still war, höchstens
    /// <see cref="WiederaufnahmeHoechstensWarten"/> lang.
    /// </summary>
    private async Task AnruferPauseAbwartenAsync(CancellationToken ct)
    {
        long beginn = _zeit.GetTimestamp();
        while (_zeit.GetElapsedTime(beginn) < WiederaufnahmeHoechstensWarten)
        {
            // Same rule as elsewhere: an utterance with no final result for longer than
            // HaengendeAeusserung counts as ended.
            TimeSpan fehlend = _zeit.GetElapsedTime(Interlocked.Read(in _letzteSprachaktivitaet));
            if (_aeusserungLaeuft && fehlend > HaengendeAeusserung)
            {
                _aeusserungLaeuft = false;
            }
            // Returns once the caller has been quiet for SatzendePause; otherwise gives up after
            // WiederaufnahmeHoechstensWarten.
            if (!_aeusserungLaeuft && fehlend >= SatzendePause)
            {
                return;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), _zeit, ct);
        }
    }

    /// <summary>
    /// Prüft, ob der Anrufer weiterspricht, bevor <paramref name="pause"/> Stille erreicht und die Antwort bereit ist.
    /// Ein dabei begonnener Füllsatz wird am Ende abgebrochen und abgewartet.
    /// </summary>
    private async Task<bool> SprichtWeiterAsync(TimeSpan pause, Ansage ansage, Task antwortAufgabe, ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        Task? fuellsatz = null;
        try
        {
            // The filler task is passed through the two delegates, so the finally block sees a
            // filler started inside the loop.
            return await SprichtWeiterAsync(pause, ansage, antwortAufgabe, aussagen, ct, () => fuellsatz, f => fuellsatz = f);
        }
        finally
        {
            // A running filler is cancelled and awaited, so it never plays alongside the answer.
            if (fuellsatz is not null && !fuellsatz.IsCompleted)
            {
                FuellsatzAbbrechen();
                await fuellsatz;
            }
        }
    }

    private async Task<bool> SprichtWeiterAsync(TimeSpan pause, Ansage ansage, Task antwortAufgabe, ChannelReader<Aussage> aussagen, CancellationToken ct,
        Func<Task?> fuellsatz, Action<Task> fuellsatzGestartet)
    {
        bool stilleGemeldet = false;
        while (true)
        {
            TimeSpan seitAktivitaet = _zeit.GetElapsedTime(Interlocked.Read(in _letzteSprachaktivitaet));
            // A hanging utterance is logged and reset, so it no longer counts as speech.
            if (_aeusserungLaeuft && seitAktivitaet > HaengendeAeusserung)
            {
                _logger.LogWarning("Äußerung ohne Endergebnis seit {Ms} ms, wird als beendet behandelt", (int)seitAktivitaet.TotalMilliseconds);
                _aeusserungLaeuft = false;
            }
            // True: the caller is speaking or a statement is queued, and RundeAsync merges it.
            if (_aeusserungLaeuft || aussagen.TryPeek(out _))
            {
                return true;
            }
            if (antwortAufgabe.IsCompleted)
            {
                // A failed answer ends the wait. RundeAsync then speaks the fixed error sentence.
                if (!antwortAufgabe.IsCompletedSuccessfully)
                {
                    return false;
                }
                // Repeated on every pass once the answer is done; Abschliessen ignores repeated
                // calls.
                ansage.Abschliessen();
            }
            Task? laufend = fuellsatz();
            // A running filler is cut off as soon as safety content has priority.
            if (laufend is not null && !laufend.IsCompleted && SicherheitHatVorrang(ansage))
            {
                FuellsatzAbbrechen();
            }
            TimeSpan fehlend = _zeit.GetElapsedTime(Interlocked.Read(in _letzteSprachaktivitaet));
            if (fehlend >= pause)
            {
                // The pause is reached and the answer has audio. Wait for a running filler to
                // finish, then speak, unless the filler was interrupted or the caller spoke in the
                // meantime.
                if (ansage.Bereit.IsCompleted)
                {
                    if (laufend is not null && !laufend.IsCompleted)
                    {
                        await laufend;
                        if (_fuellsatzUnterbrochen || _aeusserungLaeuft || aussagen.TryPeek(out _))
                        {
                            return true;
                        }
                    }
                    return false;
                }
                // Logged and switched to Denkt once per call.
                if (!stilleGemeldet)
                {
                    stilleGemeldet = true;
                    _logger.LogInformation("Satzende bestätigt nach {Stille} ms Stille, Antwort noch nicht bereit", (int)fehlend.TotalMilliseconds);
                    Setze(SprachZustand.Denkt);
                }
                // At most one filler per call: only when enabled, after FuellsatzNachDenkpause of
                // silence, without priority content, and when the dialog grants one. Example:
                // pause 900 ms, filler after 2 s. The state becomes Denkt at 0.9 s, and the filler
                // starts at 2 s if the answer is still not ready.
                if (laufend is null && FuellsatzNachDenkpause > TimeSpan.Zero
                    && fehlend >= FuellsatzNachDenkpause && !SicherheitHatVorrang(ansage) && _dialog.FuellsatzBeanspruchen())
                {
                    fuellsatzGestartet(FuellsatzSprechenAsync(ct));
                }
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), _zeit, ct);
        }
    }

    /// <summary>
    /// Baut statt der vorbereiteten Abschlussantwort eine neue Ansage: zuerst die Hinweise zur neuen Gefahr und die
    /// Sicherheitssätze der alten Antwort, danach der Weiterleitungssatz oder der Hinweis auf die 112.
    /// </summary>
    private Ansage GefahrVorAbschluss(IReadOnlyList<Gefahr> gefahren, Ansage alt, string aussage,
        CancellationToken ct)
    {
        // Hazard hints come first, then the old safety sentences without the 112 sentence, with
        // duplicates removed by ordinal text. The 112 sentence is added once at the end.
        List<string> gesprochen = gefahren
            .SelectMany(g => Saetze.Zerlegen(Gefahrensignal.Hinweis(g)))
            .Concat(alt.Sicherheitssaetze.Select(s => s.Text).Where(t => t != "Bitte rufen Sie bei Gefahr die 112 an."))
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var abschnitte = new List<(string Text, bool Sicherheit)>();
        if (_dialog.Erfassung.IstWeitergeleitet)
        {
            // Split so that only the 112 part becomes a safety section and the other part stays
            // plain text.
            if (_dialog.Weiterleitungssatz == "Ihr Notfall wird für den Betrieb festgehalten. Bitte rufen Sie bei Gefahr die 112 an.")
            {
                abschnitte.Add(("Ihr Notfall wird für den Betrieb festgehalten.", false));
                abschnitte.Add(("Bitte rufen Sie bei Gefahr die 112 an.", true));
            }
            else
            {
                abschnitte.Add((_dialog.Weiterleitungssatz, false));
            }
        }
        else if (alt.Sicherheitssaetze.Any(s => s.Text == "Bitte rufen Sie bei Gefahr die 112 an."))
        {
            // Kept only when the old answer contained it as a safety sentence.
            abschnitte.Add(("Bitte rufen Sie bei Gefahr die 112 an.", true));
        }

        Ansage neu = new(this, ct, freigegeben: true);
        neu.Sicherheitsabschnitt(true);
        foreach (string satz in gesprochen)
        {
            neu.Uebergeben(satz);
        }
        neu.Sicherheitsabschnitt(false);
        foreach ((string text, bool sicherheit) in abschnitte)
        {
            neu.Sicherheitsabschnitt(sicherheit);
            neu.Uebergeben(text);
            neu.Sicherheitsabschnitt(false);
        }
        neu.Abschliessen();

        _logger.LogInformation("Neue Gefahr nach vorbereiteter Abschlussantwort: Soforthinweis statt der alten Antwort");

        // The dialog records the text in exactly the order it is spoken.
        _dialog.GefahrNachAbschlussFesthalten(aussage, string.Join(" ", gesprochen.Concat(abschnitte.Select(a => a.Text))));
        return neu;
    }

    /// <summary>Ob die Ansage Vorrang vor einem Füllsatz hat: bei Notfall, Weiterleitung, Gesprächsende oder Sicherheitssätzen.</summary>
    private bool SicherheitHatVorrang(Ansage ansage) =>
        _dialog.Erfassung.IstNotfall || _dialog.Erfassung.IstWeitergeleitet
        || _dialog.IstBeendet || ansage.Sicherheitssaetze.Count > 0;

    private void FuellsatzAbbrechen()
    {
        // The lock is shared with Unterbrechen and FuellsatzSprechenAsync, which read and replace
        // _fuellsatz from other threads.
        using (_sperre.EnterScope())
        {
            _fuellsatz?.Cancel();
        }
    }

    /// <summary>
    /// Spricht einen Füllsatz, während die Antwort noch vorbereitet wird. Er kann jederzeit über
    /// <see cref="FuellsatzAbbrechen"/> oder eine Unterbrechung des Anrufers abgebrochen werden.
    /// </summary>
    private async Task FuellsatzSprechenAsync(CancellationToken ct)
    {
        // Always the first entry of Fuellsaetze.
        string satz = TelefonDialog.Fuellsaetze[0];
        using CancellationTokenSource abbruch = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using (_sperre.EnterScope())
        {
            // Registered so Unterbrechen cancels the filler instead of the answer.
            _fuellsatz = abbruch;
        }
        _fuellsatzUnterbrochen = false;
        ZeitgesteuerteFuellsaetze++;
        _logger.LogInformation("Keine Antwort nach {Ms} ms: Füllsatz", (int)FuellsatzNachDenkpause.TotalMilliseconds);

        try
        {
            // Set as the last announcement so the filler's echo is recognised.
            _letzteAnsage = satz;
            Setze(SprachZustand.Spricht);
            await foreach (ReadOnlyMemory<byte> block in _ausgabe.SprechenGestreamtAsync(satz, abbruch.Token))
            {
                await _lautsprecher.AbspielenAsync(block, abbruch.Token);
            }
            await _lautsprecher.WiedergabeAbwartenAsync(abbruch.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Füllsatz abgebrochen");
            try
            {
                // Drops audio already queued, so the answer does not follow a half-played filler.
                await _lautsprecher.WiedergabeVerwerfenAsync();
            }
            catch (Exception)
            {
            }
            return;
        }
        catch (Exception fehler)
        {
            _logger.LogWarning("Füllsatz nicht gesprochen ({Fehlertyp})", fehler.GetType().Name);
            return;
        }
        finally
        {
            using (_sperre.EnterScope())
            {
                // Cleared only if no newer filler has replaced it.
                if (ReferenceEquals(_fuellsatz, abbruch))
                {
                    _fuellsatz = null;
                }
            }
            // Back to Denkt unless the session ended, since the answer is still pending.
            if (Zustand == SprachZustand.Spricht && !ct.IsCancellationRequested)
            {
                Setze(SprachZustand.Denkt);
            }
        }
    }

    private async Task<bool> StilleAbwartenAsync(TimeSpan pause, ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        while (true)
        {
            // True on speech or a queued statement; false once the pause has passed in silence.
            if (_aeusserungLaeuft || aussagen.TryPeek(out _))
            {
                return true;
            }
            if (_zeit.GetElapsedTime(Interlocked.Read(in _letzteSprachaktivitaet)) >= pause)
            {
                return false;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), _zeit, ct);
        }
    }

    /// <summary>
    /// Holt die nächste Aussage. Endete die letzte Ansage mit einer Frage und schweigt der Anrufer
    /// <see cref="NachfrageNachStille"/> lang, wird einmal nachgefragt.
    /// </summary>
    private async Task<Aussage> NaechsteAussageAsync(ChannelReader<Aussage> aussagen, CancellationToken ct)
    {
        // A reprompt is considered only when the last announcement ended with a question mark.
        bool frageGestellt = _letzteAnsage?.TrimEnd().EndsWith('?') ?? false;
        while (frageGestellt && NachfrageNachStille > TimeSpan.Zero)
        {
            using CancellationTokenSource frist = CancellationTokenSource.CreateLinkedTokenSource(ct);
            frist.CancelAfter(NachfrageNachStille);
            try
            {
                // Returns as soon as a statement is readable; the break skips the reprompt.
                await aussagen.WaitToReadAsync(frist.Token);
                break;
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                if (_aeusserungLaeuft)
                {
                    continue; // Der Anrufer spricht noch: weiter warten statt nachzufragen.
                }
                _logger.LogInformation("Keine Antwort auf die Frage seit {Sekunden} s, einmalige Nachfrage", (int)NachfrageNachStille.TotalSeconds);
                // Spoken at most once per call, because the loop ends right after it.
                await FestenSatzSprechenAsync(NachfrageAntwort, ct);
                Setze(SprachZustand.HoertZu);
                break;
            }
        }
        // Waits without limit for the next statement and appends any that are already queued.
        return Zusammenfuehren(await aussagen.ReadAsync(ct), aussagen);
    }

    /// <summary>Spricht einen festen Satz und wartet, bis er gesprochen ist.</summary>
    private async Task FestenSatzSprechenAsync(string satz, CancellationToken ct)
    {
        Ansage ansage = new(this, ct, freigegeben: true);
        ansage.Uebergeben(satz);
        ansage.Abschliessen();
        try
        {
            await ansage.FertigAsync();
        }
        catch (Exception fehler) when (!ct.IsCancellationRequested)
        {
            _logger.LogError(fehler, "Fester Satz konnte nicht gesprochen werden");
        }
    }

    /// <summary>Hängt die Aussagen an, die bereits auf die erste folgen.</summary>
    private static Aussage Zusammenfuehren(Aussage erste, ChannelReader<Aussage> weitere)
    {
        Aussage ergebnis = erste;
        while (weitere.TryRead(out Aussage naechste))
        {
            // Texts are joined with spaces. The timestamps and recognition time come from the last
            // statement. Example: "Es brennt" followed by "im Keller" gives "Es brennt im Keller"
            // with the later Zeitpunkt.
            ergebnis = naechste with { Text = $"{ergebnis.Text} {naechste.Text}", Erkennung = naechste.Erkennung };
        }
        return ergebnis;
    }

    private void Messen(Aussage aussage, long ersterSatz, long beginn, TimeSpan sprachmodell)
    {
        // Max clamps the first-sentence time to zero when the sentence was handed over before the
        // statement's timestamp.
        RundenMessung messung = new(
            aussage.Erkennung,
            _zeit.GetElapsedTime(aussage.SprechEnde, beginn),
            _zeit.GetElapsedTime(aussage.Zeitpunkt, Math.Max(ersterSatz, aussage.Zeitpunkt)),
            sprachmodell,
            _dialog.ModellaufrufeLetzteAussage,
            _zeit.GetElapsedTime(ersterSatz, beginn),
            _zeit.GetElapsedTime(aussage.Zeitpunkt, beginn));
        _messungen.Add(messung);
        _logger.LogInformation(
            "Runde {Runde}: Wartezeit ab Sprechende {Wartezeit} ms (Erkennung {Erkennung} ms, erster Satz von Claude {ErsterSatz} ms, Claude fertig {Claude} ms mit {Aufrufe} Aufruf(en), Sprachausgabe erster Satz {Synthese} ms)",
            _messungen.Count,
            (int)messung.Wartezeit.TotalMilliseconds,
            (int?)messung.Spracherkennung?.TotalMilliseconds,
            (int)messung.ErsterSatz.TotalMilliseconds,
            (int)messung.Sprachmodell.TotalMilliseconds,
            messung.Modellaufrufe,
            (int)messung.ErsteAudioausgabe.TotalMilliseconds);
    }

    /// <summary>
    /// Liest die Ergebnisse der Spracherkennung, erkennt Unterbrechungen und Echos der eigenen Ansage und schreibt
    /// die Endergebnisse als Aussagen in den Kanal.
    /// </summary>
    private async Task ErkennenAsync(ChannelWriter<Aussage> aussagen, CancellationToken ct)
    {
        Exception? fehler = null;
        long? letztesZwischenergebnis = null;
        bool begannWaehrendAnsage = false;
        try
        {
            await foreach (Transkript transkript in _erkennung.ErkennenAsync(_mikrofon.AufnehmenAsync(ct), ct))
            {
                // Decided per result: whether this result arrived while an own announcement was
                // playing.
                bool sprachAusAusgabe = Zustand == SprachZustand.Spricht;
                int wortzahl = Echo.Wortzahl(transkript.Text);

                if (!transkript.IstEndgueltig)
                {
                    // Ein Zwischenergebnis, das nur das Echo der eigenen Ansage ist, zählt nicht als Sprachaktivität.
                    if (!letztesZwischenergebnis.HasValue)
                    {
                        // Remembers whether the utterance began during an announcement, even if
                        // playback has ended by the time the final result arrives.
                        begannWaehrendAnsage = sprachAusAusgabe;
                    }
                    letztesZwischenergebnis = _zeit.GetTimestamp();
                    // Only results during playback can be echoes.
                    bool istEcho = sprachAusAusgabe && Echo.IstEcho(transkript.Text, _letzteAnsage);
                    Zwischentext = istEcho ? null : transkript.Text;
                    if (!istEcho)
                    {
                        Interlocked.Exchange(ref _letzteSprachaktivitaet, letztesZwischenergebnis.Value);
                        _aeusserungLaeuft = true;
                    }

                    // Interrupts only with enough non-echo words. At the default of 2, one stray
                    // word is not enough.
                    if (UnterbrechenErlaubt && sprachAusAusgabe && !istEcho && wortzahl >= UnterbrechungAbWoertern)
                    {
                        _logger.LogInformation("Unterbrechung durch den Anrufer nach {Woerter} erkannten Wörtern", wortzahl);
                        Unterbrechen();
                    }
                    Geaendert?.Invoke();
                    continue;
                }

                long ergebnisZeitpunkt = _zeit.GetTimestamp();
                // The speech end is the last interim result, so the delay before the final result
                // does not count as speech.
                long satzende = letztesZwischenergebnis ?? ergebnisZeitpunkt;
                TimeSpan? spracherkennung = letztesZwischenergebnis is { } z ? _zeit.GetElapsedTime(z, ergebnisZeitpunkt) : null;
                letztesZwischenergebnis = null;
                Zwischentext = null;
                // Either moment qualifies for the echo check, since an echo may end after playback
                // stopped.
                bool kamWaehrendAnsage = begannWaehrendAnsage || sprachAusAusgabe;
                begannWaehrendAnsage = false;

                // Eine Äußerung, die nur das Echo der eigenen Ansage ist, wird ignoriert.
                if (kamWaehrendAnsage && Echo.IstEcho(transkript.Text, _letzteAnsage))
                {
                    // Ends the utterance. An answer appended after the echo is queued with the
                    // echo's timing.
                    EchosIgnoriert++;
                    _aeusserungLaeuft = false;
                    if (Echo.AngehaengteAntwort(transkript.Text, _letzteAnsage) is { } antwort)
                    {
                        // Hinter dem Echo folgen eigene Worte des Anrufers: diese werden als Aussage übernommen.
                        _logger.LogInformation("Echo mit direkt angehängter Antwort ({Woerter} Wörter), Antwort wird übernommen", Echo.Wortzahl(antwort));
                        Interlocked.Exchange(ref _letzteSprachaktivitaet, satzende);
                        aussagen.TryWrite(new Aussage(antwort, spracherkennung, ergebnisZeitpunkt, satzende));
                    }
                    else
                    {
                        _logger.LogInformation("Echo der eigenen Ansage ignoriert ({Woerter} Wörter)", wortzahl);
                    }
                    Geaendert?.Invoke();
                    continue;
                }

                if (sprachAusAusgabe)
                {
                    _logger.LogInformation("Aussage während der Ansage ({Woerter} Wörter) wird danach beantwortet", wortzahl);
                }
                // Activity is updated even for empty results, so pause timing starts again.
                Interlocked.Exchange(ref _letzteSprachaktivitaet, satzende);
                if (!string.IsNullOrWhiteSpace(transkript.Text))
                {
                    aussagen.TryWrite(new Aussage(transkript.Text.Trim(), spracherkennung, ergebnisZeitpunkt, satzende));
                }
                _aeusserungLaeuft = false;
                Geaendert?.Invoke();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            fehler = ex;
        }
        finally
        {
            // Completing the channel wakes all readers. A recognition error reaches them through
            // Completion; a normal end or cancellation closes it without one.
            aussagen.TryComplete(fehler);
        }
    }

    /// <summary>
    /// Bereitet einen Satz für die Sprachausgabe auf, etwa bekannte Rufnummern zum Vorlesen. Der Text im Verlauf
    /// bleibt unverändert.
    /// </summary>
    private string Sprechtext(string satz)
    {
        try
        {
            // Works on a copy of the history.
            var nummern = _dialog.Verlauf
                .ToArray()
                .Where(n => n.Sprecher == Sprecher.Anrufer)
                .SelectMany(n => Vorlesen.Nummern(n.Text));
            string[] bekannt = [_dialog.Anrufernummer, _dialog.Erfassung.Telefon, _dialog.Erfassung.TelefonKandidat];
            return Vorlesen.FuerSprachausgabe(satz, nummern.Concat(bekannt));
        }
        catch (Exception fehler)
        {
            // Im Zweifel den Text unverändert sprechen.
            _logger.LogWarning("Nummernaufbereitung übersprungen ({Fehlertyp})", fehler.GetType().Name);
            return satz;
        }
    }

    private void Unterbrechen()
    {
        using (_sperre.EnterScope())
        {
            // A running filler absorbs the interruption alone; the answer's playback is not
            // cancelled by the same event.
            if (_fuellsatz is { } fuellsatz)
            {
                _fuellsatzUnterbrochen = true;
                fuellsatz.Cancel();
                return;
            }
            _wiedergabe?.Cancel();
        }
    }

    private void Setze(SprachZustand zustand)
    {
        Zustand = zustand;
        Geaendert?.Invoke();
    }

    /// <summary>Eine erkannte Aussage des Anrufers mit Erkennungsdauer, Zeitpunkt des Ergebnisses und Sprechende.</summary>
    private readonly record struct Aussage(string Text, TimeSpan? Erkennung, long Zeitpunkt, long SprechEnde);

    /// <summary>Ein Sicherheitssatz einer Ansage und der Stand seiner Wiedergabe.</summary>
    private sealed class Sicherheitssatz
    {
        /// <summary>
        /// Set by playback once the whole sentence was played.
        /// </summary>
        public volatile bool Ausgegeben;
        /// <summary>Die Kennung des Wiedergabeabschnitts, über die seine Quittung abgefragt wird.</summary>
        public volatile string? Beleg;
        /// <summary>Ob die Wiedergabe des Satzes quittiert ist.</summary>
        public volatile bool Belegt;

        public Sicherheitssatz(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }

    /// <summary>
    /// Eine Ansage aus mehreren Sätzen: jeder übergebene Satz wird sofort synthetisiert, die Wiedergabe läuft nach
    /// der Freigabe Satz für Satz.
    /// </summary>
    private sealed partial class Ansage
    {
        private readonly SprachGespraech _g;
        private readonly CancellationToken _sitzung;
        private readonly CancellationTokenSource _wiedergabe;
        private bool _abgeschlossen;
        private bool _sicherheit;
        private readonly Task _abspielen;
        private int _anzahl;
        private readonly SatzSammler _sammler = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps waiters from running inside SetResult.
        /// </summary>
        private readonly TaskCompletionSource _freigabe = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource _bereit = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly List<Sicherheitssatz> _sicherheitssaetze = [];

        private readonly Channel<Satz> _saetze =
            Channel.CreateUnbounded<Satz>(new UnboundedChannelOptions { SingleReader = true });

        private string _text = "";

        public Ansage(SprachGespraech gespraech, CancellationToken sitzung, bool freigegeben)
        {
            _g = gespraech;
            _sitzung = sitzung;
            // Linked to the session, so ending the session also stops playback. Verwerfen and
            // Unterbrechen cancel only this announcement.
            _wiedergabe = CancellationTokenSource.CreateLinkedTokenSource(sitzung);
            if (freigegeben)
            {
                _freigabe.SetResult();
            }
            // From now on this announcement is the target of Unterbrechen.
            using (_g._sperre.EnterScope())
            {
                _g._wiedergabe = _wiedergabe;
            }
            // Playback starts at once and holds until the first sentence and the release.
            _abspielen = Task.Run(AbspielenAsync, CancellationToken.None);
        }

        /// <summary>Wann der erste Satz übergeben wurde.</summary>
        public long? ErsterSatz { get; private set; }

        /// <summary>Wann die Wiedergabe der Ansage begonnen hat.</summary>
        public long? Wiedergabebeginn { get; private set; }

        /// <summary>Ob die Wiedergabe abgebrochen wurde.</summary>
        public bool Unterbrochen { get; private set; }

        /// <summary>Wann die Wiedergabe abgebrochen wurde.</summary>
        public long? UnterbrochenUm { get; private set; }

        public Task Bereit => _bereit.Task;

        public IReadOnlyList<Sicherheitssatz> Sicherheitssaetze
        {
            get
            {
                lock (_sicherheitssaetze)
                {
                    return [.. _sicherheitssaetze];
                }
            }
        }

        /// <summary>Nimmt ein Textstück auf und übergibt jeden damit vollständigen Satz.</summary>
        public void Stueck(string stueck)
        {
            foreach (string satz in _sammler.Hinzufuegen(stueck))
            {
                Uebergeben(satz);
            }
        }

        /// <summary>Beginnt die Synthese des Satzes und reiht ihn in die Wiedergabe ein.</summary>
        public void Uebergeben(string satz)
        {
            // Timestamp of the first handed-over sentence, used for the measurements.
            if (_anzahl++ == 0)
            {
                ErsterSatz = _g._zeit.GetTimestamp();
            }
            Sicherheitssatz? sicherheit = null;
            // A safety sentence is recorded even if playback is already cancelled, so it shows up
            // as unconfirmed.
            if (_sicherheit)
            {
                sicherheit = new Sicherheitssatz(satz);
                lock (_sicherheitssaetze)
                {
                    _sicherheitssaetze.Add(sicherheit);
                }
            }

            if (_wiedergabe.IsCancellationRequested)
            {
                return;
            }
            _text = _text.Length == 0 ? satz : _text + " " + satz;
            // Echo detection takes the text only once the announcement may be heard.
            if (_freigabe.Task.IsCompleted)
            {
                _g._letzteAnsage = _text;
            }

            string sprechtext = _g.Sprechtext(satz);
            var puffer = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
            var eintrag = new Satz(puffer.Reader, sicherheit);
            CancellationToken token = _wiedergabe.Token;
            // Each sentence is synthesised in its own task, possibly in parallel. The order of
            // _saetze keeps the playback order.
            _ = Task.Run(async () =>
            {
                Exception? syntheseFehler = null;
                try
                {
                    await foreach (ReadOnlyMemory<byte> block in _g._ausgabe.SprechenGestreamtAsync(sprechtext, token))
                    {
                        puffer.Writer.TryWrite(block);
                    }
                    // Set only when the stream ended normally.
                    eintrag.Vollstaendig = true;
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception fehler)
                {
                    syntheseFehler = fehler;
                }
                finally
                {
                    // Completing the buffer lets playback move on; a synthesis error is passed to
                    // the reader.
                    puffer.Writer.TryComplete(syntheseFehler);
                }
            }, CancellationToken.None);
            _saetze.Writer.TryWrite(eintrag);
        }

        /// <summary>Legt fest, ob die folgenden Sätze Sicherheitssätze sind.</summary>
        public void Sicherheitsabschnitt(bool beginn) => _sicherheit = beginn;

        /// <summary>
        /// Flushes the sentence collector without closing the announcement, so more pieces may
        /// follow. Ignored after Abschliessen.
        /// </summary>
        public void SatzAbschliessen()
        {
            if (_abgeschlossen)
            {
                return;
            }
            if (_sammler.Abschliessen() is { } satz)
            {
                Uebergeben(satz);
            }
        }

        /// <summary>Gibt die Wiedergabe frei.</summary>
        public void Freigeben()
        {
            // Echo detection switches to this announcement's text as soon as it may be played.
            _g._letzteAnsage = _text;
            _freigabe.TrySetResult();
        }

        public void Abschliessen()
        {
            if (_abgeschlossen)
            {
                return;
            }
            _abgeschlossen = true;
            if (_sammler.Abschliessen() is { } satz)
            {
                Uebergeben(satz);
            }
            // Closing the channel lets playback end after the last sentence.
            _saetze.Writer.TryComplete();
        }

        /// <summary>Verwirft die Ansage: der noch nicht gesprochene Rest entfällt.</summary>
        public void Verwerfen()
        {
            // Closing first means no further sentences are queued. Cancelling then stops playback
            // and any running syntheses.
            _saetze.Writer.TryComplete();
            _wiedergabe.Cancel();
        }

        /// <summary>Endet, wenn die Wiedergabe beendet ist.</summary>
        public Task FertigAsync() => _abspielen;

        private sealed class Satz(ChannelReader<ReadOnlyMemory<byte>> audio, Sicherheitssatz? sicherheit)
        {
            public ChannelReader<ReadOnlyMemory<byte>> Audio { get; } = audio;

            public Sicherheitssatz? Sicherheit { get; } = sicherheit;

            public volatile bool Vollstaendig;
        }
    }
}
