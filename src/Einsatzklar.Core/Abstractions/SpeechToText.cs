namespace Einsatzklar.Core.Abstractions;

/// <summary>Ein Transkript-Stück.</summary>
public record Transkript(string Text, bool IstEndgueltig);

/// <summary>Spracherkennung.</summary>
public interface ISpeechToText
{
    bool IstKonfiguriert { get; }

    /// <summary>Transkribiert einen Audio-Strom schrittweise; <see cref="Transkript.IstEndgueltig"/>
    /// markiert endgültige Stücke.</summary>
    IAsyncEnumerable<Transkript> ErkennenAsync(
        IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        CancellationToken cancellationToken = default);
}
