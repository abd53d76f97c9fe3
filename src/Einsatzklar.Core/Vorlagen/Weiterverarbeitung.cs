namespace Einsatzklar.Core.Vorlagen;

/// <summary>
/// Wohin ein angelegter Fall nach der Weiterverarbeitung geht.
/// </summary>
public enum Weiterverarbeitung
{
    /// <summary>
    /// Value 0, so unset fields and default() mean this member.
    /// </summary>
    NurSpeichern,
    Email,
    Crm,
    EmailUndCrm,
}
