using Einsatzklar.Core.Telefonie;

namespace Einsatzklar.Core.Testmodus;

/// <summary>
/// Ein Punkt der Bereitschaftsprüfung vor dem Probelauf: Bereich, Titel, Status,
/// Erklärung und optional ein Verweis auf die Stelle, an der nachzubessern ist.
/// </summary>
public sealed record BereitschaftsPunkt(
    string Bereich,
    string Titel,
    BereitschaftsStatus Status,
    string Erklaerung,
    string? Link = null);

/// <summary>
/// Was die Bereitschaftsprüfung auszuwerten hat. Die Oberfläche füllt sie aus dem
/// Zustand und den Einstellungen; die Prüfung wertet nur aus.
/// </summary>
public sealed record BereitschaftsAngaben
{
    /// <summary>
    /// Every flag here except SignaturpruefungAn stays false when the filler leaves it unset, so an
    /// omitted value cannot be told apart from an explicit false.
    /// </summary>
    public bool BetriebsnameGesetzt { get; init; }
    public bool TelefonnummerGueltig { get; init; }
    public bool NotdienstnummerGueltig { get; init; }
    public bool DatenschutzhinweisAktiv { get; init; }
    public bool BrancheLesbar { get; init; }
    public bool NurTestbetrieb { get; init; }
    /// <summary>
    /// Counts default to zero when not set, and the record itself accepts negative values without
    /// rejecting them.
    /// </summary>
    public int AktiveAufgaben { get; init; }
    public bool AssistentAktiv { get; init; }
    /// <summary>
    /// When not set, this holds the enum's zero value.
    /// </summary>
    public Annahmeart Annahmeart { get; init; }
    public bool WissenLesbar { get; init; }
    public bool OeffnungszeitenErfasst { get; init; }
    public int Wissenseintraege { get; init; }
    public bool ClaudeHinterlegt { get; init; }
    public bool AzureHinterlegt { get; init; }
    public bool TwilioHinterlegt { get; init; }
    public bool TwilioNummerHinterlegt { get; init; }
    public bool OeffentlicheAdresseHinterlegt { get; init; }
    /// <summary>Ob die Signatur eingehender Twilio-Anfragen geprüft wird; standardmäßig an.</summary>
    public bool SignaturpruefungAn { get; init; } = true;
    public bool EmailEingerichtet { get; init; }
    public bool EmpfaengerGesetzt { get; init; }
    public bool CrmEingerichtet { get; init; }
}
