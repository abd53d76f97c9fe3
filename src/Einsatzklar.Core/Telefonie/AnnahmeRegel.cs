using Einsatzklar.Core.Wissen;

namespace Einsatzklar.Core.Telefonie;

/// <summary>
/// Entscheidet je Anruf, ob der <b>telefonische Assistent</b> antwortet. Bewusst eine reine,
/// <b>zustandslose</b> Funktion ohne Uhr und ohne Speicher: Die Ortszeit reicht der Aufrufer
/// hinein – so lässt sich die Regel mit fester Zeit testen.
/// </summary>
public static class AnnahmeRegel
{
    /// <summary>
    /// Ansage bei einem Anruf, den der Assistent nicht annimmt, weil er ausgeschaltet ist oder
    /// gerade Öffnungszeit ist.
    /// </summary>
    public const string InaktivAnsage =
        "Der telefonische Assistent ist derzeit nicht aktiv. Bitte versuchen Sie es später erneut. Auf Wiederhören.";

    /// <summary>
    /// Bewertet den Schalter, die Betriebsart und – nur bei Annahme außerhalb der Öffnungszeiten –
    /// die Öffnungszeiten zur Ortszeit. Sind keine Öffnungszeiten erfasst, nimmt der Assistent an.
    /// </summary>
    public static AnnahmeEntscheidung Pruefen(AnnahmeEinstellungen einstellungen, Oeffnungszeiten oeffnungszeiten, DateTime ortszeit)
    {
        // The switch is checked first and overrides both the mode and the opening hours.
        if (!einstellungen.AssistentAktiv)
        {
            return new AnnahmeEntscheidung(false, "manuell ausgeschaltet");
        }

        // Every mode other than AusserhalbOeffnungszeiten accepts without looking at the opening
        // hours.
        if (einstellungen.Annahmeart != Annahmeart.AusserhalbOeffnungszeiten)
        {
            return new AnnahmeEntscheidung(true, "Betriebsart nimmt jeden ankommenden Anruf an");
        }

        // Missing opening hours lead to acceptance, so an unconfigured business is not left
        // unanswered.
        if (!oeffnungszeiten.IstErfasst)
        {
            return new AnnahmeEntscheidung(true, "keine Öffnungszeiten hinterlegt");
        }

        // The caller supplies the local time, so the result depends only on the arguments.
        return oeffnungszeiten.IstGeoeffnet(ortszeit)
            ? new AnnahmeEntscheidung(false, "während der Öffnungszeit")
            : new AnnahmeEntscheidung(true, "außerhalb der Öffnungszeiten");
    }
}
