namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>Ein protokolliertes Ereignis der Markenquittungen.</summary>
public sealed record QuittungsEreignis(
    long Folge,
    long Zeitpunkt,
    QuittungsEreignisArt Art,
    string? Marke,
    MarkeBeobachtung? Beobachtung);
