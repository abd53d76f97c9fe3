namespace Einsatzklar.Core.Sprache;

/// <summary>
/// Was eine Runde im Gespräch gebraucht hat.
/// </summary>
/// <remarks>
/// Die einzelnen Zeitpunkte stehen in der Zeitachse von docs/Architektur.md. Gemessen werden
/// sie in der App, die den Sprachserver anspricht.
///
/// Die zwei Modellwerte sind dem Sprachserver selbst entnommen
/// (CorrelateProcessLogger.AppendServerMetrics).
/// </remarks>
public record RundenMessung(
    /// <summary>Zuhören bis zur erkannten Rede. <c>null</c>, wo die Erkennung nicht mittrug.</summary>
    TimeSpan? Spracherkennung,
    /// <summary>Bis zum ersten ausgegebenen Wort.</summary>
    TimeSpan Wartezeit,
    /// <summary>Bis das Modell den ersten ganzen Satz abliefert.</summary>
    TimeSpan ErsterSatz,
    /// <summary>Was der Sprachserver für das Erzeugen der Rede gebraucht hat.</summary>
    TimeSpan Sprachmodell,
    /// <summary>Wie viele solche Aufrufe es waren.</summary>
    int Modellaufrufe,
    /// <summary>Bis zum ersten ausgegebenen Ton.</summary>
    TimeSpan ErsteAudioausgabe,
    /// <summary>Vom letzten gesprochenen Wort bis zum letzten ausgegebenen Ton.</summary>
    TimeSpan Gesamt);
