using Einsatzklar.Core.Abstractions;

namespace Einsatzklar.Core.Pilot;

/// <summary>
/// Harte Grenzen eines Sprachtests.
/// </summary>
public sealed record SprachGrenzen(
    int MaxZeichen = 3000,
    int MaxAudioSekunden = 180,
    int MaxSynthesen = 40,
    int MaxErkennungen = 8,
    int SsmlZuschlag = 220)
{
    /// <summary>Höchstmenge Roh-Audio (16 kHz · 2 Byte · 1 Kanal).</summary>
    public long MaxAudioBytes => MaxAudioSekunden * (long)AudioFormat.BytesProSekunde;
}
