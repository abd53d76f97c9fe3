using Einsatzklar.Core.Abstractions;
using NAudio.Wave;

namespace Einsatzklar.Desktop.Audio;

/// <summary>
/// Der Lautsprecher des PCs für den Sprachtest: spielt PCM 16 kHz, 16 Bit, mono über WinMM (WaveOut) ab.
/// Wie die Telefonie kehrt <see cref="AbspielenAsync"/> kurz vor dem Ende zurück, damit das nächste
/// Stück lückenlos anschließt; ein Abbruch verwirft den noch nicht gespielten Ton.
/// </summary>
public sealed class NAudioLautsprecher : IAudioAusgabe
{
    /// <summary>So lange vor dem Ende des gepufferten Tons kehrt <see cref="AbspielenAsync"/> zurück.</summary>
    private static readonly TimeSpan Vorlauf = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Polling interval at which the buffered duration is checked while waiting.
    /// </summary>
    private static readonly TimeSpan Takt = TimeSpan.FromMilliseconds(20);

    private readonly BufferedWaveProvider _puffer = new(
        new WaveFormat(AudioFormat.Abtastrate, AudioFormat.BitsProAbtastwert, AudioFormat.Kanaele))
    {
        // Die Probe übergibt ganze Sätze auf einmal; der Vorgabewert von 5 s reicht dafür nicht.
        BufferDuration = TimeSpan.FromMinutes(2)
    };

    private readonly Lock _sperre = new();
    private WaveOutEvent? _ausgabe;

    public async Task AbspielenAsync(ReadOnlyMemory<byte> audio, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        using (_sperre.EnterScope())
        {
            // The output is created on the first call and then kept. Creating it under the lock
            // keeps two concurrent calls from opening two devices on the same buffer.
            if (_ausgabe is null)
            {
                var ausgabe = new WaveOutEvent();
                ausgabe.Init(_puffer);
                _ausgabe = ausgabe;
            }
            // ToArray copies the samples, so the caller may reuse its memory once this returns.
            _puffer.AddSamples(audio.ToArray(), 0, audio.Length);
            // Play is only called when not already playing, so audio that is running is not
            // restarted.
            if (_ausgabe.PlaybackState != PlaybackState.Playing)
                _ausgabe.Play();
        }
        // The wait runs outside the lock so other calls can add samples meanwhile. With 200 ms of
        // lead time, this returns once at most 200 ms are left in the buffer.
        await AbwartenAsync(Vorlauf, cancellationToken);
    }

    /// <summary>Wartet, bis der Puffer leer und auch der Gerätepuffer ausgespielt ist.</summary>
    public async Task WiedergabeAbwartenAsync(CancellationToken cancellationToken = default)
    {
        await AbwartenAsync(TimeSpan.Zero, cancellationToken);
        // An empty buffer does not mean the device has finished. Its own buffer may still hold up
        // to one latency of sound.
        if (_ausgabe is { } ausgabe)
            await Task.Delay(ausgabe.DesiredLatency, cancellationToken);
    }

    public Task WiedergabeVerwerfenAsync()
    {
        _puffer.ClearBuffer();
        return Task.CompletedTask;
    }

    private async Task AbwartenAsync(TimeSpan rest, CancellationToken cancellationToken)
    {
        try
        {
            while (_puffer.BufferedDuration > rest)
                await Task.Delay(Takt, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A cancelled wait drops everything not yet played, then rethrows so the caller still
            // sees the cancellation.
            _puffer.ClearBuffer();
            throw;
        }
    }
}
