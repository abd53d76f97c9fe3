namespace Einsatzklar.Infrastructure.Programm;

public enum Betriebsart
{
    Normal,
    Abnahme,
    Integrationstest,
}
