/*
 * States of the speech dialogue, from ready through listening, thinking and speaking to ended.
 */
namespace Einsatzklar.Core.Sprache;

/// <summary>Gesprächszustand der Sprach-Ausgabe.</summary>
public enum SprachZustand
{
    Bereit,
    HoertZu,
    WartetAufSatzende,
    Denkt,
    Spricht,
    Beendet
}
