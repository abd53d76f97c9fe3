using System.Globalization;
using System.Security;
using System.Security.Cryptography;
using Einsatzklar.Core.Abstractions;

namespace Einsatzklar.Core.Pilot;

/// <summary>Preise, die auf dieser Maschine nicht bestätigt werden; konservativ, bezahlter Tarif.</summary>
public sealed record SprachPreise(decimal SyntheseJeMioZeichen, decimal ErkennungJeStunde)
{
    /// <summary>Die konservativeren der beiden Standard-Preise (3,00 € je 1 Mio. Zeichen Synthese,
    /// 2,00 € je Audiostunde Erkennung, bezahlter Tarif). Auf dieser Maschine nicht gegengeprüft.</summary>
    public static SprachPreise S0Konservativ { get; } = new(3.00m, 2.00m);
};

/// <summary>Wird geworfen, sobald das Budget gestoppt ist; es wird nicht wiederholt und nicht ersetzt.</summary>
public sealed class SprachBudgetGestopptException(string grund) : Exception(grund);

/// <summary>Ein protokollierter Vorgang: Zeit seit Beginn, zuständige Seite, Vorgang, Inhalt. Der Sprachtext
/// steht hier vollständig.</summary>
public sealed record SprachEreignis(TimeSpan Zeit, string Quelle, string Art, string Text);

/// <summary>Obergrenze aller Aufrufe: Zeichen, Synthesen, Audiosekunden, Erkennungen. Sperre, sobald eine
/// Grenze erreicht ist; keine Wiederholung, kein Ersatz. Bleibt der Text darunter, wird er als Ganzes
/// synthetisiert; wäre er darüber, nicht. Die berechneten Kosten sind Schätzungen; kein Aufruf weist
/// eine tatsächliche Anbieterabrechnung aus.</summary>
public sealed class SprachBudget
{
    /// <summary>
    /// One lock guards every counter, the stop reason and the event list. Each mutating method
    /// takes it, so the check and the increment of one call never interleave with another call.
    /// </summary>
    private readonly Lock _sperre = new();
    private readonly List<SprachEreignis> _ereignisse = [];
    private readonly TimeProvider _zeit;
    /// <summary>
    /// Taken from the same provider as _zeit, so the elapsed times in Protokollieren are measured
    /// on one clock.
    /// </summary>
    private readonly long _start;

    public SprachBudget(SprachGrenzen grenzen, SprachPreise preise, TimeProvider? zeit = null)
    {
        _zeit = zeit ?? TimeProvider.System;
        _start = (zeit ?? TimeProvider.System).GetTimestamp();
        Grenzen = grenzen;
        Preise = preise;
    }

    public SprachGrenzen Grenzen { get; }
    public SprachPreise Preise { get; }

    /// <summary>
    /// Counted as the escaped length from Anrechnung, not the raw string length. It is reserved
    /// before the synthesis runs.
    /// </summary>
    public long Zeichen { get; private set; }

    /// <summary>Zeichen der SSML-Hülle, je Synthese um <see cref="SprachGrenzen.SsmlZuschlag"/> erhöht,
    /// die nicht zu <see cref="Zeichen"/> gezählt werden. Gehen sie in <see cref="KostenHoechstfall"/> ein.</summary>
    public long SsmlZeichen { get; private set; }

    public long AudioBytes { get; private set; }
    public int Synthesen { get; private set; }
    public int Erkennungen { get; private set; }
    public int Fehler { get; private set; }
    /// <summary>
    /// Null while running. Every writer uses ??=, so this holds only the first stop reason. It is
    /// never cleared, so a stopped budget stays stopped for the rest of the instance.
    /// </summary>
    public string? Gestoppt { get; private set; }

    /// <summary>
    /// Example: at 32 000 bytes per second, 5 760 000 counted bytes give 180.0 s.
    /// </summary>
    public double AudioSekunden => AudioBytes / (double)AudioFormat.BytesProSekunde; // PCM 16 kHz mono, 16 Bit

    /// <summary>Geschätzte Kosten mit den Preisen dieser Instanz; ausschließlich Annahme, nicht live geprüft.</summary>
    public decimal KostenGeschaetzt =>
        Zeichen * Preise.SyntheseJeMioZeichen / 1_000_000m
        + AudioBytes * Preise.ErkennungJeStunde / 115_200_000m; // 32 000 Bytes/s * 3 600 s * 1 Std. = 115 200 000 Bytes

    /// <summary>Höchstfall, falls der Dienst die SSML-Hülle als Zeichen abrechnet:
    /// <see cref="KostenGeschaetzt"/> zuzüglich <see cref="SsmlZeichen"/> zu <see cref="SprachPreise.SyntheseJeMioZeichen"/>.
    /// Nur für die Berichte, keine Abrechnung.</summary>
    public decimal KostenHoechstfall => KostenGeschaetzt + SsmlZeichen * Preise.SyntheseJeMioZeichen / 1_000_000m;

    /// <summary>Geschätzte Obergrenze des Laufs im konfigurierten Tarif: alle Synthesen mit voller Textgröße und
    /// SSML-Hülle, alle Erkennungen an der Audio-Obergrenze.</summary>
    public decimal KostenGrenze =>
        (Grenzen.MaxZeichen + Grenzen.MaxSynthesen * Grenzen.SsmlZuschlag) * Preise.SyntheseJeMioZeichen / 1_000_000m
        + Grenzen.MaxAudioSekunden * Preise.ErkennungJeStunde / 3_600m;

    /// <summary>Für den Bericht protokollierte Vorgänge. Vollständiger Inhalt: <see cref="SprachEreignis.Text"/>.</summary>
    public IReadOnlyList<SprachEreignis> Ereignisse
    {
        // Returns a copy taken under the lock, so callers can enumerate it while Protokollieren
        // keeps appending.
        get { lock (_sperre) return [.. _ereignisse]; }
    }

    /// <summary>Anrechnung eines Sprachtextes: die Anzahl Zeichen der mit
    /// <see cref="SecurityElement.Escape"/> gebildeten XML-Kodierung. In der Kodierung sind nur
    /// <c>&lt;</c>, <c>&gt;</c>, <c>&amp;</c>, <c>&quot;</c> und <c>&apos;</c> ersetzt; z. B. kostet
    /// <c>&gt;</c> 4, Leerzeichen und Satzzeichen wie <c>?</c> kosten 1. <see cref="VorSynthese"/> wendet sie an.</summary>
    public static int Anrechnung(string text) => SecurityElement.Escape(text).Length;

    /// <summary>Prüft vor einer Synthese Textgröße (siehe <see cref="Anrechnung"/>) und Anzahl gegen die
    /// Obergrenze und zählt sie vorab mit. Wird eine Grenze überschritten, wird gestoppt und geworfen; die
    /// Synthese darf nicht aufgerufen werden. Der Text wird nicht gekürzt, angehängt oder ersetzt.</summary>
    public void VorSynthese(string text)
    {
        // Computed outside the lock because it depends only on the text.
        var anzahl = Anrechnung(text);
        lock (_sperre)
        {
            // First check: a budget that is already stopped throws before anything is counted.
            Pruefen();
            // Limits are inclusive. With MaxSynthesen 40, the 40th call passes and the 41st stops.
            // With MaxZeichen 3000 and 2900 already counted, a text costing 100 passes and one
            // costing 101 stops. checked makes an overflowing sum throw OverflowException instead
            // of wrapping below the limit.
            if (Synthesen + 1 > Grenzen.MaxSynthesen)
                Stoppen($"Höchstzahl {Grenzen.MaxSynthesen} Synthesen erreicht");
            else if (checked(Zeichen + anzahl) > Grenzen.MaxZeichen)
                Stoppen($"die nächste Synthese ({anzahl} Zeichen) würde die Grenze von {Grenzen.MaxZeichen} Zeichen überschreiten");
            // Second check: throws if the branch above has just stopped the budget. Only a passing
            // call reaches the counters, so a refused synthesis is never counted.
            Pruefen();
            Synthesen++;
            Zeichen += anzahl;
            // The envelope allowance is added per synthesis regardless of text length, and it does
            // not count toward MaxZeichen.
            SsmlZeichen += Grenzen.SsmlZuschlag;
        }
    }

    /// <summary>Prüft vor einer Erkennung die Sitzungszahl; die Audiogrenze prüft <see cref="AudioErlaubt"/>.</summary>
    public void VorErkennung()
    {
        lock (_sperre)
        {
            // Same two-step pattern as in VorSynthese. Throw if already stopped, stop on the
            // session after MaxErkennungen, throw again, and count only on success.
            Pruefen();
            if (Erkennungen + 1 > Grenzen.MaxErkennungen)
                Stoppen($"Höchstzahl {Grenzen.MaxErkennungen} Erkennungssitzungen erreicht");
            Pruefen();
            Erkennungen++;
        }
    }

    /// <summary>Ergibt, wieviele der angebotenen Bytes noch genutzt werden dürfen (<see cref="SprachGrenzen.MaxAudioBytes"/>),
    /// und zählt sie ab. Ist die Grenze erreicht, wird gestoppt; danach ergibt jeder Aufruf 0.</summary>
    public int AudioErlaubt(int bytes)
    {
        // Rejected before the lock. Zero is allowed and returns 0 without counting anything.
        if (bytes < 0) throw new ArgumentOutOfRangeException(nameof(bytes));
        lock (_sperre)
        {
            // Unlike the other checks, this one never throws. A budget stopped for any reason
            // simply grants nothing.
            if (Gestoppt != null) return 0;
            var verfuegbar = Grenzen.MaxAudioBytes - AudioBytes;
            // Max clamps a negative remainder to 0. The cast cannot lose data because the result
            // never exceeds bytes. Example: limit 1 000, 900 counted, 300 offered → 100 granted.
            var erlaubt = (int)Math.Min(bytes, Math.Max(0, verfuegbar));
            AudioBytes += erlaubt;
            // Stops when the offer was cut or the limit is reached exactly. In the example above
            // the budget stops, and the next call returns 0.
            if (erlaubt < bytes || AudioBytes >= Grenzen.MaxAudioBytes)
                Gestoppt ??= $"Grenze von {Grenzen.MaxAudioSekunden} s Audio für die Spracherkennung erreicht";
            return erlaubt;
        }
    }

    /// <summary>Protokolliert einen Fehler, sperrt ohne Wiederholung und ersetzt nichts. Nur der Typname
    /// kommt in den Bericht; Schlüssel, Endpunkt und Fehlertext bleiben fern.</summary>
    public void Fehlgeschlagen(Exception fehler)
    {
        lock (_sperre)
        {
            // Every failure is counted, but only the first stop reason is kept. Only the
            // exception's type name goes into the reason, never its message.
            Fehler++;
            Gestoppt ??= "Fehler eines Azure-Vorgangs (" + fehler.GetType().Name + "); keine Wiederholung";
        }
    }

    /// <summary>Nimmt einen Vorgang mit Zeit seit Beginn und Inhalt auf; ohne Begrenzung der Anzahl.</summary>
    public void Protokollieren(string quelle, string art, string text)
    {
        // The list grows without bound. Elapsed time comes from the injected TimeProvider.
        lock (_sperre) _ereignisse.Add(new SprachEreignis(_zeit.GetElapsedTime(_start), quelle, art, text));
    }

    /// <summary>
    /// ??= keeps the earliest reason. Callers still have to call Pruefen to actually throw.
    /// </summary>
    private void Stoppen(string grund) => Gestoppt ??= grund;

    private void Pruefen()
    {
        // Called only while _sperre is held.
        var g = Gestoppt;
        if (g != null) throw new SprachBudgetGestopptException("Azure-Sprachdienste gesperrt: " + g);
    }

    /// <summary>Bericht für den Stopp-Punkt: Synthesen, Erkennungen, geschätzte Kosten und Status, je eine Zeile.</summary>
    public string Bericht()
    {
        // German formatting with four decimals: 0.1354 becomes "0,1354 €". With the default limits
        // and S0Konservativ prices, KostenGrenze is (3000 + 40 × 220) × 3.00 / 1 000 000 + 180 ×
        // 2.00 / 3 600 = 0.0354 + 0.1 = 0.1354.
        static string Euro(decimal wert) => wert.ToString("0.0000", CultureInfo.GetCultureInfo("de-DE")) + " €";
        var nl = Environment.NewLine;
        return string.Join(nl,
            $"Azure Sprachausgabe: {Synthesen} von höchstens {Grenzen.MaxSynthesen} Synthesen, {Zeichen} von höchstens {Grenzen.MaxZeichen} Zeichen Text; zusätzlich {SsmlZeichen} Zeichen SSML-Hülle (laut Dokumentation nicht abgerechnet, Annahme)",
            $"Azure Spracherkennung: {Erkennungen} von höchstens {Grenzen.MaxErkennungen} Sitzungen, {AudioSekunden.ToString("0.0", CultureInfo.GetCultureInfo("de-DE"))} von höchstens {Grenzen.MaxAudioSekunden} s Audio (Stille eingeschlossen)",
            $"Azure Kosten geschätzt mit konservativem bezahltem Tarif (Annahme, nicht live geprüft; {Preise.SyntheseJeMioZeichen} € je 1 Mio. Zeichen, {Preise.ErkennungJeStunde} € je Audiostunde): {Euro(KostenGeschaetzt)}; mit SSML als abgerechnet {Euro(KostenHoechstfall)}; Obergrenze des Laufs {Euro(KostenGrenze)} (keine Anbieterabrechnung)",
            $"Azure Status: {(Gestoppt == null ? "nicht gestoppt" : "gestoppt – " + Gestoppt)}; Fehler: {Fehler}");
    }
}
