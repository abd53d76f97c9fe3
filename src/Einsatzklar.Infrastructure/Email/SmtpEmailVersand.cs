/*
 * Sends plain-text mail over SMTP with MailKit, using options that are re-read from
 * IOptionsMonitor. Fehlend lists the required settings that are missing. IstKonfiguriert and
 * Hinweis derive from it, and SendenAsync refuses to send while anything is missing. A send
 * connects, authenticates if requested, sends and quits. Authentication and transport errors are
 * logged by type only and rethrown as InvalidOperationException with a message meant for the user.
 */
using System.Linq;
using Einsatzklar.Core.Abstractions;
using MailKit.Net.Smtp;
using MailKit.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using AuthExceptionLib = MailKit.Security.AuthenticationException;

namespace Einsatzklar.Infrastructure.Email;

/// <summary>
/// Verschickt E-Mails über SMTP. Ist der Versand nicht konfiguriert oder scheitert er, wird
/// die Mail NICHT verschickt – <see cref="Fehlend"/> nennt die fehlenden
/// Einträge, <see cref="IEmailVersand.IstKonfiguriert"/> sagt das dem Aufrufer.
/// </summary>
public sealed class SmtpEmailVersand : IEmailVersand
{
    private readonly IOptionsMonitor<EmailOptionen> _optionenMonitor;
    private readonly ILogger<SmtpEmailVersand> _logger;

    public SmtpEmailVersand(IOptionsMonitor<EmailOptionen> optionen, ILogger<SmtpEmailVersand> logger)
    {
        _optionenMonitor = optionen;
        _logger = logger;
    }

    /// <summary>
    /// Every read goes to CurrentValue, so two reads can see different values after a configuration
    /// reload.
    /// </summary>
    private EmailOptionen _optionen => _optionenMonitor.CurrentValue;

    private IEnumerable<string> Fehlend()
    {
        if (string.IsNullOrWhiteSpace(_optionen.SmtpHost)) yield return "Email:SmtpHost";
        if (string.IsNullOrWhiteSpace(_optionen.Absender)) yield return "Email:Absender";
        if (string.IsNullOrWhiteSpace(_optionen.Empfaenger)) yield return "Email:Empfaenger";
        // A password is required only when Anmelden is set; a user name never is, because Absender
        // stands in for it.
        if (_optionen.Anmelden && string.IsNullOrWhiteSpace(_optionen.Passwort))
            yield return "Email:Passwort";
    }

    public bool IstKonfiguriert => !Fehlend().Any();

    public string? Hinweis => IstKonfiguriert
        ? null
        : "E-Mail-Versand ist nicht eingerichtet, es fehlt: "
          + string.Join(", ", Fehlend())
          + " (User Secrets). Freigaben werden gespeichert, aber nicht gemailt.";

    public async Task SendenAsync(EmailNachricht nachricht, CancellationToken cancellationToken = default)
    {
        if (!IstKonfiguriert)
            throw new InvalidOperationException(Hinweis);

        // A single snapshot keeps the whole send on one consistent set of options.
        var optionen = _optionen;

        var mail = new MimeMessage();
        mail.From.Add(new MailboxAddress(optionen.AbsenderName, optionen.Absender.Trim()));
        // Recipients may be separated by commas or semicolons. Two entries followed by a trailing
        // separator yield two recipients, because empty pieces are dropped. MailboxAddress.Parse
        // throws on a malformed entry before any connection is made.
        foreach (var empfaenger in optionen.Empfaenger.Split(
                     new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            mail.To.Add(MailboxAddress.Parse(empfaenger));
        mail.Subject = nachricht.Betreff;
        mail.Body = new TextPart("plain") { Text = nachricht.Text };

        // The name is matched case-insensitively against SecureSocketOptions; an empty or unknown
        // value falls back to StartTls.
        var verschluesselung = Enum.TryParse<SecureSocketOptions>(optionen.Verschluesselung, true, out var modus)
            ? modus
            : SecureSocketOptions.StartTls;

        using var client = new SmtpClient();
        // Thirty seconds per network operation.
        client.Timeout = 30_000;
        try
        {
            await client.ConnectAsync(optionen.SmtpHost.Trim(), optionen.SmtpPort, verschluesselung, cancellationToken);
            if (optionen.Anmelden)
                await client.AuthenticateAsync(
                    (string.IsNullOrWhiteSpace(optionen.Benutzer) ? optionen.Absender : optionen.Benutzer).Trim(),
                    optionen.Passwort, cancellationToken);
            await client.SendAsync(mail, cancellationToken);
            await client.DisconnectAsync(quit: true, cancellationToken);
        }
        catch (AuthExceptionLib)
        {
            _logger.LogWarning("Anmeldung am Mailserver abgelehnt");
            throw new InvalidOperationException(
                "Der Mailserver hat die Anmeldung abgelehnt. Bitte Benutzer/Passwort prüfen "
                + "und bei GMX den Zugriff über externe Programme (POP3/IMAP) in den GMX-Einstellungen erlauben.");
        }
        catch (Exception ex) when (ex is SmtpCommandException or SmtpProtocolException
                                       or MailKit.ServiceNotConnectedException or System.Net.Sockets.SocketException
                                       or SslHandshakeException)
        {
            _logger.LogWarning("E-Mail-Versand fehlgeschlagen ({Fehlertyp})", ex.GetType().Name);
            throw new InvalidOperationException("E-Mail konnte nicht gesendet werden: " + ex.Message, ex);
        }

        _logger.LogInformation("E-Mail gesendet");
    }
}
