namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// Token-Verbrauch eines oder mehrerer <see cref="ILlmSitzung.SendenAsync"/>
/// (Metrik und Steuergröße des Absenkungsgebots; Anthropic-Felder).
/// Das Gebot selbst ist ein String in den Metriken – die Zahl ist 15-spezifisch.
/// </summary>
/// <param name="Eingabe">Unverändert verarbeitete Eingabe-Tokens (ohne Cache-Anteile).</param>
/// <param name="Ausgabe">Erzeugte Tokens, einschließlich <c>thinking</c>-Blöcken.</param>
/// <param name="CacheGeschrieben">In den Prompt-Cache eingetragene Eingabe-Tokens.</param>
/// <param name="CacheGelesen">Aus dem Prompt-Cache bediente Eingabe-Tokens.</param>
public sealed record LlmVerbrauch(
    long Eingabe,
    long Ausgabe,
    long CacheGeschrieben,
    long CacheGelesen)
{
    /// <summary>
    /// Anthropic meldet <c>input_tokens</c> ohne die bei Multi-Turn-Prompts größten
    /// Anteile; die Steuergröße des Gebots ist daher die Summe aller drei
    /// Feld-Varianten.
    /// </summary>
    public long EingabeGesamt => Eingabe + CacheGeschrieben + CacheGelesen;

    /// <summary>
    /// Summe zweier Verbräuche – einziger korrekter Weg zum Mehrfach-Durchlauf-
    /// Aggregat. Die Regel steht in dieser Datei, nicht in den Aufrufern
    /// der Werkzeugschleife.
    /// </summary>
    public LlmVerbrauch Plus(LlmVerbrauch v) =>
        new(Eingabe + v.Eingabe,
            Ausgabe + v.Ausgabe,
            CacheGeschrieben + v.CacheGeschrieben,
            CacheGelesen + v.CacheGelesen);

    /// <summary>
    /// Ohne Quelle (Fake, exploratives KiDokumentaufruf) und bei ausnahmslosem
    /// Werkzeugeinsatz (§12-Batch).
    /// </summary>
    public static LlmVerbrauch Null { get; } = new(0, 0, 0, 0);
}
