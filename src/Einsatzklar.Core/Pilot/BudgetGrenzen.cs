using Einsatzklar.Core.Abstractions;

namespace Einsatzklar.Core.Pilot;

/// <summary>
/// Preise eines Sprachmodells in Euro je eine Million Tokens – nach der Preisliste des Anbieters.
/// Nur der Testaufbau rechnet mit diesen Werten.
/// </summary>
public sealed record LlmPreise(
    decimal EingabeJeMio,
    decimal CacheSchreibenJeMio,
    decimal CacheLesenJeMio,
    decimal AusgabeJeMio)
{
    /// <summary>
    /// Konservative Preisstufe (Claude Haiku): Eingabe, Cache-Schreiben, Cache-Lesen und Ausgabe
    /// (einschließlich Denkvorgang) je eine Million Tokens.
    /// </summary>
    public static LlmPreise HaikuKonservativ { get; } = new(0.20m, 0.30m, 0.03m, 1.00m);

    /// <summary>Konservativer Preis für Eingabetokens gleich welcher Abrechnung.</summary>
    public decimal EingabeHoechstJeMio => Math.Max(EingabeJeMio, Math.Max(CacheSchreibenJeMio, CacheLesenJeMio));

    /// <summary>
    /// Example with HaikuKonservativ: 10,000 input plus 1,000 output tokens = (10,000·0.20 +
    /// 1,000·1.00) / 1,000,000 = 0.003 €.
    /// </summary>
    public decimal Kosten(LlmVerbrauch v) =>
        (v.Eingabe * EingabeJeMio + v.CacheGeschrieben * CacheSchreibenJeMio + v.CacheGelesen * CacheLesenJeMio + v.Ausgabe * AusgabeJeMio) / 1_000_000m;
}

/// <summary>
/// Harte Grenzen eines Live-Laufs. Der Euro-Betrag muss der Testlauf ausdrücklich setzen – es gibt
/// keinen Standardwert, der einen Lauf ermöglicht.
/// </summary>
public sealed record LlmGrenzen(
    decimal EuroBudget,
    int MaxAufrufe = 40,
    long MaxEingabeTokens = 400_000,
    long MaxAusgabeTokens = 20_000,
    int AusgabeJeAufruf = 1024,
    long EingabeSchaetzungStart = 15_000,
    long EingabeZuwachs = 5_000);

/// <summary>
/// Wird geworfen, sobald der Lauf angehalten hat. Der Lauf muss den vorhandenen Bericht sichern und
/// melden, dass er unvollständig endete, statt weiterzuarbeiten.
/// </summary>
public sealed class LlmBudgetGestopptException(string grund)
    : Exception(grund);
