/*
 * Renders the guided setup wizard at /einrichtung, one step at a time. The field schritt holds the
 * current step. OnInitialized sets it from the configuration value Einrichtung:Schritt through
 * Einrichtung.AusKonfiguration. Every step link and the Back, Next and Skip buttons go through
 * GeheZu. GeheZu switches the step and tries to save its number via BenutzerEinstellungen under
 * section "Einrichtung" and key "Schritt". Below the navigation, BuildRenderTree embeds the
 * settings page that matches the step's key, and an unmatched key shows a closing test-mode
 * section.
 */
using System.Globalization;
using Einsatzklar.Core.Testmodus;
using Einsatzklar.Desktop.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>Geführte Ersteinrichtung (<see cref="Einrichtung"/>): Schritt-Oberfläche der Seite.</summary>
[Route("/einrichtung")]
public class Einrichtungsassistent : ComponentBase
{
    [Inject] private ILogger<Einrichtungsassistent> Logger { get; set; } = default!;
    [Inject] private IConfiguration Konfiguration { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Starts on the first step so the field is never null. OnInitialized replaces it before the
    /// first render.
    /// </summary>
    private EinrichtungsSchritt schritt = Einrichtung.Schritte[0];

    /// <summary>
    /// The sequence numbers are fixed literals that Blazor uses to match frames between renders.
    /// Give any added element new unused numbers rather than renumbering the existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1>Einrichtungsassistent</h1>\r\n\r\n");

        builder.OpenElement(1, "p");
        builder.AddAttribute(2, "class", "hinweis");
        builder.AddMarkupContent(4, "\r\n    Schritt ");
        builder.AddContent(5, schritt.Nummer);
        builder.AddContent(6, " von ");
        builder.AddContent(7, Einrichtung.Anzahl);
        builder.AddContent(8, ": ");
        builder.OpenElement(9, "strong");
        builder.AddContent(11, schritt.Titel);
        builder.CloseElement();
        builder.AddContent(12, ". ");
        builder.AddContent(13, schritt.Erklaerung);
        builder.AddMarkupContent(14, "\r\n    Alle Schritte sind freiwillig; Sie können jederzeit überspringen, beenden und später hier weitermachen.\r\n");
        builder.CloseElement();
        builder.AddMarkupContent(15, "\r\n\r\n");

        builder.OpenElement(16, "ol");
        builder.AddAttribute(17, "class", "schritte");
        foreach (var s in Einrichtung.Schritte)
        {
            // The active step is matched by number, not by reference, so any entry with the
            // current Nummer is highlighted.
            var aktiv = s.Nummer == schritt.Nummer;
            builder.OpenElement(19, "li");
            builder.AddAttribute(20, "class", aktiv ? "aktiv" : "");
            // A null value makes Blazor leave the attribute out, so only the active item carries
            // aria-current.
            builder.AddAttribute(21, "aria-current", aktiv ? "step" : null);
            builder.OpenElement(23, "a");
            builder.AddAttribute(24, "href", "einrichtung");
            // The foreach variable s is fresh in each iteration, so each link's handler jumps to
            // its own step number.
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GeheZu(s.Nummer)));
            // Stops the browser from following the href. The click only changes the step inside
            // this component.
            builder.AddEventPreventDefaultAttribute(26, "onclick", true);
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "nummer");
            builder.AddContent(31, s.Nummer);
            builder.AddContent(32, ".");
            builder.CloseElement();
            builder.AddContent(33, " ");
            builder.AddContent(34, s.Titel);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(35, "\r\n\r\n");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "aktionen assistent-navigation");
        builder.OpenElement(39, "button");
        builder.AddAttribute(40, "class", "zweitrangig");
        // The lambda reads schritt when clicked, so Einrichtung.Zurueck gets the step shown at
        // that moment.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GeheZu(Einrichtung.Zurueck(schritt.Nummer))));
        // A false value makes Blazor drop the disabled attribute, so the button is disabled only
        // on step 1.
        builder.AddAttribute(42, "disabled", schritt.Nummer == 1);
        builder.AddMarkupContent(44, "Zurück");
        builder.CloseElement();
        // Next and Skip appear only before the last step, where Nummer is below Anzahl. Both call
        // the same transition and differ only in label and styling.
        if (schritt.Nummer < Einrichtung.Anzahl)
        {
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GeheZu(Einrichtung.Weiter(schritt.Nummer))));
            builder.AddContent(48, "Weiter");
            builder.CloseElement();
            builder.AddMarkupContent(49, "\r\n        ");
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "zweitrangig");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GeheZu(Einrichtung.Weiter(schritt.Nummer))));
            builder.AddMarkupContent(54, "Überspringen");
            builder.CloseElement();
        }
        builder.OpenElement(55, "button");
        builder.AddAttribute(56, "class", "zweitrangig");
        builder.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Beenden));
        builder.AddContent(59, "Assistent beenden");
        builder.CloseElement();
        builder.CloseElement();

        // The step key picks the embedded content, and every embedded page gets Eingebettet set to
        // true. "branche" and "aufgaben" share BranchenSeite. Any key not listed, such as the
        // final step's, falls through to the closing section.
        switch (schritt.Schluessel)
        {
            case "betrieb":
                builder.OpenComponent<Einstellungen>(60);
                builder.AddComponentParameter(61, "Bereich", "betrieb");
                builder.AddComponentParameter(62, "Eingebettet", true);
                builder.CloseComponent();
                break;
            case "branche":
            case "aufgaben":
                builder.OpenComponent<BranchenSeite>(63);
                builder.AddComponentParameter(64, "Eingebettet", true);
                builder.CloseComponent();
                break;
            case "wissensbasis":
                builder.OpenComponent<Wissensbasis>(65);
                builder.AddComponentParameter(66, "Eingebettet", true);
                builder.CloseComponent();
                break;
            case "gestaltung":
                // This Einstellungen uses a different sequence number than the "betrieb" case.
                // Moving between these steps therefore creates a new component instance instead of
                // only changing Bereich on the old one.
                builder.OpenComponent<Einstellungen>(67);
                builder.AddComponentParameter(68, "Bereich", "gestaltung");
                builder.AddComponentParameter(69, "Eingebettet", true);
                builder.CloseComponent();
                break;
            case "telefonie":
                builder.OpenComponent<TelefonieSeite>(70);
                builder.AddComponentParameter(71, "Eingebettet", true);
                builder.CloseComponent();
                break;
            case "weiterverarbeitung":
                builder.OpenComponent<WeiterverarbeitungSeite>(72);
                builder.AddComponentParameter(73, "Eingebettet", true);
                builder.CloseComponent();
                break;
            case "datenschutz":
                builder.OpenElement(74, "div");
                builder.AddAttribute(75, "class", "meldung info betreiberhinweis");
                builder.AddContent(77, "Hinweis für den Betreiber: Beim Einsatz von Einsatzklar sind Sie für die Einhaltung der Datenschutz-, Informations- und sonstigen rechtlichen Pflichten verantwortlich, insbesondere für die Information der Anrufer über den KI-Assistenten und für die Verträge mit den genutzten Anbietern (Claude, Azure, Twilio, HubSpot, E-Mail). Die Pflichten des Herstellers bleiben davon unberührt.");
                builder.CloseElement();
                builder.AddMarkupContent(78, "\r\n        ");
                builder.OpenComponent<Einstellungen>(79);
                builder.AddComponentParameter(80, "Bereich", "datenschutz");
                builder.AddComponentParameter(81, "Eingebettet", true);
                builder.CloseComponent();
                break;
            case "zugangsdaten":
                builder.OpenComponent<Einstellungen>(82);
                builder.AddComponentParameter(83, "Bereich", "zugangsdaten");
                builder.AddComponentParameter(84, "Eingebettet", true);
                builder.CloseComponent();
                break;
            default:
                builder.OpenElement(85, "section");
                builder.AddAttribute(86, "class", "karte");
                builder.AddMarkupContent(88, "<h2>Abschluss</h2>\r\n            ");
                // The links are relative paths, resolved against the app's base address like the
                // other routes here.
                builder.AddMarkupContent(89, "<p>\r\n                Probieren Sie die Einrichtung im Testmodus aus: im <a href=\"testchat\">Test-Chat</a> schriftlich oder im <a href=\"sprachtest\">Sprachtest</a>\r\n                mit Mikrofon. Die Ergebnisse stehen unter <a href=\"testvorgaenge\">Testvorgänge</a>, getrennt von den echten Vorgängen,\r\n                und werden nie gemailt oder ins CRM übertragen.\r\n            </p>\r\n            ");
                builder.OpenComponent<TestmodusHinweis>(90);
                builder.CloseComponent();
                builder.CloseElement();
                break;
        }
    }

    protected override void OnInitialized()
    {
        // The configuration value may be null when the key is missing; AusKonfiguration receives
        // it unchanged. Its 1-based result is shifted to a zero-based index, so a result of 3
        // selects Schritte[2].
        schritt = Einrichtung.Schritte[Einrichtung.AusKonfiguration(Konfiguration["Einrichtung:Schritt"]) - 1];
    }

    private void GeheZu(int nummer)
    {
        // The requested number first passes through Einrichtung.Begrenzen, and that result minus
        // one indexes Schritte. Saving the step stores the resulting Nummer, not the raw argument.
        schritt = Einrichtung.Schritte[Einrichtung.Begrenzen(nummer) - 1];
        // The step changes before saving, so the wizard moves on even if saving throws. Invariant
        // culture keeps the stored number free of locale formatting. A failure is only logged as a
        // warning with the exception type name, and the step change stays in place.
        try { BenutzerEinstellungen.Speichern("Einrichtung", "Schritt", schritt.Nummer.ToString(CultureInfo.InvariantCulture)); }
        catch (Exception e) { Logger.LogWarning("Fortschritt des Einrichtungsassistenten nicht gespeichert ({Fehlertyp})", e.GetType().Name); }
    }

    /// <summary>
    /// Leaves for the vorgaenge page without saving. The stored progress is whatever GeheZu last
    /// wrote.
    /// </summary>
    private void Beenden() => Navigation.NavigateTo("vorgaenge");
}
