using System.Text.RegularExpressions;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Eine Sitzung Quittungsbeobachtung: Marken werden angemeldet, Callbacks geordnet erfasst, ein
/// Clear wird auf einer gemeinsamen Zeitachse datiert. Die Instanz steht unter einer einzigen
/// Sperre. Zeitpunkte werden aus dem übergebenen <see cref="TimeProvider"/> gelesen.
/// </summary>
public sealed class TwilioQuittungen
{
    /// <summary>Obergrenze erfasster Ereignisse; darüber hinaus entfällt das älteste und wird gezählt.</summary>
    public const int MaxEreignisse = 256;

    /// <summary>Obergrenze gleichzeitig geführter Marken.</summary>
    public const int MaxMarken = 128;

    /// <summary>Quittungszeitpunkte, die innerhalb dieses Abstands als gleichzeitig gelten.</summary>
    public static readonly TimeSpan Zeitgleich = TimeSpan.FromMilliseconds(50);

    private static readonly Regex TechnischeKennung = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant);

    private readonly Lock _sperre = new();
    private readonly TimeProvider _zeit;
    private readonly Queue<QuittungsEreignis> _ereignisse = [];
    private readonly Dictionary<string, (long Angemeldet, MarkeBeobachtung Erfasst, long? Frist)> _marken = new(StringComparer.Ordinal);
    private readonly Queue<string> _markenReihenfolge = [];
    private readonly List<long> _clears = [];
    private readonly Dictionary<string, long> _quittiert = new(StringComparer.Ordinal);
    private long _folge;
    private bool _beendet;

    private static long _naechsteSitzung;

    public TwilioQuittungen(TimeProvider? zeit = null)
    {
        _zeit = zeit ?? TimeProvider.System;
        Sitzung = Interlocked.Increment(ref _naechsteSitzung);
    }

    /// <summary>Sitzungskennung.</summary>
    public long Sitzung { get; }

    /// <summary>Anzahl wegen Ereignisobergrenze verworfener Ereignisse.</summary>
    public int Verworfen { get; private set; }

    /// <summary>Ergebnis der Sitzung; gefüllt nach Sitzungsende.</summary>
    public IReadOnlyDictionary<MarkeBeobachtung, int> Zusammenfassung { get; private set; } =
        new Dictionary<MarkeBeobachtung, int>();

    /// <summary>Der erfasste Verlauf der Sitzung.</summary>
    public IReadOnlyList<QuittungsEreignis> Ereignisse
    {
        get
        {
            lock (_sperre)
            {
                return _ereignisse.ToArray();
            }
        }
    }

    /// <summary>Der Befund einer einzelnen Marke, falls sie geführt wird.</summary>
    public MarkeBeobachtung? Beobachtung(string marke)
    {
        lock (_sperre)
        {
            return _marken.TryGetValue(marke, out var eintrag) ? eintrag.Erfasst : null;
        }
    }

    /// <summary>
    /// Ob die Marke seit ihrer Anmeldung keinen Clear gesehen hat und noch aussteht oder vor einem
    /// Clear innerhalb von <see cref="Zeitgleich"/> quittiert wurde.
    /// </summary>
    public bool Offen(string marke)
    {
        using var sperre = _sperre.EnterScope();
        if (_beendet || !_marken.TryGetValue(marke, out var eintrag))
        {
            return false;
        }

        var jetzt = _zeit.GetTimestamp();
        FristenPruefen(jetzt, null);
        eintrag = _marken[marke];
        if (_clears.Any(c => c >= eintrag.Angemeldet))
        {
            return false;
        }

        return eintrag.Erfasst == MarkeBeobachtung.Ausstehend
               || (eintrag.Erfasst == MarkeBeobachtung.QuittiertVorClear
                   && LetzteQuittung(marke) is { } quittung
                   && _zeit.GetElapsedTime(quittung, jetzt) <= Zeitgleich);
    }

    /// <summary>
    /// Ob die Marke vor einem Clear quittiert wurde und ihre letzte Quittung länger als
    /// <see cref="Zeitgleich"/> zurückliegt.
    /// </summary>
    public bool Belegt(string marke)
    {
        lock (_sperre)
        {
            return _marken.TryGetValue(marke, out var eintrag)
                   && eintrag.Erfasst == MarkeBeobachtung.QuittiertVorClear
                   && LetzteQuittung(marke) is { } quittung
                   && _zeit.GetElapsedTime(quittung) > Zeitgleich;
        }
    }

    /// <summary>Meldet eine Marke an; angenommen werden nur technische Kennungen.</summary>
    public void MarkeAngemeldet(string marke, TimeSpan? frist = null)
    {
        using var sperre = _sperre.EnterScope();
        if (_beendet || !TechnischeKennung.IsMatch(marke) || _marken.ContainsKey(marke))
        {
            return;
        }

        var jetzt = _zeit.GetTimestamp();
        FristenPruefen(jetzt, null);

        if (_marken.Count >= MaxMarken)
        {
            var aelteste = _markenReihenfolge.Dequeue();
            _marken.Remove(aelteste);
            _quittiert.Remove(aelteste);
        }

        var fristbis = frist is { } f ? jetzt + (long)(f.TotalSeconds * _zeit.TimestampFrequency) : (long?)null;
        _marken[marke] = (jetzt, MarkeBeobachtung.Ausstehend, fristbis);
        _markenReihenfolge.Enqueue(marke);
        Erfassen(jetzt, QuittungsEreignisArt.MarkeAngemeldet, marke, MarkeBeobachtung.Ausstehend);
    }

    /// <summary>Erfasst den Quittungs-Callback für eine Marke, in Ankunftsfolge.</summary>
    public void MarkeEmpfangen(string? marke)
    {
        using var sperre = _sperre.EnterScope();
        if (_beendet)
        {
            return;
        }

        var jetzt = _zeit.GetTimestamp();
        FristenPruefen(jetzt, null);

        if (marke is null || !TechnischeKennung.IsMatch(marke) || !_marken.TryGetValue(marke, out var eintrag))
        {
            Erfassen(jetzt, QuittungsEreignisArt.MarkeUnbekannt, null);
            return;
        }

        var neu = eintrag.Erfasst switch
        {
            MarkeBeobachtung.Ausstehend => Einordnen(eintrag.Angemeldet, jetzt),
            MarkeBeobachtung.Ausgeblieben => MarkeBeobachtung.Verspaetet,
            _ => (MarkeBeobachtung?)null,
        };
        if (neu is not { } befund)
        {
            Erfassen(jetzt, QuittungsEreignisArt.MarkeDoppelt, marke, eintrag.Erfasst);
            return;
        }

        _marken[marke] = (eintrag.Angemeldet, befund, eintrag.Frist);
        _quittiert[marke] = jetzt;
        Erfassen(jetzt, QuittungsEreignisArt.MarkeQuittiert, marke, befund);
    }

    /// <summary>Ordnet eine Quittung nur anhand bereits gesendeter Clears ein.</summary>
    private MarkeBeobachtung Einordnen(long angemeldet, long jetzt)
    {
        if (_clears.Any(c => c >= angemeldet && _zeit.GetElapsedTime(c, jetzt) <= Zeitgleich))
        {
            return MarkeBeobachtung.Unklar;
        }

        return _clears.Any(c => c >= angemeldet && c <= jetzt)
            ? MarkeBeobachtung.QuittiertNachClear
            : MarkeBeobachtung.QuittiertVorClear;
    }

    /// <summary>Datiert einen gesendeten Clear.</summary>
    public void ClearGesendet()
    {
        using var sperre = _sperre.EnterScope();
        if (_beendet)
        {
            return;
        }

        var zeitpunkt = _zeit.GetTimestamp();
        _clears.Add(zeitpunkt);
        if (_clears.Count > MaxMarken)
        {
            _clears.RemoveAt(0);
        }

        // Quittungen, die zeitgleich mit diesem Clear eingingen, lassen sich nicht eindeutig einordnen.
        foreach (var (marke, eintrag) in _marken.ToList())
        {
            if (eintrag.Erfasst == MarkeBeobachtung.QuittiertVorClear && LetzteQuittung(marke) is { } quittung
                && _zeit.GetElapsedTime(quittung, zeitpunkt) <= Zeitgleich)
            {
                _marken[marke] = (eintrag.Angemeldet, MarkeBeobachtung.Unklar, eintrag.Frist);
            }
        }

        Erfassen(zeitpunkt, QuittungsEreignisArt.ClearGesendet);
    }

    private long? LetzteQuittung(string marke) =>
        _quittiert.TryGetValue(marke, out var zeitpunkt) ? zeitpunkt : null;

    /// <summary>Markiert ausstehende Marken, deren Frist abgelaufen ist, als ausgeblieben.</summary>
    public void FristenPruefen(TimeSpan? frist = null)
    {
        using var sperre = _sperre.EnterScope();
        if (!_beendet)
        {
            FristenPruefen(_zeit.GetTimestamp(), frist);
        }
    }

    private void FristenPruefen(long jetzt, TimeSpan? frist)
    {
        foreach (var (marke, eintrag) in _marken.ToList())
        {
            if (eintrag.Erfasst != MarkeBeobachtung.Ausstehend)
            {
                continue;
            }

            var ablaufen = frist is { } f
                ? _zeit.GetElapsedTime(eintrag.Angemeldet, jetzt) > f
                : eintrag.Frist is { } bis && jetzt > bis;

            if (ablaufen)
            {
                _marken[marke] = (eintrag.Angemeldet, MarkeBeobachtung.Ausgeblieben, eintrag.Frist);
                Erfassen(jetzt, QuittungsEreignisArt.MarkeAusgeblieben, marke, MarkeBeobachtung.Ausgeblieben);
            }
        }
    }

    /// <summary>Schließt die Sitzung; ausstehende Marken werden ausgewertet, der Rest verworfen.</summary>
    public void SitzungBeenden()
    {
        using var sperre = _sperre.EnterScope();
        if (_beendet)
        {
            return;
        }

        // Abgelaufene Fristen zählen als ausgeblieben, auch wenn bis zum Ende niemand nachsah.
        FristenPruefen(_zeit.GetTimestamp(), null);
        foreach (var (marke, eintrag) in _marken.ToList())
        {
            if (eintrag.Erfasst == MarkeBeobachtung.Ausstehend)
            {
                _marken[marke] = (eintrag.Angemeldet, MarkeBeobachtung.AusstehendBeiSitzungsende, eintrag.Frist);
            }
        }

        Zusammenfassung = _marken.Values.GroupBy(m => m.Erfasst).ToDictionary(g => g.Key, g => g.Count());
        _beendet = true;

        // Nach Sitzungsende bleibt nur das Abschlussereignis.
        _marken.Clear();
        _markenReihenfolge.Clear();
        _quittiert.Clear();
        _clears.Clear();
        _ereignisse.Clear();

        Erfassen(_zeit.GetTimestamp(), QuittungsEreignisArt.SitzungBeendet);
    }

    private void Erfassen(long zeitpunkt, QuittungsEreignisArt art, string? marke = null, MarkeBeobachtung? beobachtung = null)
    {
        if (_ereignisse.Count >= MaxEreignisse)
        {
            _ereignisse.Dequeue();
            Verworfen++;
        }

        _ereignisse.Enqueue(new QuittungsEreignis(++_folge, zeitpunkt, art, marke, beobachtung));
    }
}
