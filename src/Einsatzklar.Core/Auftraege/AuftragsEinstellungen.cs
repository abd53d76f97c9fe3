namespace Einsatzklar.Core.Auftraege;

/// <summary>Einstellungen für Notfall-E-Mails und die Aufbewahrung der Gesprächsverläufe.</summary>
public sealed class AuftragsEinstellungen
{
    public bool NotfallmailSofort { get; set; }

    public bool VerlaufBereinigungGesperrt { get; init; }

    /// <summary>
    /// Defaults to 90 days when not set.
    /// </summary>
    public int VerlaufAufbewahrungTage { get; set; } = 90;
}
