namespace Einsatzklar.Core.Wissen;

/// <summary>
/// Die Ablage des Betriebswissens.
/// </summary>
public interface IWissensAblage
{
    /// <summary>
    /// Liest das gespeicherte Betriebswissen.
    /// </summary>
    Task<Betriebswissen> LadenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Ersetzt die gespeicherten Einträge durch die gegebenen.
    /// </summary>
    Task EintraegeSpeichernAsync(IReadOnlyList<Wissenseintrag> eintraege, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ersetzt die gespeicherten Öffnungszeiten.
    /// </summary>
    Task OeffnungszeitenSpeichernAsync(Oeffnungszeiten oeffnungszeiten, CancellationToken cancellationToken = default);
}
