/*
 * Builds the application shell by hand in a render tree: a side navigation, a content area with an
 * optional mode banner, and the routed page body. The static Eintraege table drives the
 * navigation. Entries without a target become group headings, and entries with a target become
 * NavLink components. Two private helpers emit the Help/Info buttons and the banner, each inside
 * its own region. The injected Betriebsmodus decides which banner, if any, appears above the body.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

namespace Einsatzklar.Desktop.Layout;

public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Added as a bare attribute, with no value, to every element this class opens itself, so
    /// styles that select on it reach those elements; the anchors rendered inside NavLink
    /// components do not get it.
    /// </summary>
    private const string Bereich = "b-0bncu2krrb";

    /// <summary>
    /// Order is display order. An entry with no Href is a group heading for the links after it. The
    /// empty Href with NavLinkMatch.All marks the start page, which is active only on the exact
    /// base path. Every other link keeps the Prefix default, so "einstellungen/betrieb" stays
    /// highlighted on any deeper path below it.
    /// </summary>
    private static readonly Eintrag[] Eintraege =
    {
        new("Arbeit"),
        new("Vorgänge", "", NavLinkMatch.All),
        new("Anrufe", "anrufe"),
        new("Testmodus"),
        new("Test-Chat", "testchat"),
        new("Sprachtest", "sprachtest"),
        new("Testvorgänge", "testvorgaenge"),
        new("Einrichtung"),
        new("Einrichtungsassistent", "einrichtung"),
        new("Betriebsbereitschaft", "betriebsbereitschaft"),
        new("Betrieb", "einstellungen/betrieb"),
        new("Branche & Aufgaben", "branche"),
        new("Wissensbasis", "wissensbasis"),
        new("Gesprächsgestaltung", "einstellungen/gestaltung"),
        new("Telefonie", "telefonie"),
        new("Weiterverarbeitung", "weiterverarbeitung"),
        new("Datenschutz", "einstellungen/datenschutz"),
        new("Zugangsdaten", "einstellungen/zugangsdaten"),
    };

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private HilfeUndInfo HilfeUndInfo { get; set; } = null!;
    [Inject] private Infrastructure.Programm.Betriebsmodus Modus { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "layout");
        builder.AddAttribute(2, Bereich);

        builder.OpenElement(3, "nav");
        builder.AddAttribute(4, "class", "navigation");
        builder.AddAttribute(5, Bereich);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "marke");
        builder.AddAttribute(8, Bereich);
        builder.AddContent(9, "Einsatzklar");
        builder.CloseElement();

        // Each iteration reuses sequence numbers 10–17; whether a heading or a link is emitted
        // depends only on Href being null.
        foreach (var eintrag in Eintraege)
        {
            if (eintrag.Href is null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "gruppe");
                builder.AddAttribute(12, Bereich);
                builder.AddContent(13, eintrag.Text);
                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<NavLink>(14);
                builder.AddComponentParameter(15, "href", eintrag.Href);
                builder.AddComponentParameter(16, nameof(NavLink.Match), eintrag.Match);
                // The child content is a fragment with its own sequence space, so it starts again
                // at 0.
                builder.AddComponentParameter(17, nameof(NavLink.ChildContent),
                    (RenderFragment)(inhalt => inhalt.AddContent(0, eintrag.Text)));
                builder.CloseComponent();
            }
        }

        // The Help button passes the current path relative to the base, e.g. a Uri ending in
        // "/einstellungen/betrieb" yields "einstellungen/betrieb". It is read at click time, not
        // at render time.
        MenueKnopf(builder, 18, "Hilfe",
            () => HilfeUndInfo.HilfeOeffnen(Navigation.ToBaseRelativePath(Navigation.Uri)));
        MenueKnopf(builder, 19, "Info", HilfeUndInfo.InfoZeigen);

        builder.CloseElement();

        builder.OpenElement(20, "main");
        builder.AddAttribute(21, "class", "inhalt");
        builder.AddAttribute(22, Bereich);

        // The acceptance check comes first, so if both flags were set only the acceptance banner
        // is shown.
        if (Modus.IstAbnahme)
        {
            Banner(builder, 23, "abnahme-banner",
                "ABNAHMEMODUS – keine Telefonie, keine externen Dienste",
                "Abnahmeordner: ", null);
        }
        else if (Modus.IstIntegrationstest)
        {
            Banner(builder, 24, "abnahme-banner integrationstest-banner",
                "INTEGRATIONSTEST – nur Testrufnummer, nur zugelassene Anrufer; CRM, E-Mail und Weiterleitung gesperrt",
                "Testordner: ", " – Port 5181");
        }

        // The routed page goes after any banner, so a banner always sits at the top of the content
        // area.
        builder.AddContent(25, Body);
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The region gives the button's fixed inner sequence numbers 0–5 their own scope, so both
    /// calls can reuse them under different outer numbers (18, 19).
    /// </summary>
    private static void MenueKnopf(RenderTreeBuilder builder, int sequenz, string text, Action klick)
    {
        builder.OpenRegion(sequenz);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "menue-knopf");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(builder, klick));
        builder.AddAttribute(4, Bereich);
        builder.AddContent(5, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Uses a region for the same reason as MenueKnopf. It reads the folder from Modus.Abnahme. If
    /// that is null, nothing is rendered after the label. A null zusatz adds no suffix, as in
    /// acceptance mode.
    /// </summary>
    private void Banner(RenderTreeBuilder builder, int sequenz, string klasse, string text, string ordnerBeschriftung, string? zusatz)
    {
        builder.OpenRegion(sequenz);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", klasse);
        builder.AddAttribute(2, Bereich);
        builder.AddContent(3, text);
        builder.AddContent(4, " ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "abnahme-ordner");
        builder.AddAttribute(7, Bereich);
        builder.AddContent(8, ordnerBeschriftung);
        builder.AddContent(9, Modus.Abnahme?.Ordner);
        if (zusatz is not null)
        {
            builder.AddContent(10, zusatz);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private sealed record Eintrag(string Text, string? Href = null, NavLinkMatch Match = NavLinkMatch.Prefix);
}
