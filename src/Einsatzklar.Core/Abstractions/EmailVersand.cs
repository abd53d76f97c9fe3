namespace Einsatzklar.Core.Abstractions;

/// <summary>E-Mail-Versand.</summary>
public interface IEmailVersand
{
    bool IstKonfiguriert { get; }

    /// <summary>Erklärende Meldung, wenn benötigte Zugangsdaten fehlen.</summary>
    string? Hinweis { get; }

    /// <summary>
    /// Completes without a result, so a send can only succeed or fail; no delivery status is
    /// returned.
    /// </summary>
    Task SendenAsync(EmailNachricht nachricht, CancellationToken cancellationToken = default);
}
