/*
 * Shows, for each active task of the active Branche, how an approved order is processed, together
 * with whether mail and CRM are set up. The Branche is loaded once in OnInitializedAsync; if that
 * fails, an error replaces the table. Eingebettet drops the page heading when the component sits
 * inside another page.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Vorlagen;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>
/// Weiterverarbeitung: zeigt je aktiver Aufgabe, was nach der Freigabe geschieht (nur
/// E-Mail, nur CRM, beides oder nur speichern). Die Zuordnung liegt je Aufgabe
/// in der Branchenkonfiguration (<see cref="BranchenVerwaltung"/>).
/// </summary>
[Route("/weiterverarbeitung")]
public class WeiterverarbeitungSeite : ComponentBase
{
    [Inject] private ILogger<WeiterverarbeitungSeite> Logger { get; set; } = null!;
    [Inject] private IConfiguration Konfiguration { get; set; } = null!;
    [Inject] private IEmailVersand Email { get; set; } = null!;
    [Inject] private ICrmAdapter Crm { get; set; } = null!;
    [Inject] private BranchenVerwaltung Branchen { get; set; } = null!;

    /// <summary>
    /// Eingebettet in eine andere Seite statt eigenständige Seite: ohne
    /// eigene Überschrift.
    /// </summary>
    [Parameter] public bool Eingebettet { get; set; }

    /// <summary>
    /// Null until loaded and after a failed load; while both this and fehler are null, only the
    /// status section is rendered.
    /// </summary>
    private Branche? branche;
    private string? fehler;

    /// <summary>
    /// Read from configuration on every render, so a changed recipient appears on the next render;
    /// missing or blank shows "nicht hinterlegt".
    /// </summary>
    private string EmpfaengerText => string.IsNullOrWhiteSpace(Konfiguration["Email:Empfaenger"])
        ? "nicht hinterlegt"
        : Konfiguration["Email:Empfaenger"]!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Eingebettet)
        {
            builder.AddMarkupContent(0, "<h1>Weiterverarbeitung</h1>");
        }

        builder.OpenElement(1, "section");
        builder.AddAttribute(2, "class", "karte");
        builder.AddMarkupContent(3, "<h2>Nach der Freigabe</h2>\r\n");
        builder.AddMarkupContent(4, "<p class=\"hinweis\">Jeder Vorgang wartet auf Ihre Freigabe. Erst danach geht er je nach Aufgabe per E-Mail und/oder ins CRM; bei „nur speichern“ geht nichts hinaus. Auch Notfälle werden erst nach der Freigabe gemailt; am Telefon gelten die Notfallregeln unverändert.</p>\r\n");

        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "hinweis");
        builder.AddMarkupContent(7, "E-Mail: ");
        // The recipient is shown only when mail is configured.
        builder.AddContent(8, Email.IstKonfiguriert ? "eingerichtet, Empfänger " + EmpfaengerText : "nicht eingerichtet");
        builder.AddMarkupContent(9, " · CRM (");
        builder.AddContent(10, Crm.Name);
        builder.AddContent(11, "): ");
        builder.AddContent(12, Crm.IstKonfiguriert ? "eingerichtet" : "nicht eingerichtet");
        builder.AddMarkupContent(13, ". Empfänger ändern unter ");
        builder.AddMarkupContent(14, "<a href=\"einstellungen/betrieb\">Betrieb</a>, Zugänge unter ");
        builder.AddMarkupContent(15, "<a href=\"einstellungen/zugangsdaten\">Zugangsdaten</a>.");
        builder.CloseElement();

        // An error takes precedence over the table.
        if (fehler != null)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "meldung fehler");
            builder.AddContent(18, fehler);
            builder.CloseElement();
        }
        else if (branche != null)
        {
            builder.OpenElement(19, "table");
            builder.AddAttribute(20, "class", "liste");
            builder.OpenElement(21, "tr");
            builder.OpenElement(22, "th");
            builder.AddContent(23, "Aufgabe (");
            builder.AddContent(24, branche.Name);
            builder.AddContent(25, ")");
            builder.CloseElement();
            builder.AddMarkupContent(26, "<th>Weiterverarbeitung</th>");
            builder.CloseElement();
            // Inactive tasks are skipped; OrderBy is stable, so tasks with equal Reihenfolge keep
            // their configured order.
            foreach (var aufgabe in branche.Aufgaben.Where(a => a.Aktiv).OrderBy(a => a.Reihenfolge))
            {
                builder.OpenElement(27, "tr");
                builder.OpenElement(28, "td");
                builder.AddContent(29, aufgabe.Name);
                builder.CloseElement();
                builder.OpenElement(30, "td");
                builder.AddContent(31, Text(aufgabe.Weiterverarbeitung));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(33, "<p class=\"hinweis\">Ändern je Aufgabe unter <a href=\"branche\">Branche &amp; Aufgaben</a>.</p>");
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Loaded once per component instance; changes made elsewhere appear only when the
            // component is created again.
            branche = await Branchen.AktiveAsync();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Branchenkonfiguration nicht lesbar");
            fehler = "Die Branchenkonfiguration ist nicht lesbar: " + ex.Message;
        }
    }

    /// <summary>
    /// Three values get their own text; any other value of the enum falls into the default and is
    /// shown as mail plus CRM.
    /// </summary>
    private static string Text(Weiterverarbeitung w) => w switch
    {
        Weiterverarbeitung.NurSpeichern => "nur speichern (keine E-Mail, kein CRM)",
        Weiterverarbeitung.Email => "nur E-Mail",
        Weiterverarbeitung.Crm => "nur CRM",
        _ => "E-Mail und CRM",
    };
}
