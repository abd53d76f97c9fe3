using System.Globalization;
using Einsatzklar.Core.Abstractions;

namespace Einsatzklar.Core.Pilot;

/// <summary>
/// Zählt den Verbrauch eines Live-Laufs und hält den Lauf an, sobald eine harte Grenze fehlt oder
/// überschritten würde. Jeder Aufruf ist doppelt gebucht: mit der Vorab-
/// Schätzung <em>und</em> mit dem von der API ausgewiesenen Verbrauch. Liegt der ausgewiesene
/// Verbrauch über der Schätzung, gilt der Lauf als nicht vollständig vor Ausgaben gesichert.
/// </summary>
public sealed class LlmBudget
{
    /// <summary>
    /// Rejects a non-positive Euro budget and non-positive call or token limits with
    /// ArgumentException. No budget object exists without them.
    /// </summary>
    public LlmBudget(LlmGrenzen grenzen, LlmPreise preise)
    {
        if (grenzen.EuroBudget <= 0m)
        {
            throw new ArgumentException("Ohne ausdrücklich gesetztes Euro-Budget (größer als 0) darf kein Live-Test starten.", nameof(grenzen));
        }
        if (grenzen.MaxAufrufe <= 0 || grenzen.MaxEingabeTokens <= 0 || grenzen.MaxAusgabeTokens <= 0 || grenzen.AusgabeJeAufruf <= 0)
        {
            throw new ArgumentException("Alle Grenzen müssen größer als 0 sein.", nameof(grenzen));
        }
        Grenzen = grenzen;
        Preise = preise;
    }

    public LlmGrenzen Grenzen { get; }
    public LlmPreise Preise { get; }

    public int Aufrufe { get; private set; }
    public LlmVerbrauch Tatsaechlich { get; private set; } = LlmVerbrauch.Null;
    public LlmVerbrauch Geschaetzt { get; private set; } = LlmVerbrauch.Null;

    public decimal KostenTatsaechlich => Preise.Kosten(Tatsaechlich);
    public decimal KostenGeschaetzt => Preise.Kosten(Geschaetzt);
    /// <summary>
    /// Each call is booked into exactly one of the two totals: reported usage into Tatsaechlich,
    /// missing usage or a failure into Geschaetzt. The sum therefore counts nothing twice.
    /// </summary>
    public decimal KostenGesamt => KostenTatsaechlich + KostenGeschaetzt;

    /// <summary>Warum der Lauf angehalten hat; <c>null</c>, solange er weiterlaufen darf.</summary>
    public string? Gestoppt { get; private set; }

    private LlmVerbrauch Summe => Tatsaechlich.Plus(Geschaetzt);
    /// <summary>
    /// Reported input tokens of the last booked call. It stays 0 until a call has reported usage.
    /// </summary>
    private long _letzteEingabe;
    private readonly Lock _sperre = new();

    /// <summary>Vor-Schätzung des nächsten Aufrufs mit den bestmöglichen Werten für die Eingabe.</summary>
    public LlmVerbrauch NaechsterAufrufSchaetzung(bool neueSitzung)
    {
        // Example with the defaults: after 12,000 reported input tokens the next estimate is
        // max(15,000, 12,000 + 5,000) = 17,000. A new session always starts at 15,000. Output is
        // always AusgabeJeAufruf.
        long eingabe = neueSitzung || _letzteEingabe == 0
            ? Grenzen.EingabeSchaetzungStart
            : Math.Max(Grenzen.EingabeSchaetzungStart, _letzteEingabe + Grenzen.EingabeZuwachs);
        return new LlmVerbrauch(eingabe, Grenzen.AusgabeJeAufruf, 0, 0);
    }

    /// <summary>
    /// Prices all input at the highest of the three input prices, because the cache split is
    /// unknown in advance. Example with Haiku: (15,000·0.30 + 1,024·1.00) / 1,000,000 = 0.005524 €.
    /// </summary>
    private decimal KostenHoechst(LlmVerbrauch v) =>
        (v.EingabeGesamt * Preise.EingabeHoechstJeMio + v.Ausgabe * Preise.AusgabeJeMio) / 1_000_000m;

    /// <summary>
    /// Prüft vor dem Aufruf, ob er vermutlich innerhalb aller Grenzen bleibt; sonst wird der Lauf
    /// eingefroren und gestoppt. Liefert die Vor-Schätzung für die spätere Buchung.
    /// </summary>
    public LlmVerbrauch VorAufruf(bool neueSitzung)
    {
        // One lock for checking, counting and booking, so concurrent sessions cannot both pass the
        // last free slot.
        lock (_sperre)
        {
            // A stop is permanent. Nothing in this class resets Gestoppt.
            if (Gestoppt is not null)
            {
                throw new LlmBudgetGestopptException("Live-Test gesperrt: " + Gestoppt);
            }
            var schaetzung = NaechsterAufrufSchaetzung(neueSitzung);
            var summe = Summe;
            // The checks run in this order and the first match becomes the recorded reason. Token
            // and Euro checks use already booked usage plus this estimate.
            string? grund =
                Aufrufe + 1 > Grenzen.MaxAufrufe
                    ? $"Höchstzahl {Grenzen.MaxAufrufe} Aufrufe erreicht"
                : summe.EingabeGesamt + schaetzung.EingabeGesamt > Grenzen.MaxEingabeTokens
                    ? $"nächster Aufruf könnte {Grenzen.MaxEingabeTokens} Eingabetokens überschreiten"
                : summe.Ausgabe + schaetzung.Ausgabe > Grenzen.MaxAusgabeTokens
                    ? $"nächster Aufruf könnte {Grenzen.MaxAusgabeTokens} Ausgabetokens überschreiten"
                : KostenGesamt + KostenHoechst(schaetzung) > Grenzen.EuroBudget
                    ? "nächster Aufruf könnte das Budget von " + Euro(Grenzen.EuroBudget) + " überschreiten"
                    : null;
            if (grund is not null)
            {
                Gestoppt = grund;
                throw new LlmBudgetGestopptException("Live-Test vor dem Aufruf gestoppt: " + grund);
            }
            // The call is counted when it is reserved. It still counts if it later fails.
            Aufrufe++;
            return schaetzung;
        }
    }

    /// <summary>
    /// Bucht den ausgewiesenen Verbrauch ein. Weist die API keinen aus oder liegt der Aufruf über der
    /// Schätzung, gilt der Lauf als nicht vollständig vor Ausgaben gesichert – weitere Aufrufe sind
    /// gesperrt.
    /// </summary>
    public void Verbuchen(LlmVerbrauch schaetzung, LlmVerbrauch? verbrauch)
    {
        lock (_sperre)
        {
            if (verbrauch is null)
            {
                // Without reported usage the estimate is booked as if it were the real usage.
                Geschaetzt = Geschaetzt.Plus(schaetzung);
                // ??= keeps the first recorded reason. Later reasons do not overwrite it.
                Gestoppt ??= "die API hat keinen Verbrauch ausgewiesen";
                return;
            }
            Tatsaechlich = Tatsaechlich.Plus(verbrauch);
            _letzteEingabe = verbrauch.EingabeGesamt;
            // Stops after the booking. The call that exceeded the estimate has already run.
            if (verbrauch.EingabeGesamt > schaetzung.EingabeGesamt || verbrauch.Ausgabe > schaetzung.Ausgabe)
            {
                Gestoppt ??= "ein Aufruf lag über der Vorab-Schätzung";
            }
            var summe = Summe;
            // Uses strict > against the limits. Reaching a limit exactly does not stop here, but
            // VorAufruf will refuse the next call.
            if (summe.EingabeGesamt > Grenzen.MaxEingabeTokens
                || summe.Ausgabe > Grenzen.MaxAusgabeTokens
                || KostenGesamt > Grenzen.EuroBudget)
            {
                Gestoppt ??= "eine Grenze ist erreicht";
            }
        }
    }

    /// <summary>
    /// Ein gescheiterter Aufruf hat den Dienst womöglich genutzt, ohne einen Verbrauch auszuweisen –
    /// er zählt als Nutzung und sperrt weitere Aufrufe.
    /// </summary>
    public void Fehlgeschlagen(LlmVerbrauch schaetzung, Exception fehler)
    {
        lock (_sperre)
        {
            // A failed call is charged at its full estimate, since no partial usage is known.
            Geschaetzt = Geschaetzt.Plus(schaetzung);
            Gestoppt ??= "Aufruf fehlgeschlagen (" + fehler.GetType().Name + ")";
        }
    }

    public string Bericht()
    {
        var t = Tatsaechlich;
        var g = Geschaetzt;
        var linien = new[]
        {
            $"Aufrufe: {Aufrufe} von höchstens {Grenzen.MaxAufrufe}",
            "Tatsächlich (von der API ausgewiesen): Eingabe " + t.Eingabe + ", Cache geschrieben " + t.CacheGeschrieben + ", Cache gelesen " + t.CacheGelesen + ", Ausgabe " + t.Ausgabe + " Tokens",
            "Nur geschätzt verbucht: Eingabe " + g.EingabeGesamt + ", Ausgabe " + g.Ausgabe + " Tokens",
            $"Eingabe gesamt {Summe.EingabeGesamt} von höchstens {Grenzen.MaxEingabeTokens}; Ausgabe gesamt {Summe.Ausgabe} von höchstens {Grenzen.MaxAusgabeTokens}",
            $"Kosten mit konservativen Preisen: tatsächlicher Verbrauch {Euro(KostenTatsaechlich)}, geschätzt {Euro(KostenGeschaetzt)}, Budget {Euro(Grenzen.EuroBudget)} (keine Anbieterabrechnung)",
            Gestoppt is null ? "Status: nicht gestoppt" : "Status: gestoppt – " + Gestoppt,
        };
        return string.Join(Environment.NewLine, linien);
    }

    /// <summary>
    /// Four decimals in German format, e.g. 0.005524 becomes "0,0055 €".
    /// </summary>
    private static string Euro(decimal betrag) =>
        betrag.ToString("0.0000", CultureInfo.GetCultureInfo("de-DE")) + " €";
}
