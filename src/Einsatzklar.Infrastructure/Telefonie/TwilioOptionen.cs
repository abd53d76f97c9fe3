namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Anbindung an das Sprachkommunikationsgateway von Twilio.
/// </summary>
public sealed class TwilioOptionen
{
    public const string Abschnitt = "Twilio";

    public string? AccountSid { get; set; }
    /// <summary>
    /// Twilio signs its incoming requests with this token, so signature checking needs it too. Like
    /// AccountSid, it has no default and stays null unless configured.
    /// </summary>
    public string? AuthToken { get; set; }

    /// <summary>Eigene Rufnummer für ausgehende Anrufe.</summary>
    public string? Rufnummer { get; set; }

    /// <summary>
    /// Öffentlich erreichbare Adresse ohne Pfad, etwa <c>https://wache.example</c>.
    /// </summary>
    public string? OeffentlicheUrl { get; set; }

    /// <summary>
    /// Zielnummer für Testanrufe.
    /// </summary>
    public string? TestZielnummer { get; set; }

    /// <summary>Lokaler Port des Servers.</summary>
    public int LokalerPort { get; set; } = 5180;

    /// <summary>Prüft die Signatur eingehender Twilio-Anfragen.</summary>
    public bool SignaturPruefen { get; set; } = true;
}
