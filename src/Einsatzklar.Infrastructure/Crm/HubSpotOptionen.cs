namespace Einsatzklar.Infrastructure.Crm;

/// <summary>
/// HubSpot-Zugriff.
/// </summary>
public sealed class HubSpotOptionen
{
    public const string Abschnitt = "HubSpot";

    /// <summary>
    /// Privates App-Token.
    /// </summary>
    public string AccessToken { get; set; }

    /// <summary>
    /// Public HubSpot API host; applies when configuration leaves BasisUrl unset.
    /// </summary>
    public string BasisUrl { get; set; } = "https://api.hubapi.com";
}
