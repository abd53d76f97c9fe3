namespace Einsatzklar.Infrastructure.Sprache;

/// <summary>Eine Stimme des Sprachdienstes mit Anzeigename, Geschlecht und der Angabe, ob sie mehrsprachig ist.</summary>
public record StimmenInfo(string Name, string Anzeigename, string Geschlecht, bool Mehrsprachig);

/// <summary>
/// Einstellungen für Azure Speech: Sprechen (TTS) und Verstehen (STT).
/// </summary>
public sealed class AzureSpeechOptionen
{
    /// <summary>
    /// Name of the configuration section these options are bound from; renaming it leaves existing
    /// settings unread.
    /// </summary>
    public const string Abschnitt = "AzureSpeech";

    /// <summary>
    /// Hinweise für die Spracherkennung, die immer gelten: Fachbegriffe und kurze Antworten.
    /// </summary>
    public static readonly string[] StandardFachbegriffe =
    [
        "Heizung", "Therme", "Gastherme", "Wärmepumpe", "Rohrbruch", "Wasserrohrbruch", "Heizkörper",
        "Thermostat", "Warmwasser", "Boiler", "Durchlauferhitzer", "Abfluss", "verstopft", "Klimaanlage",
        "Fußbodenheizung", "Brenner", "Ölheizung", "Pelletheizung", "Entstörungsdienst", "Haupthahn", "Gasgeruch",
        "Sanitär", "Siphon", "Spülkasten",
        "ja", "jawohl", "genau", "stimmt", "nein", "richtig",
    ];

    public string? Key { get; set; }

    /// <summary>Azure-Region der Stimme (z. B. westeurope).</summary>
    public string? Region { get; set; }

    public string[]? Fachbegriffe { get; set; }

    /// <summary>
    /// The default matches the "de-DE" prefix of the default voice, so changing one means checking
    /// the other.
    /// </summary>
    public string Sprache { get; set; } = "de-DE";

    /// <summary>Stimmname oder mehrsprachige Stimme: alles, was Azure SpeechService kennt. Welche Sprachen die Stimme kann, steht in ihrem Namen.</summary>
    public string Stimme { get; set; } = "de-DE-SeraphinaMultilingualNeural";

    /// <summary>
    /// Value is in milliseconds; the default 500 is half a second.
    /// </summary>
    public int SprechpauseMs { get; set; } = 500;

    /// <summary>Sprechtempo in Prozent (Rate, default +5).</summary>
    public string Sprechtempo { get; set; } = "+5%";
}
