namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Beobachtung einer Starter-Quittierung.
/// </summary>
public enum MarkeBeobachtung
{
    /// <summary>Die Marke ist angemeldet, der Starter hat noch nichts gesagt.</summary>
    Ausstehend,
    /// <summary>Quittiert <b>vor</b> dem Clear.</summary>
    QuittiertVorClear,
    /// <summary>Quittiert erst nach dem Clear.</summary>
    QuittiertNachClear,
    /// <summary>Quittung nicht eindeutig lesbar.</summary>
    Unklar,
    /// <summary>Keine Quittung geschrieben.</summary>
    Ausgeblieben,
    /// <summary>Verspätet.</summary>
    Verspaetet,
    /// <summary>Sitzung ist schon beendet, die Marke steht aber noch aus.</summary>
    AusstehendBeiSitzungsende,
}

/// <summary>
/// Ereignisse rund um die Quittierung von Marken.
/// </summary>
public enum QuittungsEreignisArt
{
    /// <summary>Eine Marke ist angemeldet.</summary>
    MarkeAngemeldet,
    /// <summary>Der Starter hat eine Marke quittiert.</summary>
    MarkeQuittiert,
    /// <summary>Eine Marke wurde doppelt gemeldet.</summary>
    MarkeDoppelt,
    /// <summary>Marke unbekannt.</summary>
    MarkeUnbekannt,
    /// <summary>Keine Quittung für die Marke.</summary>
    MarkeAusgeblieben,
    /// <summary>Der Clear ist gesendet.</summary>
    ClearGesendet,
    /// <summary>Die Sitzung ist beendet.</summary>
    SitzungBeendet,
}
