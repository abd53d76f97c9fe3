namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// Eine Eingabe für einen <see cref="ILlmSitzung"/> – sprachlos wie ausgabe.md: Die
/// fertige Fassung ist eine Datei, die Textversion ihr Text. Voraussetzung:
/// Texte sind unmittelbar vor der Einbindung schon einmal Wirkung geworden
/// (Pflegen/Übernehmen schreibt die Textversion längst ins Dossier).
/// </summary>
/// <param name="Ergebnisse">
/// Zuvor vom Modell angeforderte Werkzeugaufrufe und ihre Antworten –
/// Anthropic-Tool-Use. Leer im ersten Durchlauf.
/// </param>
public record LlmEingabe(
    IReadOnlyList<WerkzeugErgebnis> Ergebnisse,
    IReadOnlyList<string> Texte);
