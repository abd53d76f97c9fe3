/*
 * Builds, for one Branche, the four function definitions the language model may call during a
 * call, each as a name, a German instruction text for the model and a JSON schema for its
 * arguments. Fuer derives the allowed values of the aufgabe argument from the Branche's active
 * tasks, assembles each schema as a JsonObject tree and turns it into a JsonElement through
 * Schema. Every schema lists all of its properties as required and sets additionalProperties to
 * false, so an absent value is written in-band instead: 0 for a case number, an empty string for
 * the urgency fields.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Vorlagen;

namespace Einsatzklar.Core.Dialog;

/// <summary>
/// Die Funktionen, die das Sprachmodell während des Gesprächs aufrufen darf. Die Funktionsnamen sind
/// ein Vertrag mit dem Modell; sie bleiben auf Deutsch.
///
/// Ein Anruf kann mehrere fachlich getrennte Anliegen enthalten. Deshalb gibt es nicht nur ein
/// Erfassungsziel, sondern eine Liste von Anliegen: Die Aufgabe jedes einzelnen Anliegens ist ein
/// Aufzählungswert aus den aktiven Aufgaben der Branche. Neue Gewerke lassen sich als Aufgabe
/// nachtragen, ohne die Werkzeuge zu ändern.
/// </summary>
public static class DialogWerkzeuge
{
    /// <summary>
    /// The tool names are public constants so that code matching a model call by name uses exactly
    /// the string sent in the definition; changing one changes the contract the instruction texts
    /// rely on.
    /// </summary>
    public const string AnliegenAufnehmen = "AnliegenAufnehmen";
    /// <summary>
    /// The instruction text allows case number 0 only for contact details (name, callback number,
    /// e-mail), which apply to all cases.
    /// </summary>
    public const string AngabenSpeichern = "AngabenSpeichern";
    /// <summary>
    /// The instruction text tells the model to write what the caller should do next in the same
    /// turn, because this tool carries no text for the caller.
    /// </summary>
    public const string Weiterleiten = "Weiterleiten";
    /// <summary>
    /// The call carries one summary per case, keyed by case number, not a single text for the whole
    /// call.
    /// </summary>
    public const string Beenden = "Beenden";

    /// <summary>
    /// Builds a fresh list on every call, so a Branche whose active tasks have changed gets an
    /// up-to-date aufgabe enum. The schemas hold no state from one call to the next.
    /// </summary>
    public static IReadOnlyList<LlmWerkzeug> Fuer(Branche branche)
    {
        // Keeps the order of Branche.Aufgaben and leaves out inactive tasks; each string key
        // becomes a JsonNode through the implicit conversion. A JsonNode can belong to only one
        // parent, so reusing this array in a second schema would throw InvalidOperationException.
        var aufgaben = new JsonArray(
            branche.Aufgaben.Where(a => a.Aktiv).Select(a => (JsonNode)a.Schluessel).ToArray());

        // The four definitions are returned in a fixed order: record a case, store details, hand
        // over to a person, finish. Inside AnliegenAufnehmen, nummer 0 means a new case, and any
        // other value corrects the existing case with that number.
        return
        [
            new LlmWerkzeug(
                AnliegenAufnehmen,
                "Nimmt ein Anliegen des Anrufers auf und ordnet es einer aktiven Aufgabe zu. Für jedes fachlich eigenständige Anliegen einmal aufrufen. Passt keine Aufgabe, die Auffangaufgabe nehmen. Für Korrekturen am selben Anliegen dessen Nummer angeben, nie ein zweites Anliegen für dasselbe Problem anlegen. Hat die Aufgabe ein Feld Dringlichkeit, kannst du die Einstufung und ihre Begründung gleich mitgeben; sonst bleiben beide leer.",
                Schema(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["aufgabe"] = new JsonObject { ["type"] = "string", ["enum"] = aufgaben },
                        ["beschreibung"] = new JsonObject { ["type"] = "string", ["description"] = "Kurze sachliche Beschreibung des Anliegens in einem Satz" },
                        ["nummer"] = new JsonObject { ["type"] = "integer", ["description"] = "0 = neues Anliegen; sonst die Nummer des Anliegens, das korrigiert wird" },
                        ["dringlichkeit"] = new JsonObject { ["type"] = "string", ["description"] = "Einstufung nach den festen Regeln, einer der Auswahlwerte des Felds Dringlichkeit der Aufgabe; leer, wenn die Aufgabe keine hat oder es unklar ist" },
                        ["dringlichkeit_begruendung"] = new JsonObject { ["type"] = "string", ["description"] = "Nur zusammen mit dringlichkeit: kurze Begründung aus dem, was der Anrufer gesagt hat; sonst leer" },
                    },
                    ["required"] = new JsonArray("aufgabe", "beschreibung", "nummer", "dringlichkeit", "dringlichkeit_begruendung"),
                    ["additionalProperties"] = false,
                })),

            new LlmWerkzeug(
                AngabenSpeichern,
                "Hält bestätigte Angaben des Anrufers zu den Feldern eines Anliegens fest (Feldschlüssel aus den Aufgaben). Kontaktangaben (Name, Rückrufnummer, E-Mail) gelten für alle Anliegen; sie dürfen auch ohne Anliegen (anliegen 0) gespeichert werden. Nur speichern, was der Anrufer wirklich gesagt hat.",
                Schema(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["anliegen"] = new JsonObject { ["type"] = "integer", ["description"] = "Nummer des Anliegens; 0 nur für Kontaktangaben" },
                        ["angaben"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                {
                                    ["feld"] = new JsonObject { ["type"] = "string", ["description"] = "Feldschlüssel" },
                                    ["wert"] = new JsonObject { ["type"] = "string" },
                                },
                                ["required"] = new JsonArray("feld", "wert"),
                                ["additionalProperties"] = false,
                            },
                        },
                    },
                    ["required"] = new JsonArray("anliegen", "angaben"),
                    ["additionalProperties"] = false,
                })),

            new LlmWerkzeug(
                Weiterleiten,
                "Übergibt das Gespräch sofort an einen Menschen. Bei jedem Notfall aufrufen (notfall true) oder wenn der Anrufer ausdrücklich einen Mitarbeiter verlangt. Schreibe im selben Zug als Text, was der Anrufer jetzt tun soll (bei Notfällen die Sicherheitshinweise); ohne diesen Text hört der Anrufer nichts.",
                Schema(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["grund"] = new JsonObject { ["type"] = "string" },
                        ["notfall"] = new JsonObject { ["type"] = "boolean" },
                        ["anliegen"] = new JsonObject { ["type"] = "integer", ["description"] = "Betroffenes Anliegen; 0 = noch keins aufgenommen" },
                    },
                    ["required"] = new JsonArray("grund", "notfall", "anliegen"),
                    ["additionalProperties"] = false,
                })),

            new LlmWerkzeug(
                Beenden,
                "Schließt die Aufnahme ab, wenn alle Pflichtangaben aller Anliegen erfasst sind und der Anrufer die Zusammenfassung bestätigt hat. Danach verabschiedest du dich kurz.",
                Schema(new JsonObject
                {
                    ["type"] = "object",
                    ["properties"] = new JsonObject
                    {
                        ["zusammenfassungen"] = new JsonObject
                        {
                            ["type"] = "array",
                            ["items"] = new JsonObject
                            {
                                ["type"] = "object",
                                ["properties"] = new JsonObject
                                {
                                    ["anliegen"] = new JsonObject { ["type"] = "integer" },
                                    ["text"] = new JsonObject { ["type"] = "string", ["description"] = "Notiz für den Betrieb zu diesem Anliegen: wer, wo, was, wie dringend, wann erreichbar. Zwei bis vier Sätze." },
                                },
                                ["required"] = new JsonArray("anliegen", "text"),
                                ["additionalProperties"] = false,
                            },
                        },
                    },
                    ["required"] = new JsonArray("zusammenfassungen"),
                    ["additionalProperties"] = false,
                })),
        ];
    }

    /// <summary>
    /// Serializes the node tree once into the JsonElement form that LlmWerkzeug takes. The property
    /// order given in the initializers is kept in the output.
    /// </summary>
    private static JsonElement Schema(JsonObject schema) =>
        JsonSerializer.SerializeToElement(schema);
}
