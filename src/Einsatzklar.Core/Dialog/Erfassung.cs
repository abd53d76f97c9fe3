using Einsatzklar.Core.Domain;

namespace Einsatzklar.Core.Dialog;

/// <summary>
/// Was in einem Gespräch aufgenommen wurde: Kontakt, Adresse, Anliegen, Dringlichkeit und ein
/// möglicher Weiterleitungsgrund.
/// </summary>
public class Erfassung
{
    public string? Name { get; set; }
    public string? Telefon { get; set; }

    public string? Strasse { get; set; }
    public string? Plz { get; set; }
    public string? Ort { get; set; }

    public string? Anliegen { get; set; }
    public string? Gewerk { get; set; }
    public Dringlichkeit? Dringlichkeit { get; set; }
    public string? DringlichkeitBegruendung { get; set; }
    public string? Wunschtermin { get; set; }

    public string? WeiterleitungGrund { get; set; }

    /// <summary>Was das Gespräch nach Abschluss an den Betrieb weitergibt.</summary>
    public string? Zusammenfassung { get; set; }

    /// <summary>Zusammengesetzte Adresse aus Straße, PLZ und Ort, falls vollständig.</summary>
    public string? Adresse =>
        Strasse is not null && Plz is not null && Ort is not null
            ? $"{Strasse}, {Plz} {Ort}"
            : null;

    /// <summary>
    /// False while no urgency is recorded, since a null Dringlichkeit never equals Notfall.
    /// </summary>
    public bool IstNotfall => Dringlichkeit == Einsatzklar.Core.Domain.Dringlichkeit.Notfall;
    public bool IstWeitergeleitet => WeiterleitungGrund is not null;

    /// <summary>Fehlende Pflichtangaben in fester Reihenfolge.</summary>
    public IReadOnlyList<string> FehlendeAngaben
    {
        get
        {
            var fehlend = new List<string>();
            // Only null counts as missing, and each read builds a new list.
            if (Name is null) fehlend.Add("Name");
            if (Telefon is null) fehlend.Add("Rückrufnummer");
            // Adresse is null unless street, postcode and town are all set, so any missing part
            // adds a single "Adresse" entry.
            if (Adresse is null) fehlend.Add("Adresse");
            if (Anliegen is null) fehlend.Add("Anliegen");
            if (Dringlichkeit is null) fehlend.Add("Dringlichkeit");
            return fehlend;
        }
    }

    /// <summary>
    /// Gewerk, Wunschtermin, the urgency reason and the summary are not required for completeness.
    /// </summary>
    public bool IstVollstaendig => FehlendeAngaben.Count == 0;
}
