/*
 * Renders the telephony page: an optional title and tunnel status, a card with the company and
 * emergency numbers taken from the injected Betrieb, the opening-hours section, and the
 * call-acceptance section. The opening-hours section's Gespeichert callback makes the
 * call-acceptance section refresh itself. It reaches that section through a component reference
 * captured during rendering.
 */
using Einsatzklar.Core.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Einsatzklar.Desktop.Pages;

[Route("/telefonie")]
public class TelefonieSeite : ComponentBase
{
    /// <summary>
    /// Shown when a number is null. For the emergency number it is also shown when the value is
    /// empty or only whitespace.
    /// </summary>
    private const string NichtHinterlegt = "nicht hinterlegt";

    /// <summary>Wahr, wenn die Seite eingebettet ist – dann entfallen Titel und Tunnelstatus.</summary>
    [Parameter] public bool Eingebettet { get; set; }

    [Inject] private Betrieb Betrieb { get; set; } = null!;

    /// <summary>
    /// Set by the reference capture during rendering and null until then. AnnahmeAktualisierenAsync
    /// then just returns a completed task, so a save event that arrives before capture does
    /// nothing.
    /// </summary>
    private Components.AnrufannahmeBereich? annahmeBereich;

    /// <summary>Aktualisiert den Anrufannahmebereich nach dem Speichern der Öffnungszeiten.</summary>
    private Task AnnahmeAktualisierenAsync() => annahmeBereich?.AktualisierenAsync() ?? Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Eingebettet)
        {
            builder.OpenElement(0, "h1");
            builder.AddContent(1, "Telefonie");
            builder.CloseElement();
            builder.OpenComponent<Components.TunnelStatus>(2);
            builder.CloseComponent();
        }

        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "karte");

        builder.OpenElement(5, "h2");
        builder.AddContent(6, "Rufnummern");
        builder.CloseElement();

        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "hinweis");
        builder.AddContent(9, "Telefonnummer des Betriebs: ");
        builder.AddContent(10, Betrieb.Telefonnummer ?? NichtHinterlegt);
        builder.AddContent(11, " · Notdienstnummer (Notfälle werden dorthin durchgestellt): ");
        builder.AddContent(12, string.IsNullOrWhiteSpace(Betrieb.NotdienstNummer) ? NichtHinterlegt : Betrieb.NotdienstNummer);
        builder.AddContent(13, ". Ändern unter ");
        // The raw markup link is relative, so it resolves against the app's base path to the same
        // route as the "Betrieb" navigation entry.
        builder.AddMarkupContent(14, "<a href=\"einstellungen/betrieb\">Betrieb</a>.");
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenComponent<Components.OeffnungszeitenBereich>(15);
        // The handler reads annahmeBereich when it is invoked, not when it is created. This is why
        // it works even though the call-acceptance section is rendered after this one.
        builder.AddComponentParameter(16, "Gespeichert", EventCallback.Factory.Create(this, AnnahmeAktualisierenAsync));
        builder.CloseComponent();

        builder.OpenComponent<Components.AnrufannahmeBereich>(17);
        builder.AddComponentReferenceCapture(18, referenz => annahmeBereich = (Components.AnrufannahmeBereich)referenz);
        builder.CloseComponent();
    }
}
