namespace Einsatzklar.Core.Telefonie;

/// <summary>
/// Einstellungen für den telefonischen Kanal und den Gesprächsfluss. <see cref="Weiterleitungsziel"/>
/// wird nur gewählt, wenn der Betrieb keine Notdienstnummer hinterlegt hat.
/// </summary>
public sealed record AnrufEinstellungen
{
    /// <summary>Pause, ab der ein Satz als fertige Nutzerangabe bewertet wird.</summary>
    public TimeSpan SatzendePause { get; init; } = TimeSpan.FromMilliseconds(900);

    /// <summary>Längere Pause bei erkennbar unvollständigem Satz.</summary>
    public TimeSpan SatzendePauseUnvollstaendig { get; init; } = TimeSpan.FromMilliseconds(1800);

    /// <summary>Stille, nach der der Assistent nachfragt.</summary>
    public TimeSpan NachfrageNachStille { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Enabled by default, like every other default here, so a record built without init values
    /// keeps it on.
    /// </summary>
    public bool UnterbrechenErlaubt { get; init; } = true;

    /// <summary>
    /// Ziel, an das der Anruf weitergeleitet wird, wenn der Dialog eine Weiterleitung erfasst und
    /// der Betrieb keine Notdienstnummer hat. Bleibt es leer, wird aufgelegt.
    /// </summary>
    public string Weiterleitungsziel { get; init; } = "";
}
