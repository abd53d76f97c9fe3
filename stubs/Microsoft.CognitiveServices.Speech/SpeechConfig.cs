// Platzhalter für das Azure-Speech-SDK (Microsoft.CognitiveServices.Speech), nicht das echte SDK:
// nur die Typen und Glieder, die AzureSpeechDienst aufruft. Gebaut wird er überall außer unter Windows,
// wo das echte Paket eingebunden wird. Es wird keine Verbindung zu Azure aufgebaut.
namespace Microsoft.CognitiveServices.Speech;

/// <summary>Eigenschaften der Sprachkonfiguration.</summary>
public enum PropertyId { Speech_SegmentationSilenceTimeoutMs }

/// <summary>Ergebnisart einer Erkennung, Sprachausgabe oder Stimmenabfrage.</summary>
public enum ResultReason { RecognizedSpeech, SynthesizingAudioCompleted, VoicesListRetrieved }

/// <summary>Grund, aus dem eine Erkennung abgebrochen wurde.</summary>
public enum CancellationReason { Error }

/// <summary>Fehlercode eines Abbruchs.</summary>
public enum CancellationErrorCode { NoError }

/// <summary>Tonformat der Sprachausgabe.</summary>
public enum SpeechSynthesisOutputFormat { Raw16Khz16BitMonoPcm }

/// <summary>
/// Konfiguration für Schlüssel und Region. Der Platzhalter nimmt alle Werte nur entgegen.
/// </summary>
public sealed class SpeechConfig
{
    private SpeechConfig() { }

    /// <summary>Konfiguration für einen Ressourcen-Schlüssel und seine Region.</summary>
    public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new();

    /// <summary>Sprache der Erkennung, etwa „de-DE“.</summary>
    public string SpeechRecognitionLanguage { get; set; } = "";

    /// <summary>Stimme der Sprachausgabe.</summary>
    public string SpeechSynthesisVoiceName { get; set; } = "";

    /// <summary>Setzt eine Eigenschaft; ohne Wirkung.</summary>
    public void SetProperty(PropertyId id, string value) { }

    /// <summary>Setzt eine Eigenschaft über ihren Namen; ohne Wirkung.</summary>
    public void SetProperty(string name, string value) { }

    /// <summary>Setzt das Tonformat der Ausgabe; der Platzhalter liefert immer 16 kHz, 16 Bit, mono.</summary>
    public void SetSpeechSynthesisOutputFormat(SpeechSynthesisOutputFormat format) { }
}
