namespace Einsatzklar.Core.Abstractions;

/// <summary>Antwort eines LLM-Zugs: gesprochener Text und/oder angeforderte Werkzeug-Aufrufe.</summary>
/// <param name="Text">Worte für den Anrufer.</param>
/// <param name="Aufrufe">Werkzeug-Schlüssel und Argumente.</param>
/// <param name="Abgelehnt">Das Modell hat die Anfrage abgelehnt.</param>
/// <param name="Verbrauch">Tokenverbrauch dieses Zugs laut Anbieter; null falls
/// der Anbieter keinen Verbrauch meldet.</param>
/// <param name="Abgeschnitten">Der Zug ist an der Ausgabe-Obergrenze abgebrochen.</param>
public record LlmAntwort(
    string Text,
    IReadOnlyList<WerkzeugAufruf> Aufrufe,
    bool Abgelehnt = false,
    LlmVerbrauch? Verbrauch = null,
    bool Abgeschnitten = false);
