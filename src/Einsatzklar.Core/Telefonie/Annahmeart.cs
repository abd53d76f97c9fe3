namespace Einsatzklar.Core.Telefonie;

/// <summary>Wann der Assistent Anrufe annimmt.</summary>
public enum Annahmeart { ImmerAktiv, AusserhalbOeffnungszeiten, BeiBesetzt, BeiNichtannahme }

/// <summary>Stand eines Anrufs.</summary>
public enum AnrufStatus { Laeuft, Weitergeleitet, Beendet, Fehler }
