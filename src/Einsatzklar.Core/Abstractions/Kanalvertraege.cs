/*
 * Contract for an output channel that sends text to a recipient.
 */
using Einsatzklar.Core.Domain;

namespace Einsatzklar.Core.Abstractions;

/// <summary>Ein Ausgabenkanal.</summary>
public interface IKanal
{
    /// <summary>
    /// The type is fully qualified because the property shares its name with the Kanal enum.
    /// </summary>
    Einsatzklar.Core.Domain.Kanal Kanal { get; }
    Task SendenAsync(string empfaenger, string text, CancellationToken cancellationToken = default);
}
