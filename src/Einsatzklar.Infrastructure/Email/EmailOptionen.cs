/*
 * Holds the SMTP settings for the configuration section named by Abschnitt. Any property the
 * configuration leaves unset keeps the default shown here, such as port 587 and StartTls.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Einsatzklar.Infrastructure.Email;

/// <summary>
/// SMTP-Konfiguration aus dem Abschnitt "Email" der appsettings.json.
/// </summary>
public sealed class EmailOptionen
{
    public const string Abschnitt = "Email";

    public string? SmtpHost { get; set; }
    /// <summary>
    /// 587 is the standard mail submission port, which uses StartTls and so matches the default in
    /// Verschluesselung.
    /// </summary>
    public int SmtpPort { get; set; } = 587;
    public string Verschluesselung { get; set; } = "StartTls";
    public string? Benutzer { get; set; }
    public string? Passwort { get; set; }
    public string? Absender { get; set; }
    public string AbsenderName { get; set; } = "Einsatzklar Telefonassistent";
    public string? Empfaenger { get; set; }
    public bool Anmelden { get; set; } = true;
}
