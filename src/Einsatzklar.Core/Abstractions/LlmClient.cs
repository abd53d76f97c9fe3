namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// LLM-Anbindung.
/// </summary>
public interface ILlmClient
{
    bool IstKonfiguriert { get; }

    /// <summary>
    /// Each call starts a new session, and the session offers no way to change its system prompt or
    /// tools afterwards.
    /// </summary>
    ILlmSitzung SitzungStarten(string systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge);
}

/// <summary>
/// Eine Gesprächssitzung bei einem LLM-Anbieter.
/// </summary>
public interface ILlmSitzung
{
    /// <summary>Sendet einen Gesprächszug; Textstücke werden optional fortlaufend gemeldet.</summary>
    Task<LlmAntwort> SendenAsync(LlmEingabe eingabe, CancellationToken cancellationToken = default, Action<string>? textStueck = null);

    /// <summary>Bereitet die Sitzung vor dem ersten Zug vor.</summary>
    Task VorwaermenAsync(CancellationToken cancellationToken = default);
}
