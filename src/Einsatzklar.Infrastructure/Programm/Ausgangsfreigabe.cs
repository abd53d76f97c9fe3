using System.Net;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Die Freigabeliste für den Integrationstest: Ausgehende Verbindungen sind nur zu einer <b>festen</b>
/// Liste von Diensten (Twilio, Claude, Azure Speech) und zu den ausdrücklich übergebenen Hosts erlaubt.
/// Alle anderen Ziele werden auf den Sperr-Proxy gelenkt.
/// </summary>
public sealed class Ausgangsfreigabe : IWebProxy
{
    /// <summary>Fest freigegebene Hosts.</summary>
    public static readonly IReadOnlyList<string> FesteHosts = ["api.twilio.com", "api.anthropic.com"];

    /// <summary>
    /// The leading dot requires a subdomain boundary: "xstt.speech.microsoft.com" does not match,
    /// and the length test in Erlaubt rejects the bare suffix.
    /// </summary>
    public static readonly IReadOnlyList<string> Endungen =
        [".stt.speech.microsoft.com", ".tts.speech.microsoft.com", ".api.cognitive.microsoft.com"];

    private readonly HashSet<string> _hosts;

    /// <param name="zusaetzlicheHosts">Weitere Hosts, die zusätzlich zu den festen freigegeben werden.</param>
    public Ausgangsfreigabe(IEnumerable<string> zusaetzlicheHosts)
    {
        // The comparison is case-insensitive, and duplicate extra hosts collapse into one entry.
        _hosts = new HashSet<string>(FesteHosts, StringComparer.OrdinalIgnoreCase);
        foreach (var h in zusaetzlicheHosts) _hosts.Add(h);
    }

    public ICredentials? Credentials { get; set; }

    /// <summary>Freigegeben ist nur HTTPS auf Port 443 zu einem benannten Dienst; alles andere blockiert der Proxy.</summary>
    public bool Erlaubt(Uri ziel) =>
        ziel.Scheme == Uri.UriSchemeHttps
        && ziel.IsDefaultPort
        && ziel.HostNameType == UriHostNameType.Dns
        && (_hosts.Contains(ziel.Host) || Endungen.Any(e =>
            ziel.Host.EndsWith(e, StringComparison.OrdinalIgnoreCase) && ziel.Host.Length > e.Length));

    /// <summary>
    /// Allowed targets are returned unchanged. Together with IsBypassed they connect directly,
    /// while everything else, including IP literals and non-443 ports, goes to the blocking proxy.
    /// </summary>
    public Uri GetProxy(Uri destination) =>
        Erlaubt(destination) ? destination : Abnahmemodus.SperrProxy.Ziel;

    /// <summary>
    /// Bypass must agree with GetProxy, otherwise an allowed host would be routed through the
    /// blocking proxy.
    /// </summary>
    public bool IsBypassed(Uri host) => Erlaubt(host);

    /// <summary>Aktiviert die Freigabe für den Testlauf; zusätzlich freigegeben ist der Host der Basisadresse.</summary>
    public static void Aktivieren(IntegrationstestKonfiguration test) =>
        HttpClient.DefaultProxy = new Ausgangsfreigabe([new Uri(test.BasisUrl).Host]);
}
