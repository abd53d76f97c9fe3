using System.Text.Json;

namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// Ein dem Modell gemeldetes Werkzeug (Anthropic Messages API: <c>tools[]</c>),
/// einzige Form, in der ein KIANLW seine Hilfsfunktionen sehen darf.
/// </summary>
public record LlmWerkzeug(
    string Name,
    string Beschreibung,
    JsonElement EingabeSchema);

/// <summary>
/// Ein vom Modell gewollter Werkzeugaufruf (Antwort-Block <c>tool_use</c>).
/// </summary>
public record WerkzeugAufruf(
    string Id,
    string Name,
    JsonElement Argumente);

/// <summary>
/// Ergebnis eines zuvor angekündigten Werkzeugaufrufs, im nächsten
/// <see cref="LlmEingabe"/> an diese gebunden.
/// </summary>
/// <param name="IstFehler">
/// Gesetzt, sobald das Werkzeug gescheitert ist – Anthropic bekommt ein
/// Ergebnis statt eines abgebrochenen Laufs, das Modell kann reagieren.
/// </param>
public record WerkzeugErgebnis(
    string AufrufId,
    string Inhalt,
    bool IstFehler = false);
