using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Einsatzklar.Core.Abstractions;
using NAudio.Wave;

namespace Einsatzklar.Desktop.Audio;

/// <summary>
/// Das Mikrofon des PCs für den Sprachtest: nimmt über WinMM (WaveIn) PCM 16 kHz, 16 Bit, mono auf.
/// Fehler beim Öffnen des Geräts kommen als <see cref="NAudio.MmException"/> unverändert heraus.
/// </summary>
/// <param name="geraet">Die WaveIn-Gerätenummer, siehe <see cref="Geraete"/>.</param>
public sealed class NAudioMikrofon(int geraet) : IAudioEingabe
{
    /// <summary>Die Aufnahmegeräte von Windows in ihrer aktuellen Reihenfolge.</summary>
    public static IReadOnlyList<AudioGeraet> Geraete() =>
        Enumerable.Range(0, WaveInEvent.DeviceCount)
            .Select(nummer => new AudioGeraet(nummer, WaveInEvent.GetCapabilities(nummer).ProductName))
            .ToList();

    /// <summary>Liefert die aufgenommenen Stücke, bis abgebrochen wird oder die Aufnahme mit einem Fehler endet.</summary>
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> AufnehmenAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The channel is unbounded, so the recording callback never blocks or drops a chunk while
        // the reader is slow.
        var stuecke = Channel.CreateUnbounded<ReadOnlyMemory<byte>>();
        // The recording is disposed when the enumeration ends, including on cancellation or when
        // the consumer stops early.
        using var aufnahme = new WaveInEvent
        {
            DeviceNumber = geraet,
            WaveFormat = new WaveFormat(AudioFormat.Abtastrate, AudioFormat.BitsProAbtastwert, AudioFormat.Kanaele)
        };
        // Only the recorded bytes are copied, so each chunk does not depend on the event's buffer.
        aufnahme.DataAvailable += (_, e) => stuecke.Writer.TryWrite(e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
        // On a normal stop the exception is null and the reader simply ends. Otherwise
        // ReadAllAsync rethrows it to the consumer.
        aufnahme.RecordingStopped += (_, e) => stuecke.Writer.TryComplete(e.Exception);
        aufnahme.StartRecording();

        await foreach (var stueck in stuecke.Reader.ReadAllAsync(cancellationToken))
            yield return stueck;
    }
}
