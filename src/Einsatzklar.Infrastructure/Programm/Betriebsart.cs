namespace Einsatzklar.Infrastructure.Programm;

/// <summary>Die Betriebsarten, in denen das Programm gestartet werden kann.</summary>
public enum Betriebsart
{
    /// <summary>Normaler Betrieb.</summary>
    Normal,
    /// <summary>Abnahmebetrieb mit eigener Datenbank aus einmaliger Kopie.</summary>
    Abnahme,
    /// <summary>Integrationstest.</summary>
    Integrationstest,
}
