// Platzhalter für das Azure-Speech-SDK (Microsoft.CognitiveServices.Speech), nicht das echte SDK:
// die Sprachausgabe liefert Stille als PCM mit 16 kHz, 16 Bit, mono, deren Länge dem Text folgt
// (feste Dauer je Zeichen); die Stimmenliste nennt einige deutsche Stimmen.
using System.Xml.Linq;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech;

/// <summary>Geschlecht einer Stimme.</summary>
public enum SynthesisVoiceGender { Female, Male }

/// <summary>Zustand eines Audiodatenstroms.</summary>
public enum StreamStatus { AllData, Canceled }

/// <summary>Eine Stimme der Sprachausgabe.</summary>
public sealed class VoiceInfo
{
    internal VoiceInfo(string locale, string shortName, string localName, SynthesisVoiceGender gender)
    {
        Locale = locale;
        ShortName = shortName;
        LocalName = localName;
        Gender = gender;
    }

    internal string Locale { get; }

    /// <summary>Kurzname, etwa „de-DE-KatjaNeural“.</summary>
    public string ShortName { get; }

    /// <summary>Anzeigename in der Landessprache.</summary>
    public string LocalName { get; }

    public SynthesisVoiceGender Gender { get; }
}

/// <summary>Ergebnis der Stimmenabfrage.</summary>
public sealed class SynthesisVoicesResult : IDisposable
{
    internal SynthesisVoicesResult(IReadOnlyList<VoiceInfo> voices) => Voices = voices;

    public ResultReason Reason => ResultReason.VoicesListRetrieved;

    public string ErrorDetails => "";

    public IReadOnlyList<VoiceInfo> Voices { get; }

    public void Dispose() { }
}

/// <summary>Ergebnis einer Sprachausgabe: der ganze Ton.</summary>
public sealed class SpeechSynthesisResult : IDisposable
{
    internal SpeechSynthesisResult(byte[] audioData) => AudioData = audioData;

    public ResultReason Reason => ResultReason.SynthesizingAudioCompleted;

    /// <summary>PCM, 16 kHz, 16 Bit, mono.</summary>
    public byte[] AudioData { get; }

    public void Dispose() { }
}

/// <summary>Fehlerangaben einer abgebrochenen Sprachausgabe; der Platzhalter bricht nie ab.</summary>
public sealed class SpeechSynthesisCancellationDetails
{
    private SpeechSynthesisCancellationDetails() { }

    public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result) => new();

    public static SpeechSynthesisCancellationDetails FromStream(AudioDataStream stream) => new();

    public CancellationErrorCode ErrorCode => CancellationErrorCode.NoError;

    public string ErrorDetails => "";
}

/// <summary>Liest den Ton einer Sprachausgabe stückweise.</summary>
public sealed class AudioDataStream : IDisposable
{
    private readonly byte[] _daten;
    private int _position;

    private AudioDataStream(byte[] daten) => _daten = daten;

    public static AudioDataStream FromResult(SpeechSynthesisResult result) => new(result.AudioData);

    /// <summary>Füllt <paramref name="audioBuffer"/>; liefert die Zahl der Bytes, 0 am Ende.</summary>
    public uint ReadData(byte[] audioBuffer)
    {
        var anzahl = Math.Min(audioBuffer.Length, _daten.Length - _position);
        Array.Copy(_daten, _position, audioBuffer, 0, anzahl);
        _position += anzahl;
        return (uint)anzahl;
    }

    public StreamStatus GetStatus() => StreamStatus.AllData;

    public void Dispose() { }
}

/// <summary>
/// Sprachausgabe. Der Platzhalter erzeugt Stille: je Zeichen des gesprochenen Textes
/// <see cref="MillisekundenProZeichen"/> Millisekunden.
/// </summary>
public sealed class SpeechSynthesizer : IDisposable
{
    /// <summary>Dauer der Stille je Zeichen des Textes.</summary>
    private const int MillisekundenProZeichen = 60;

    /// <summary>16.000 Abtastwerte je Sekunde zu 2 Byte: 32 Byte je Millisekunde.</summary>
    private const int BytesProMillisekunde = 32;

    private static readonly VoiceInfo[] Stimmen =
    [
        new("de-DE", "de-DE-KatjaNeural", "Katja", SynthesisVoiceGender.Female),
        new("de-DE", "de-DE-ConradNeural", "Conrad", SynthesisVoiceGender.Male),
        new("de-DE", "de-DE-AmalaNeural", "Amala", SynthesisVoiceGender.Female),
        new("de-DE", "de-DE-SeraphinaMultilingualNeural", "Seraphina Multilingual", SynthesisVoiceGender.Female),
    ];

    public SpeechSynthesizer(SpeechConfig speechConfig, AudioConfig? audioConfig) { }

    /// <summary>Die Stimmen der Sprache <paramref name="locale"/>; ohne Angabe alle.</summary>
    public Task<SynthesisVoicesResult> GetVoicesAsync(string locale = "")
        => Task.FromResult(new SynthesisVoicesResult(Stimmen
            .Where(s => locale.Length == 0 || s.Locale.Equals(locale, StringComparison.OrdinalIgnoreCase))
            .ToList()));

    public Task<SpeechSynthesisResult> SpeakSsmlAsync(string ssml) => Task.FromResult(Stille(ssml));

    public Task<SpeechSynthesisResult> StartSpeakingSsmlAsync(string ssml) => Task.FromResult(Stille(ssml));

    /// <summary>Stille in der Länge des Textes, den das SSML enthält.</summary>
    private static SpeechSynthesisResult Stille(string ssml)
    {
        var text = XElement.Parse(ssml).Value;
        return new SpeechSynthesisResult(new byte[text.Length * MillisekundenProZeichen * BytesProMillisekunde]);
    }

    public void Dispose() { }
}

/// <summary>Verbindung eines Synthesizers zum Dienst; der Platzhalter verbindet sich nie.</summary>
public sealed class Connection
{
    private Connection() { }

    public static Connection FromSpeechSynthesizer(SpeechSynthesizer speechSynthesizer) => new();

    public void Open(bool forContinuousRecognition) { }
}
