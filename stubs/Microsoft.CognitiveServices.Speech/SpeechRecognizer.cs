// Platzhalter für das Azure-Speech-SDK (Microsoft.CognitiveServices.Speech), nicht das echte SDK:
// die Erkennung hört nichts. Sie nimmt den eingespeisten Ton an, meldet kein Ergebnis und endet mit
// StopContinuousRecognitionAsync oder sobald der Eingangsstrom geschlossen wird.
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech;

/// <summary>Ergebnis einer Erkennung.</summary>
public sealed class SpeechRecognitionResult
{
    internal SpeechRecognitionResult() { }

    /// <summary>Erkannter Text.</summary>
    public string Text { get; } = "";

    /// <summary>Ergebnisart.</summary>
    public ResultReason Reason { get; }
}

/// <summary>Zwischen- oder Endergebnis der laufenden Erkennung.</summary>
public sealed class SpeechRecognitionEventArgs : EventArgs
{
    internal SpeechRecognitionEventArgs() { }

    /// <summary>Das Ergebnis.</summary>
    public SpeechRecognitionResult Result { get; } = new();
}

/// <summary>Abbruch der Erkennung.</summary>
public sealed class SpeechRecognitionCanceledEventArgs : EventArgs
{
    internal SpeechRecognitionCanceledEventArgs() { }

    /// <summary>Grund des Abbruchs.</summary>
    public CancellationReason Reason { get; }

    /// <summary>Fehlercode.</summary>
    public CancellationErrorCode ErrorCode { get; }

    /// <summary>Fehlerbeschreibung.</summary>
    public string ErrorDetails { get; } = "";
}

/// <summary>Beginn oder Ende einer Erkennungssitzung.</summary>
public sealed class SessionEventArgs : EventArgs
{
    internal SessionEventArgs() { }
}

/// <summary>
/// Fortlaufende Erkennung auf einem Eingangsstrom. Der Platzhalter erkennt nie etwas:
/// <see cref="Recognizing"/>, <see cref="Recognized"/> und <see cref="Canceled"/> kommen nie.
/// </summary>
public sealed class SpeechRecognizer : IDisposable
{
    private readonly AudioInputStream _eingang;
    private int _beendet;

    public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig)
    {
        _eingang = audioConfig.Eingang;
    }

#pragma warning disable CS0067 // Der Platzhalter hört nichts und meldet deshalb keine Ergebnisse.
    public event EventHandler<SpeechRecognitionEventArgs>? Recognizing;
    public event EventHandler<SpeechRecognitionEventArgs>? Recognized;
    public event EventHandler<SpeechRecognitionCanceledEventArgs>? Canceled;
#pragma warning restore CS0067

    /// <summary>Ende der Sitzung: nach dem Stopp oder am Ende des Eingangsstroms.</summary>
    public event EventHandler<SessionEventArgs>? SessionStopped;

    /// <summary>Beginnt die Erkennung; sie endet spätestens, wenn der Eingangsstrom geschlossen wird.</summary>
    public Task StartContinuousRecognitionAsync()
    {
        _eingang.Geschlossen.ContinueWith(_ => Beenden(), TaskScheduler.Default);
        return Task.CompletedTask;
    }

    /// <summary>Beendet die Erkennung und meldet das Ende der Sitzung.</summary>
    public Task StopContinuousRecognitionAsync()
    {
        Beenden();
        return Task.CompletedTask;
    }

    private void Beenden()
    {
        if (Interlocked.Exchange(ref _beendet, 1) == 0)
        {
            SessionStopped?.Invoke(this, new SessionEventArgs());
        }
    }

    public void Dispose() { }
}

/// <summary>Begriffe, die die Erkennung bevorzugen soll; der Platzhalter nimmt sie nur entgegen.</summary>
public sealed class PhraseListGrammar
{
    private PhraseListGrammar() { }

    public static PhraseListGrammar FromRecognizer(SpeechRecognizer recognizer) => new();

    public void AddPhrase(string text) { }
}
