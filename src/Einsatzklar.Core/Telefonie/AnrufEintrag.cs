using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Sprache;

namespace Einsatzklar.Core.Telefonie;

/// <summary>
/// Eintrag in der Anrufliste: zeigt, was der Assistent mit einem angenommenen Anruf tut, samt dem
/// zugehörigen <see cref="SprachGespraech"/>. Den Status setzt nur die
/// <see cref="Einsatzklar.Core.Telefonie.AnrufVerwaltung"/>.
/// </summary>
public sealed class AnrufEintrag(TelefonAnruf anruf, SprachGespraech gespraech, DateTimeOffset beginn)
{
    /// <summary>Der ankommende Anruf; fuehrt die Eingabe und die Ausgabe fuer das Gespraech.</summary>
    public TelefonAnruf Anruf { get; } = anruf;

    /// <summary>Das Gespraech, das zu diesem Anruf laeuft.</summary>
    public SprachGespraech Gespraech { get; } = gespraech;

    /// <summary>Die lokale Zeit der Annahme.</summary>
    public DateTimeOffset Beginn { get; } = beginn;

    /// <summary>Stand des Anrufs; der Assistent setzt ihn, sobald der Anruf endet.</summary>
    public AnrufStatus Status { get; internal set; }

    /// <summary>Fehlermeldung, falls der Anruf mit einem Fehler endete; sonst <c>null</c>.</summary>
    public string? Fehler { get; internal set; }
}
