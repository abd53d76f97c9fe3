namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>„Rechner-Tunnel“ (Einstellungen, Abschnitt Tunnel): der Dev Tunnel und
/// sein Verbindungsprogramm.</summary>
/// <remarks>Der Tunnel macht den lokalen Rechner von außen erreichbar, etwa für die
/// Rückrufe von Twilio. Der Anbieter wird aus den Zugangsdaten abgeleitet: ist ein
/// Cloudflare-Tunnel-Token eingetragen, wird der Cloudflare-Tunnel verwendet, sonst bei
/// einem Dev-Tunnel-Namen der Dev Tunnel.</remarks>
public sealed class TunnelOptionen
{
    /// <summary>
    /// The name of the settings section these options are read from; it must match the key used in
    /// the settings.
    /// </summary>
    public const string Abschnitt = "Tunnel";

    /// <summary>Der Name des Dev Tunnels.</summary>
    public string? Name { get; set; }

    /// <summary>Der Pfad von devtunnel.exe.</summary>
    public string? Programm { get; set; }

    /// <summary>Die Art des Tunnels.</summary>
    public string? Art { get; set; }
}

/// <summary>Der Cloudflare-Tunnel (Einstellungen, Abschnitt Cloudflare). Konto und
/// Tunnel legt der Benutzer selbst in Cloudflare an und trägt das Token ein.</summary>
public sealed class CloudflareOptionen
{
    /// <summary>
    /// The name of the settings section for the Cloudflare tunnel.
    /// </summary>
    public const string Abschnitt = "Cloudflare";

    /// <summary>Das Cloudflare-Tunnel-Token.</summary>
    public string? TunnelToken { get; set; }

    /// <summary>Der Name des Windows-Dienstes von cloudflared.</summary>
    public string DienstName { get; set; } = "Cloudflared";

    /// <summary>Der Pfad von cloudflared.exe; leer sucht im PATH und an den üblichen
    /// Stellen.</summary>
    public string? Programm { get; set; }

    /// <summary>Ob neben einem laufenden cloudflared-Dienst ein eigener Connector
    /// gestartet werden darf.</summary>
    public bool ParallelZumDienst { get; set; }
}
