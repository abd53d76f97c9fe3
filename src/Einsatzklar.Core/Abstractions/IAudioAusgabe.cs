namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// Die Stimme des Assistenten als Audio.
/// </summary>
public interface IAudioAusgabe
{
    /// <summary>
    /// Spielt den Sprachpuffer ab.
    /// </summary>
    Task AbspielenAsync(ReadOnlyMemory<byte> audio, CancellationToken cancellationToken = default);

    /// <summary>
    /// Wartet, bis der zuletzt abgespielte Puffer wirklich zu Ende ist.
    /// </summary>
    Task WiedergabeAbwartenAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Eröffnet einen neuen Abschnitt.
    /// </summary>
    void AbschnittBeginnen() {}

    /// <summary>Schließt den aktuellen Abschnitt ab; liefert seinen Beleg oder null.</summary>
    Task<string?> AbschnittAbschliessenAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<string?>(null);

    /// <summary>
    /// Defaults to false, like the other defaults here: AbschnittAbschliessenAsync returns null and
    /// AbschnittBelegt and AbschnittOffen return false. An implementation that issues receipts
    /// overrides these members together, or callers never see one.
    /// </summary>
    bool AbschnitteBelegbar => false;

    /// <summary>Ob der Beleg bereits belegt ist.</summary>
    bool AbschnittBelegt(string beleg) => false;

    /// <summary>
    /// Die tatsächliche Ausgabekette ist eingeschaltet.
    /// </summary>
    bool AusgabeAktiv => true;

    /// <summary>Ob der Abschnitt zu diesem Beleg noch offen ist.</summary>
    bool AbschnittOffen(string beleg) => false;

    /// <summary>Verwirft noch anstehende Wiedergabe.</summary>
    Task WiedergabeVerwerfenAsync() => Task.CompletedTask;
}
