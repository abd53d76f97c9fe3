namespace Einsatzklar.Core.Abstractions;

/// <summary>Sprachausgabe.</summary>
public interface ITextToSpeech
{
    bool IstKonfiguriert { get; }

    Task<ReadOnlyMemory<byte>> SprechenAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>Spricht <paramref name="text"/> und liefert das Ergebnis als Strom; die
    /// Voreinstellung liefert das gesamte Audio in einem einzigen Stück.</summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> SprechenGestreamtAsync(
        string text,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Default for implementations without streaming: it awaits the whole audio and yields it
        // as one chunk, so callers get exactly one element.
        yield return await SprechenAsync(text, cancellationToken);
    }
}
