namespace Einsatzklar.Core.Vorlagen;

/// <summary>
/// Die Ablage der Branchen-Vorlagen und der gewählten Vorlage.
/// </summary>
public interface IBranchenAblage
{
    /// <summary>
    /// Die Vorlagen, aus denen der Nutzer wählen kann.
    /// </summary>
    Task<IReadOnlyList<Branche>> ListeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Die gewählte Vorlage.
    /// </summary>
    Task<string> GewaehltAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Speichert eine Vorlage; <c>waehlen</c> gibt an, ob sie zugleich
    /// zur gewählten Vorlage wird.
    /// </summary>
    Task SpeichernAsync(Branche branche, bool waehlen, CancellationToken cancellationToken = default);
}
