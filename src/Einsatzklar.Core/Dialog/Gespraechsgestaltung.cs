namespace Einsatzklar.Core.Dialog;

/// <summary>
/// Gesprächsgestaltung des Einrichtungsassistenten: Stil, Antwortlänge,
/// Anredeform sowie fest gewählte Begrüßungs- und Verabschiedungstexte.
/// Leitet die Sprechweise-Zeilen des Systemprompts und die gesprochenen
/// Begrüßungs-/Verabschiedungsformulierungen ab.
/// </summary>
public sealed record Gespraechsgestaltung
{
    /// <summary>Name des Konfigurationsabschnitts.</summary>
    public const string Abschnitt = "Gespraechsgestaltung";

    /// <summary>Sprachstil.</summary>
    public Gespraechsstil Stil { get; init; }

    /// <summary>Antwortlänge.</summary>
    public Antwortlaenge Antwortlaenge { get; init; }

    /// <summary>Direkte Anrede.</summary>
    public Anrede Anrede { get; init; }

    /// <summary>Gewählte Begrüßungsvariante.</summary>
    public Textvariante Begruessung { get; init; }

    /// <summary>Gewählte Verabschiedungsvariante.</summary>
    public Textvariante Verabschiedung { get; init; }

    /// <summary>Liest einen definierten Aufzählungswert (Groß- und Kleinschreibung zählt); sonst gilt die Vorgabe.</summary>
    public static T Wert<T>(string? text, T vorgabe) where T : struct, Enum =>
        Enum.TryParse<T>(text, ignoreCase: false, out var ergebnis) && Enum.IsDefined(ergebnis)
            ? ergebnis
            : vorgabe;

    /// <summary>Begrüßung mit Datenschutzhinweis in der gewählten Anredeform und Wortwahl.</summary>
    public string BegruessungText(string betrieb, string datenschutzhinweis)
    {
        // Every Anrede value other than Du gives the Sie form.
        var du = Anrede == Anrede.Du;
        // Der Hinweis endet mit einem Satzzeichen, damit der anschließende
        // Text als neuer Satz gelesen wird.
        var hinweis = string.IsNullOrWhiteSpace(datenschutzhinweis)
            ? du ? "Ich bin der digitale Assistent und nehme dein Anliegen auf."
                 : "Ich bin der digitale Assistent und nehme Ihr Anliegen auf."
            : Satzende(datenschutzhinweis.Trim());

        // The last arm covers every value other than Herzlich and KurzSachlich, including
        // undefined values set directly through init. Wert only guards values that are parsed from
        // text.
        return Begruessung switch
        {
            Textvariante.Herzlich => du
                ? $"Herzlich willkommen bei {betrieb}, schön, dass du anrufst. {hinweis} Wie kann ich dir helfen?"
                : $"Herzlich willkommen bei {betrieb}, schön, dass Sie anrufen. {hinweis} Wie kann ich Ihnen helfen?",
            Textvariante.KurzSachlich => du
                ? $"{betrieb}, hallo. {hinweis} Worum geht es?"
                : $"{betrieb}, guten Tag. {hinweis} Worum geht es?",
            _ => du
                ? $"Hallo, du bist verbunden mit {betrieb}. {hinweis} Was kann ich für dich tun?"
                : $"Guten Tag, Sie sind verbunden mit {betrieb}. {hinweis} Was kann ich für Sie tun?",
        };
    }

    /// <summary>
    /// Abschiedstext; sieht keine Aufgabe der Anliegen einen Rückruf vor, gehört keine
    /// Rückrufzusage dazu.
    /// </summary>
    /// <param name="rueckruf">Ob die letzte Aufgabe eines Anliegens einen Rückruf vorsieht.</param>
    public string VerabschiedungText(bool rueckruf = true)
    {
        // Callers that pass no argument get the callback promise.
        if (rueckruf)
        {
            return MitRueckruf();
        }

        var du = Anrede == Anrede.Du;
        return Verabschiedung switch
        {
            Textvariante.Herzlich => du
                ? "Vielen Dank für deinen Anruf! Einen schönen Tag noch!"
                : "Vielen Dank für Ihren Anruf! Einen schönen Tag noch!",
            Textvariante.KurzSachlich => du
                ? "Danke. Tschüss."
                : "Danke. Auf Wiederhören.",
            _ => du
                ? "Vielen Dank. Tschüss!"
                : "Vielen Dank. Auf Wiederhören!",
        };
    }

    /// <summary>
    /// Keep these arms in line with the ones in VerabschiedungText. The two sets should differ only
    /// in the callback sentence.
    /// </summary>
    private string MitRueckruf()
    {
        var du = Anrede == Anrede.Du;
        return Verabschiedung switch
        {
            Textvariante.Herzlich => du
                ? "Vielen Dank für deinen Anruf! Ein Mitarbeiter meldet sich bei dir. Einen schönen Tag noch!"
                : "Vielen Dank für Ihren Anruf! Ein Mitarbeiter meldet sich bei Ihnen. Einen schönen Tag noch!",
            Textvariante.KurzSachlich => du
                ? "Danke, wir melden uns bei dir. Tschüss."
                : "Danke, wir melden uns bei Ihnen. Auf Wiederhören.",
            _ => du
                ? "Vielen Dank, ein Mitarbeiter meldet sich bei dir. Tschüss!"
                : "Vielen Dank, ein Mitarbeiter meldet sich bei Ihnen. Auf Wiederhören!",
        };
    }

    /// <summary>Zeilen der Sprechweise für den Systemprompt: Ton, Antwortlänge, Anrede und Verabschiedung.</summary>
    internal IEnumerable<string> Sprechweise()
    {
        // Any style without its own arm gets the neutral tone.
        yield return Stil switch
        {
            Gespraechsstil.FreundlichLocker =>
                "Dein Ton ist freundlich und locker, aber nie flapsig.",
            Gespraechsstil.BesondersFoermlich =>
                "Dein Ton ist besonders höflich und förmlich.",
            _ => "Dein Ton ist freundlich und sachlich.",
        };
        // Only EtwasAusfuehrlicher gives longer answers. Every other value gives short ones.
        yield return Antwortlaenge == Antwortlaenge.EtwasAusfuehrlicher
            ? "Antworte etwas ausführlicher, höchstens drei kurze Sätze."
            : "Antworte kurz und direkt; meist reichen ein bis zwei Sätze.";
        yield return Anrede == Anrede.Du
            ? "Du duzt den Anrufer."
            : "Du siezt den Anrufer.";
        // The prompt quotes both farewell texts word for word, so any change to those strings also
        // changes the system prompt. The call without an argument returns the callback version,
        // because rueckruf defaults to true.
        yield return $"Verabschiede dich sinngemäß so: \"{VerabschiedungText()}\" Sieht keine Aufgabe der Anliegen einen Rückruf vor, " +
            $"dann ohne Rückrufzusage: \"{VerabschiedungText(false)}\"";
    }

    /// <summary>
    /// Needs a non-empty string, because text[^1] throws on "". The only caller passes trimmed text
    /// that is not blank. Example: "Gespräche werden aufgezeichnet" gets a "." added, while text
    /// ending in "?" is kept as it is.
    /// </summary>
    private static string Satzende(string text) => text[^1] is '.' or '!' or '?' ? text : text + ".";
}
