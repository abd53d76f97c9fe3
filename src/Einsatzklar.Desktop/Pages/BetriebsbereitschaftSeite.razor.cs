/*
 * Renders a page that collects this PC's readiness facts once and shows them next to three fixed
 * lists of points from Betriebsbereitschaft. OnInitializedAsync reads the active branch profile
 * and the knowledge base. A failure in either read only turns its "readable" flag off. It combines
 * these results with Betrieb data, Annahme settings and configuration presence checks into
 * BereitschaftsAngaben, and Betriebsbereitschaft.Lokal turns that into the points held in _lokal.
 * BuildRenderTree shows a loading hint while _lokal is null, then a summary line and four cards,
 * each built by Karte around a table from Tabelle. Configuration values are only tested for being
 * non-blank and never reach the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Core.Testmodus;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Core.Wissen;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>
/// Zeigt nachprüfbar, ob die einzelnen Punkte der Betriebsbereitschaft
/// eingerichtet sind — und trennt klar, was davon <b>nicht</b> zur
/// Freigabe für den Pilotbetrieb reicht:
/// <list type="bullet">
///   <item>nur auf diesem PC einsehbare Punkte,</item>
///   <item>Punkte außerhalb dieses PCs, die hier nicht überprüfbar sind,</item>
///   <item>Punkte, die noch nicht mit echten Anrufen oder Diensten
///         praktisch getestet sind.</item>
/// </list>
///
/// <para>
/// Die Seite zeigt nichts mit Zugangsdaten
/// (Schlüsselname, Adresse oder Token), sondern nur ja/nein.
/// </para>
/// </summary>
[Route("/betriebsbereitschaft")]
public class BetriebsbereitschaftSeite : ComponentBase
{
    /// <summary>Bereichskennung der isolierten Stilvorlage dieser Seite.</summary>
    private const string Stilbereich = "b-hflmrp307k";

    /// <summary>
    /// Null until OnInitializedAsync has finished; BuildRenderTree reads null as "still loading",
    /// and Anzahl then yields 0.
    /// </summary>
    private IReadOnlyList<BereitschaftsPunkt>? _lokal;

    [Inject] private ILogger<BetriebsbereitschaftSeite> Logger { get; set; } = null!;
    [Inject] private ICrmAdapter Crm { get; set; } = null!;
    [Inject] private IEmailVersand Email { get; set; } = null!;
    [Inject] private WissensVerwaltung Wissen { get; set; } = null!;
    [Inject] private BranchenVerwaltung Branchen { get; set; } = null!;
    [Inject] private AnnahmeEinstellungen Annahme { get; set; } = null!;
    [Inject] private IConfiguration Konfiguration { get; set; } = null!;
    [Inject] private Betrieb Betrieb { get; set; } = null!;

    /// <summary>
    /// Sequence numbers 0–13 are fixed per source position so Blazor's diff can match frames
    /// between renders; the numbers 10–13 passed to Karte become region ids.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Raw markup cannot go through AddAttribute, so the style scope attribute is written into
        // the HTML string directly.
        builder.AddMarkupContent(0, "<h1 b-hflmrp307k>Betriebsbereitschaft</h1>\r\n\r\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "meldung info");
        // A name-only attribute renders as a bare attribute, which is what the scoped stylesheet
        // selects on.
        builder.AddAttribute(3, Stilbereich);
        builder.AddContent(4, "Diese Übersicht zeigt nur, was auf diesem PC eingerichtet ist. Sie ist keine Freigabe für den Pilotbetrieb: Punkte außerhalb dieses PCs und die praktischen Tests mit echten Anrufen und Diensten müssen gesondert geprüft und freigegeben werden.");
        builder.CloseElement();

        // The first render can run while OnInitializedAsync is still awaiting, so only the hint
        // shows; Blazor renders again once initialization completes.
        if (_lokal is null)
        {
            builder.AddMarkupContent(5, "<p class=\"hinweis\" b-hflmrp307k>Wird gelesen …</p>");
            return;
        }

        builder.OpenElement(6, "p");
        builder.AddAttribute(7, "class", "hinweis");
        builder.AddAttribute(8, Stilbereich);
        // Only Bereit and Fehlt are counted for this PC; e.g. 9 Bereit and 3 Fehlt points give "9
        // bereit, 3 fehlt". The other three figures are the sizes of the fixed lists.
        builder.AddContent(9,
            $"Auf diesem PC: {Anzahl(BereitschaftsStatus.Bereit)} bereit, {Anzahl(BereitschaftsStatus.Fehlt)} fehlt. " +
            $"Außerhalb dieses PCs: {Betriebsbereitschaft.AusserhalbDiesesPcs.Count} Punkte nicht lokal überprüfbar. " +
            $"Noch nicht praktisch getestet: {Betriebsbereitschaft.NochNichtPraktischGetestet.Count} Punkte. " +
            $"Praktisch nachgewiesen (nur im genannten Umfang): {Betriebsbereitschaft.PraktischNachgewiesen.Count} Punkte.");
        builder.CloseElement();

        // Passing null for the hint makes Karte skip its paragraph.
        Karte(builder, 10, "Auf diesem PC eingerichtet", null, _lokal);

        Karte(builder, 11, "Außerhalb dieses PCs (nicht lokal überprüfbar)",
            "Diese Punkte hängen von Telefonanlage, Anbietern, Verträgen und Netz ab. Einsatzklar prüft sie hier nicht.",
            Betriebsbereitschaft.AusserhalbDiesesPcs);

        Karte(builder, 12, "Noch nicht praktisch getestet",
            "Diese Funktionen sind vorhanden und automatisch getestet, aber noch nicht mit echten Anrufen bzw. Diensten erprobt. " +
            "Jeder praktische Test ist kostenpflichtig und braucht eine gesonderte Freigabe.",
            Betriebsbereitschaft.NochNichtPraktischGetestet);

        Karte(builder, 13, "Praktisch nachgewiesen (nur im genannten Umfang)",
            "Diese Punkte sind in einem freigegebenen Praxistest mit echtem Dienst bestanden, aber nur im genannten Umfang. " +
            "Ein Nachweis im Test-Chat gilt nicht für Telefon, E-Mail oder CRM und ist keine Freigabe für den Pilotbetrieb.",
            Betriebsbereitschaft.PraktischNachgewiesen);
    }

    /// <summary>
    /// The defaults stand for "readable, not test-only, no active tasks"; if the profile read
    /// throws, only brancheLesbar changes and the other two keep these defaults.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var brancheLesbar = true;
        var nurTest = false;
        var aktiveAufgaben = 0;

        try
        {
            var profil = await Branchen.AktiveAsync();
            nurTest = profil.NurTestbetrieb;
            // Only tasks flagged Aktiv are counted.
            aktiveAufgaben = profil.Aufgaben.Count(a => a.Aktiv);
        }
        catch (Exception ex)
        {
            // Uns kommt nur die Art der Störung aufs Band, nie ihr Inhalt:
            // er kann einen Speicherpfad mit einem Windows-Benutzernamen enthalten.
            Logger.LogWarning("Betriebsbereitschaft: Branchenkonfiguration nicht lesbar ({Fehlertyp})",
                ex.GetType().Name);
            brancheLesbar = false;
        }

        var wissenLesbar = true;
        // Starting from the empty knowledge base means a failed load still leaves Oeffnungszeiten
        // and Eintraege readable below.
        var wissen = Betriebswissen.Leer;
        try { wissen = await Wissen.LadenAsync(); }
        catch (Exception ex)
        {
            // Uns kommt nur die Art der Störung aufs Band, nie ihr Inhalt:
            // er kann einen Speicherpfad mit einem Windows-Benutzernamen enthalten.
            Logger.LogWarning("Betriebsbereitschaft: Wissensbasis nicht lesbar ({Fehlertyp})",
                ex.GetType().Name);
            wissenLesbar = false;
        }

        // The name counts as set only if it is non-blank and, after trimming, differs from the
        // placeholder "Ihr SHK-Fachbetrieb". Numbers are valid when Rufnummer.International
        // returns non-null. Signature checking counts as on unless the value parses as a bool:
        // "False" gives off, while a missing value or "nein" gives on.
        _lokal = Betriebsbereitschaft.Lokal(new BereitschaftsAngaben
        {
            BetriebsnameGesetzt = !string.IsNullOrWhiteSpace(Betrieb.Name)
                                  && Betrieb.Name.Trim() != "Ihr SHK-Fachbetrieb",
            TelefonnummerGueltig = Rufnummer.International(Betrieb.Telefonnummer) is not null,
            NotdienstnummerGueltig = Rufnummer.International(Betrieb.NotdienstNummer) is not null,
            DatenschutzhinweisAktiv = !string.IsNullOrWhiteSpace(Betrieb.Datenschutzhinweis),
            BrancheLesbar = brancheLesbar,
            NurTestbetrieb = nurTest,
            AktiveAufgaben = aktiveAufgaben,
            AssistentAktiv = Annahme.AssistentAktiv,
            Annahmeart = Annahme.Annahmeart,
            WissenLesbar = wissenLesbar,
            OeffnungszeitenErfasst = wissen.Oeffnungszeiten.IstErfasst,
            Wissenseintraege = wissen.Eintraege.Count,
            // Nur ja/nein: der Wert geht nie auf den Bildschirm.
            ClaudeHinterlegt = Hinterlegt("Anthropic:ApiKey"),
            AzureHinterlegt = Hinterlegt("AzureSpeech:Key") && Hinterlegt("AzureSpeech:Region"),
            TwilioHinterlegt = Hinterlegt("Twilio:AccountSid") && Hinterlegt("Twilio:AuthToken"),
            TwilioNummerHinterlegt = Hinterlegt("Twilio:Rufnummer"),
            OeffentlicheAdresseHinterlegt = Hinterlegt("Twilio:OeffentlicheUrl"),
            SignaturpruefungAn = !bool.TryParse(Konfiguration["Twilio:SignaturPruefen"], out var an) || an,
            EmailEingerichtet = Email.IstKonfiguriert,
            EmpfaengerGesetzt = Hinterlegt("Email:Empfaenger"),
            CrmEingerichtet = Crm.IstKonfiguriert,
        });
    }

    /// <summary>
    /// Counts the points on this PC with the given status, or 0 before they are loaded.
    /// </summary>
    private int Anzahl(BereitschaftsStatus status) =>
        _lokal?.Count(p => p.Status == status) ?? 0;

    /// <summary>Eine Karte mit Überschrift, optionalem Hinweis und der Tabelle der Punkte.</summary>
    private static void Karte(RenderTreeBuilder builder, int bereich, string titel, string? hinweis,
        IReadOnlyList<BereitschaftsPunkt> punkte)
    {
        // The region gives each card its own sequence-number space, so the same numbers 0–10 can
        // be reused in all four calls.
        builder.OpenRegion(bereich);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "karte");
        builder.AddAttribute(2, Stilbereich);

        builder.OpenElement(3, "h2");
        builder.AddAttribute(4, Stilbereich);
        builder.AddContent(5, titel);
        builder.CloseElement();

        // Without a hint, sequence numbers 6–9 are simply absent from this card's frames.
        if (hinweis is not null)
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "class", "hinweis");
            builder.AddAttribute(8, Stilbereich);
            builder.AddContent(9, hinweis);
            builder.CloseElement();
        }

        // The table is passed as a RenderFragment, so it renders inside the section with its own
        // builder scope.
        builder.AddContent(10, Tabelle(punkte));
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns a delegate rather than building directly; it runs when the renderer reaches this
    /// content.
    /// </summary>
    private static RenderFragment Tabelle(IReadOnlyList<BereitschaftsPunkt> punkte) => builder =>
    {
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "liste bereitschaft");
        builder.AddAttribute(2, Stilbereich);
        // The header row is one markup block, so each cell carries the scope attribute in the
        // string itself.
        builder.AddMarkupContent(3,
            "<tr b-hflmrp307k><th b-hflmrp307k>Bereich</th><th b-hflmrp307k>Punkt</th><th b-hflmrp307k>Stand</th><th b-hflmrp307k>Erläuterung</th></tr>");

        // Each row reuses sequence numbers 4–24; an empty list leaves a table with only the header
        // row.
        foreach (var punkt in punkte)
        {
            builder.OpenElement(4, "tr");
            builder.AddAttribute(5, Stilbereich);

            builder.OpenElement(6, "td");
            builder.AddAttribute(7, Stilbereich);
            builder.AddContent(8, punkt.Bereich);
            builder.CloseElement();

            builder.OpenElement(9, "td");
            builder.AddAttribute(10, Stilbereich);
            // The title becomes a link only when the point has a Link; otherwise it is plain text
            // under its own sequence number.
            if (punkt.Link is { } ziel)
            {
                builder.OpenElement(11, "a");
                builder.AddAttribute(12, "href", ziel);
                builder.AddAttribute(13, Stilbereich);
                builder.AddContent(14, punkt.Titel);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(15, punkt.Titel);
            }
            builder.CloseElement();

            builder.OpenElement(16, "td");
            builder.AddAttribute(17, Stilbereich);
            builder.OpenElement(18, "span");
            // The class comes from the enum member name in lower case, e.g. Bereit gives "stand
            // bereit"; renaming a member changes the class the stylesheet must match.
            builder.AddAttribute(19, "class", "stand " + punkt.Status.ToString().ToLowerInvariant());
            builder.AddAttribute(20, Stilbereich);
            // The visible text comes from StatusText and is independent of the CSS class above.
            builder.AddContent(21, Betriebsbereitschaft.StatusText(punkt.Status));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(22, "td");
            builder.AddAttribute(23, Stilbereich);
            builder.AddContent(24, punkt.Erklaerung);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>Ist zu diesem Schlüssel ein nicht leerer Wert hinterlegt?</summary>
    /// <remarks>Der Wert selbst bleibt unangetastet: diese Seite zeigt ihn nie.</remarks>
    private bool Hinterlegt(string schluessel) =>
        !string.IsNullOrWhiteSpace(Konfiguration[schluessel]);
}
