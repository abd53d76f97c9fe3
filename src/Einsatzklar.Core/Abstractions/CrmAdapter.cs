/*
 * Contract for a CRM connection: callers can check readiness and the hint, look up or create a
 * customer that yields a string, and transfer an order.
 */
using Einsatzklar.Core.Domain;

namespace Einsatzklar.Core.Abstractions;

/// <summary>CRM-Anbindung.</summary>
public interface ICrmAdapter
{
    string Name { get; }
    bool IstKonfiguriert { get; }

    /// <summary>Erklärende Meldung, wenn benötigte Zugangsdaten fehlen.</summary>
    string? Hinweis { get; }

    Task<string> KundeFindenOderAnlegenAsync(Kunde kunde, CancellationToken cancellationToken = default);

    Task AuftragUebertragenAsync(Auftrag auftrag, CancellationToken cancellationToken = default);
}
