namespace Einsatzklar.Core.Wissen;

/// <summary>Die Art eines Wissenseintrags.</summary>
public enum WissensArt
{
    /// <summary>
    /// Value 0, so an unset WissensArt reads as Leistung.
    /// </summary>
    Leistung,
    Zustaendigkeit,
    Frage,
    Information,
}
