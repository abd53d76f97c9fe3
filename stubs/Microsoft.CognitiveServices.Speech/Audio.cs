// Platzhalter für das Azure-Speech-SDK (Microsoft.CognitiveServices.Speech), nicht das echte SDK:
// Eingangsstrom und Tonkonfiguration der Erkennung. Eingespeister Ton wird verworfen.
namespace Microsoft.CognitiveServices.Speech.Audio;

/// <summary>Tonformat eines Eingangsstroms.</summary>
public sealed class AudioStreamFormat
{
    private AudioStreamFormat() { }

    public static AudioStreamFormat GetWaveFormatPCM(uint samplesPerSecond, byte bitsPerSample, byte channels) => new();
}

/// <summary>Eingangsstrom der Erkennung.</summary>
public class AudioInputStream : IDisposable
{
    private readonly TaskCompletionSource _geschlossen = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private protected AudioInputStream() { }

    /// <summary>Erfüllt, sobald der Strom geschlossen ist.</summary>
    internal Task Geschlossen => _geschlossen.Task;

    private protected void Schliessen() => _geschlossen.TrySetResult();

    public static PushAudioInputStream CreatePushStream(AudioStreamFormat format) => new();

    public void Dispose() { }
}

/// <summary>Eingangsstrom, in den der Aufrufer Ton schreibt.</summary>
public sealed class PushAudioInputStream : AudioInputStream
{
    internal PushAudioInputStream() { }

    /// <summary>Nimmt Ton an; der Platzhalter verwirft ihn.</summary>
    public void Write(byte[] dataBuffer) { }

    /// <summary>Schließt den Strom: die Erkennung darauf endet.</summary>
    public void Close() => Schliessen();
}

/// <summary>Tonquelle der Erkennung.</summary>
public sealed class AudioConfig : IDisposable
{
    private AudioConfig(AudioInputStream eingang) => Eingang = eingang;

    internal AudioInputStream Eingang { get; }

    public static AudioConfig FromStreamInput(AudioInputStream audioStream) => new(audioStream);

    public void Dispose() { }
}
