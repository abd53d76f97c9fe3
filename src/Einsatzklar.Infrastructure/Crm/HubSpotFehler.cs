using System.Net;

namespace Einsatzklar.Infrastructure.Crm;

/// <summary>
/// Eine Ablehnung durch HubSpot.
/// </summary>
public sealed class HubSpotFehler(HttpStatusCode status, string kategorie, string meldung)
    : Exception(meldung)
{
    /// <summary>HTTP-Status der Ablehnung.</summary>
    public HttpStatusCode Status { get; } = status;

    /// <summary>HubSpots Kennung der Ablehnung.</summary>
    public string Kategorie { get; } = kategorie;
}
