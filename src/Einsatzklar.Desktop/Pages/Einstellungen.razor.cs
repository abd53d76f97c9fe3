/*
 * Renders and saves the desktop settings page, split into four cards: company data, conversation
 * style, privacy, and access data with a status table. Editable values are copied into private
 * fields in OnInitializedAsync; the form binders write user input back into those fields. Each
 * save handler first persists through BenutzerEinstellungen or GeschuetzteZugaenge. Only after
 * that write succeeds does it update the shared in-memory objects (Betrieb, AuftragsEinstellungen,
 * the speech service, the configuration), so a failed write leaves the live state unchanged. The
 * optional Bereich route segment narrows the page to one card, and Eingebettet drops page-level
 * elements when the component is hosted inside another page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Infrastructure.Daten;
using Einsatzklar.Infrastructure.Sicherheit;
using Einsatzklar.Infrastructure.Sprache;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>
/// Two routes reach the page: the plain path shows every card, and the second fills Bereich from
/// the last path segment.
/// </summary>
[Route("/einstellungen")]
[Route("/einstellungen/{Bereich}")]
public class Einstellungen : ComponentBase
{    
    /// <summary>
    /// Added as a valueless attribute to the rendered elements and written directly into the raw
    /// markup strings, so elements created by AddMarkupContent carry the same attribute as those
    /// built element by element.
    /// </summary>
    private const string Scope = "b-jlidlaaeqg";

    /// <summary>
    /// Editable copies of the Betrieb values, loaded in OnInitializedAsync and written back to
    /// Betrieb only after Speichern has persisted them.
    /// </summary>
    private string name = "";
    private string gewerke = "";
    private string oeffnungszeiten = "";
    private string telefon = "";
    private string notdienst = "";
    private string empfaenger = "";
    /// <summary>
    /// Currently selected voice name; it may be missing from the loaded voice list, in which case
    /// BetriebBereich renders an extra option for it.
    /// </summary>
    private string stimme = "";
    private string datenschutzhinweis = "";
    /// <summary>
    /// Retention period in days, bound to the number input and checked against 1 to 3650 by
    /// DatenschutzSpeichernAsync before saving.
    /// </summary>
    private int aufbewahrungTage;
    private string? datenschutzMeldung;
    private bool datenschutzOk;
    /// <summary>
    /// Status line under the company card, shared by Speichern and SofortSpeichern, so a voice
    /// change replaces the message of a previous form save and vice versa.
    /// </summary>
    private string? meldung;
    private bool meldungOk;
    /// <summary>
    /// Stays empty when the speech service is not configured or loading the list fails, and the
    /// dropdown then shows only the current voice.
    /// </summary>
    private IReadOnlyList<StimmenInfo> stimmen = Array.Empty<StimmenInfo>();
    /// <summary>
    /// Holds one entry per known access key. Secret keys start empty and non-secret keys start with
    /// their configured value; the render code indexes it directly, so it must be filled before the
    /// first render.
    /// </summary>
    private Dictionary<string, string> eingaben = new();
    /// <summary>
    /// Keys stored in the protected store. Only these get a remove button; this is empty when the
    /// store could not be read.
    /// </summary>
    private IReadOnlyDictionary<string, string> gespeichert = new Dictionary<string, string>();
    private string? zugaengeMeldung;
    private bool zugaengeOk;
    /// <summary>
    /// True while a test mail is in flight; it disables the test button so a second send cannot
    /// start meanwhile.
    /// </summary>
    private bool testmailLaeuft;
    private bool testmailOk;
    private string? testmailMeldung;
    /// <summary>
    /// Only ever set to an error text, which is why the conversation card renders it with the error
    /// style.
    /// </summary>
    private string? gestaltungMeldung;

    /// <summary>
    /// When set, the page heading and the operator notice in the privacy card are not rendered.
    /// </summary>
    [Parameter]
    public bool Eingebettet { get; set; }

    /// <summary>
    /// Selects a single card by name, compared case-insensitively; null or empty shows all cards.
    /// </summary>
    [Parameter]
    public string? Bereich { get; set; }

    [Inject]
    private ILogger<Einstellungen> Logger { get; set; } = default!;

    [Inject]
    private GeschuetzteZugaenge Zugaenge { get; set; } = default!;

    [Inject]
    private AzureSpeechDienst Sprachdienst { get; set; } = default!;

    [Inject]
    private IEmailVersand Email { get; set; } = default!;

    [Inject]
    private AuftragsVerwaltung AuftragsVerwaltung { get; set; } = default!;

    [Inject]
    private AuftragsEinstellungen AuftragsEinstellungen { get; set; } = default!;

    [Inject]
    private ICrmAdapter Crm { get; set; } = default!;

    [Inject]
    private Betrieb Betrieb { get; set; } = default!;

    [Inject]
    private IConfiguration Konfiguration { get; set; } = default!;

    /// <summary>
    /// A case-insensitive match or an empty Bereich returns true. For example, Bereich
    /// "Datenschutz" shows only the privacy card. An unknown value such as "x" matches nothing, so
    /// only the heading remains.
    /// </summary>
    private bool Zeigt(string bereich) => string.IsNullOrEmpty(Bereich) || string.Equals(Bereich, bereich, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null Bereich makes the switch input null and falls to the default heading, as does any
    /// unknown area name.
    /// </summary>
    private string Ueberschrift => Bereich?.ToLowerInvariant() switch
    {
        "betrieb" => "Betrieb",
        "gestaltung" => "Gesprächsgestaltung",
        "datenschutz" => "Datenschutz",
        "zugangsdaten" => "Zugangsdaten",
        _ => "Einstellungen"
    };

    /// <summary>
    /// Builds the markup by hand, so sequence numbers must stay constant per source position for
    /// the diffing to work. Each card and helper therefore gets its own fixed number range rather
    /// than a running counter.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Eingebettet)
        {
            builder.OpenElement(0, "h1");
            builder.AddAttribute(1, Scope);
            builder.AddContent(2, Ueberschrift);
            builder.CloseElement();
        }

        if (Zeigt("betrieb"))
        {
            BetriebBereich(builder);
        }

        if (Zeigt("gestaltung"))
        {
            GestaltungBereich(builder);
        }

        if (Zeigt("datenschutz"))
        {
            DatenschutzBereich(builder);
        }

        if (Zeigt("zugangsdaten"))
        {
            ZugangsdatenBereich(builder);
        }
    }

    /// <summary>
    /// Each Eingabefeld call uses its base number plus offsets 0 to 7, so the bases are spaced at
    /// least eight apart. Base 11 covers 11 to 18 and the next base 19 covers 19 to 26. Meldung at
    /// 85 uses 85 to 88, and the button follows at 89.
    /// </summary>
    private void BetriebBereich(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "karte");
        builder.AddAttribute(5, Scope);
        builder.AddMarkupContent(6, $"<h2 {Scope}>Betrieb</h2>");
        builder.AddMarkupContent(7, $"<p class=\"hinweis\" {Scope}>Änderungen gelten ab dem nächsten Anruf, ohne Neustart.</p>");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "formular");
        builder.AddAttribute(10, Scope);
        Eingabefeld(builder, 11, "Name des Betriebs ", null, name, wert => name = wert);
        Eingabefeld(builder, 19, "Gewerke ", "Sanitär, Heizung, Klima", gewerke, wert => gewerke = wert);
        Eingabefeld(builder, 28, "Öffnungszeiten als Freitext (gilt nur, solange unten keine Zeitfenster hinterlegt sind) ",
            "Montag bis Freitag 7 bis 17 Uhr", oeffnungszeiten, wert => oeffnungszeiten = wert);
        Eingabefeld(builder, 37, "Telefonnummer des Betriebs ", "04121 123456", telefon, wert => telefon = wert);
        Eingabefeld(builder, 46, "Notdienstnummer (Notfälle werden dorthin durchgestellt) ", "0170 1234567", notdienst, wert => notdienst = wert);
        Eingabefeld(builder, 55, "E-Mail-Empfänger für freigegebene Vorgänge (mehrere mit Komma trennen) ",
            "buero@betrieb.de", empfaenger, wert => empfaenger = wert);
        builder.AddMarkupContent(64, $"<p class=\"hinweis\" {Scope}>Notfall-E-Mail: wie alle Vorgänge erst nach Ihrer Freigabe. Am Telefon gelten die Notfallregeln unverändert (Sicherheitshinweise und Durchstellen an die Notdienstnummer).</p>");

        builder.OpenElement(65, "label");
        builder.AddAttribute(66, Scope);
        builder.AddContent(67, "Stimme des Assistenten ");
        builder.OpenElement(68, "select");
        builder.AddAttribute(69, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, StimmeGeaendert));
        builder.AddAttribute(70, Scope);
        // When no loaded voice has the current name, an extra selected option with that name is
        // rendered first. An empty voice list always takes this path, so the dropdown still shows
        // the active voice.
        if (stimmen.All(s => s.Name != stimme))
        {
            builder.OpenElement(71, "option");
            builder.AddAttribute(72, "value", stimme);
            builder.AddAttribute(73, "selected");
            builder.AddAttribute(74, Scope);
            builder.AddContent(75, stimme);
            builder.CloseElement();
        }

        foreach (var s in stimmen)
        {
            builder.OpenElement(76, "option");
            builder.AddAttribute(77, "value", s.Name);
            // A boolean attribute value is emitted only when true, so just the matching voice is
            // marked selected.
            builder.AddAttribute(78, "selected", s.Name == stimme);
            builder.AddAttribute(79, Scope);
            builder.AddContent(80, $"{s.Anzeigename} ({s.Geschlecht}){(s.Mehrsprachig ? ", mehrsprachig" : "")}");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Renders nothing while meldung is null, so the card has no status line until a save has
        // run.
        Meldung(builder, 85, meldung, meldungOk);

        builder.OpenElement(89, "button");
        builder.AddAttribute(90, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Speichern));
        builder.AddAttribute(91, Scope);
        builder.AddContent(92, "Speichern");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Reads Betrieb.Gestaltung once per render to mark the selected option in each dropdown; a
    /// successful change replaces that object, and the next render reflects it.
    /// </summary>
    private void GestaltungBereich(RenderTreeBuilder builder)
    {
        var gestaltung = Betrieb.Gestaltung;

        builder.OpenElement(93, "section");
        builder.AddAttribute(94, "class", "karte");
        builder.AddAttribute(95, Scope);
        builder.AddMarkupContent(96, $"<h2 {Scope}>Gesprächsgestaltung</h2>");
        builder.AddMarkupContent(97, $"<p class=\"hinweis\" {Scope}>Nur feste Auswahlwerte; Datenschutzhinweis und Sicherheitsregeln gelten immer. Änderungen gelten ab dem nächsten Gespräch.</p>");

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "formular");
        builder.AddAttribute(100, Scope);

        // Each dropdown supplies a function that copies the current setting with one property
        // replaced, passing the raw option value and the current value to
        // Gespraechsgestaltung.Wert.
        Auswahl(builder, 101, "Gesprächsstil ",
            (g, w) => g with { Stil = Gespraechsgestaltung.Wert(w, g.Stil) },
            new[]
            {
                Option(Gespraechsstil.NeutralProfessionell.ToString(), "neutral-professionell (Standard)", gestaltung.Stil == Gespraechsstil.NeutralProfessionell),
                Option(Gespraechsstil.FreundlichLocker.ToString(), "freundlich-locker", gestaltung.Stil == Gespraechsstil.FreundlichLocker),
                Option(Gespraechsstil.BesondersFoermlich.ToString(), "besonders förmlich", gestaltung.Stil == Gespraechsstil.BesondersFoermlich)
            });

        Auswahl(builder, 113, "Antwortlänge ",
            (g, w) => g with { Antwortlaenge = Gespraechsgestaltung.Wert(w, g.Antwortlaenge) },
            new[]
            {
                Option(Antwortlaenge.KurzUndDirekt.ToString(), "kurz und direkt (Standard)", gestaltung.Antwortlaenge == Antwortlaenge.KurzUndDirekt),
                Option(Antwortlaenge.EtwasAusfuehrlicher.ToString(), "etwas ausführlicher", gestaltung.Antwortlaenge == Antwortlaenge.EtwasAusfuehrlicher)
            });

        Auswahl(builder, 123, "Anrede ",
            (g, w) => g with { Anrede = Gespraechsgestaltung.Wert(w, g.Anrede) },
            new[]
            {
                Option(Anrede.Sie.ToString(), "Sie (Standard)", gestaltung.Anrede == Anrede.Sie),
                Option(Anrede.Du.ToString(), "Du", gestaltung.Anrede == Anrede.Du)
            });

        // Options are generated for every Textvariante value, labelled through VarianteText, so a
        // new enum value appears here without further changes.
        Auswahl(builder, 133, "Begrüßung ",
            (g, w) => g with { Begruessung = Gespraechsgestaltung.Wert(w, g.Begruessung) },
            Enum.GetValues<Textvariante>().Select(v => Option(v.ToString(), VarianteText(v), gestaltung.Begruessung == v)));

        builder.OpenElement(141, "p");
        builder.AddAttribute(142, "class", "hinweis");
        builder.AddAttribute(143, Scope);
        // The greeting preview is computed from the live Betrieb, so it shows the effect of a
        // saved choice on the next render.
        builder.AddContent(144, $"Beispiel: „{SystemPrompt.Begruessung(Betrieb)}“");
        builder.CloseElement();

        Auswahl(builder, 148, "Verabschiedung ",
            (g, w) => g with { Verabschiedung = Gespraechsgestaltung.Wert(w, g.Verabschiedung) },
            Enum.GetValues<Textvariante>().Select(v => Option(v.ToString(), VarianteText(v), gestaltung.Verabschiedung == v)));

        builder.OpenElement(156, "p");
        builder.AddAttribute(157, "class", "hinweis");
        builder.AddAttribute(158, Scope);
        builder.AddContent(159, $"Beispiel: „{gestaltung.VerabschiedungText(true)}“");
        builder.CloseElement();
        builder.CloseElement();

        // Passes false because gestaltungMeldung only ever holds a failure text.
        Meldung(builder, 162, gestaltungMeldung, false);
        builder.CloseElement();
    }

    /// <summary>
    /// Binds the start-of-call hint and the retention period; both are written only by
    /// DatenschutzSpeichernAsync, while the default-text button only fills the field.
    /// </summary>
    private void DatenschutzBereich(RenderTreeBuilder builder)
    {
        builder.OpenElement(166, "section");
        builder.AddAttribute(167, "class", "karte");
        builder.AddAttribute(168, Scope);
        builder.AddMarkupContent(169, $"<h2 {Scope}>Datenschutz</h2>");
        // The operator notice is part of the stand-alone page only and is skipped when embedded.
        if (!Eingebettet)
        {
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "meldung info betreiberhinweis");
            builder.AddAttribute(172, Scope);
            builder.AddContent(173, "Hinweis für den Betreiber: Beim Einsatz von Einsatzklar sind Sie für die Einhaltung der Datenschutz-, Informations- und sonstigen rechtlichen Pflichten verantwortlich, insbesondere für die Information der Anrufer über den KI-Assistenten und für die Verträge mit den genutzten Anbietern (Claude, Azure, Twilio, HubSpot, E-Mail). Die Pflichten des Herstellers bleiben davon unberührt.");
            builder.CloseElement();
        }

        builder.AddMarkupContent(174, $"<p class=\"hinweis\" {Scope}>Es werden keine Tonaufnahmen gespeichert. Gespeichert werden die erfassten Angaben und der Gesprächsverlauf als Text.</p>");

        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "formular");
        builder.AddAttribute(177, Scope);

        builder.OpenElement(178, "label");
        builder.AddAttribute(179, Scope);
        builder.AddContent(180, "Hinweis zu Beginn jedes Anrufs (leer = kein Hinweis) ");
        builder.OpenElement(181, "textarea");
        builder.AddAttribute(182, "rows", "3");
        builder.AddAttribute(183, "value", BindConverter.FormatValue(datenschutzhinweis));
        // The binder assigns the typed text to datenschutzhinweis on change;
        // SetUpdatesAttributeName tells the renderer that this event updates the value attribute.
        builder.AddAttribute(184, "onchange", EventCallback.Factory.CreateBinder(this, wert => datenschutzhinweis = wert, datenschutzhinweis));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(185, Scope);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(187, "label");
        builder.AddAttribute(188, Scope);
        builder.AddContent(189, "Gesprächsverlauf löschen nach (Tage ab „erledigt“; die Angaben des Vorgangs bleiben erhalten) ");
        builder.OpenElement(190, "input");
        builder.AddAttribute(191, "type", "number");
        // The browser limits match the range DatenschutzSpeichernAsync enforces, which checks the
        // same bounds again because these attributes do not stop an out-of-range value from being
        // bound.
        builder.AddAttribute(192, "min", "1");
        builder.AddAttribute(193, "max", "3650");
        builder.AddAttribute(194, "value", BindConverter.FormatValue(aufbewahrungTage, CultureInfo.InvariantCulture));
        builder.AddAttribute(195, "onchange", EventCallback.Factory.CreateBinder(this, (int wert) => aufbewahrungTage = wert, aufbewahrungTage, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(196, Scope);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        Meldung(builder, 197, datenschutzMeldung, datenschutzOk);

        builder.OpenElement(201, "button");
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DatenschutzSpeichernAsync));
        builder.AddAttribute(203, Scope);
        builder.AddContent(204, "Speichern");
        builder.CloseElement();

        builder.OpenElement(206, "button");
        builder.AddAttribute(207, "class", "zweitrangig");
        builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StandardhinweisEinsetzen));
        builder.AddAttribute(209, Scope);
        builder.AddContent(210, "Standardtext einsetzen");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows a read-only status table built from the configuration, followed by a collapsible form
    /// that edits the protected access values through GeschuetzteZugaenge.
    /// </summary>
    private void ZugangsdatenBereich(RenderTreeBuilder builder)
    {
        builder.OpenElement(211, "section");
        builder.AddAttribute(212, "class", "karte");
        builder.AddAttribute(213, Scope);
        builder.AddMarkupContent(214, $"<h2 {Scope}>Zugänge und Status</h2>");

        builder.OpenElement(215, "table");
        builder.AddAttribute(216, "class", "einstellungen");
        builder.AddAttribute(217, Scope);
        // For secret entries the table reports only whether a value is present, using
        // IsNullOrWhiteSpace, and never the value itself.
        Zeile(builder, 220, "Anthropic API-Key",
            string.IsNullOrWhiteSpace(Konfiguration["Anthropic:ApiKey"]) ? "fehlt" : "hinterlegt");
        Zeile(builder, 230, "Claude-Modell",
            $"{Konfiguration["Anthropic:Model"]} (Effort {Konfiguration["Anthropic:Effort"]})");
        Zeile(builder, 240, "Azure Speech",
            (string.IsNullOrWhiteSpace(Konfiguration["AzureSpeech:Key"]) ? "Key fehlt" : "Key hinterlegt")
            + ", Region " + (Konfiguration["AzureSpeech:Region"] ?? "fehlt"));
        Zeile(builder, 250, "Telefonie (Twilio)",
            (string.IsNullOrWhiteSpace(Konfiguration["Twilio:AuthToken"]) ? "Zugangsdaten fehlen" : "Zugangsdaten hinterlegt")
            + ", Nummer " + (Konfiguration["Twilio:Rufnummer"] ?? "fehlt"));
        Zeile(builder, 260, $"CRM ({Crm.Name})",
            Crm.IstKonfiguriert ? "Schlüssel hinterlegt" : "nicht eingerichtet (HubSpot:AccessToken fehlt)");

        builder.OpenElement(270, "tr");
        builder.AddAttribute(271, Scope);
        builder.AddMarkupContent(272, $"<th {Scope}>E-Mail-Versand</th>");
        builder.OpenElement(273, "td");
        builder.AddAttribute(274, Scope);
        // When mail is configured, a test button is rendered and its result appears in the same
        // cell; otherwise the mail service's own hint text is shown.
        if (Email.IstKonfiguriert)
        {
            builder.AddContent(275, $"eingerichtet ({Konfiguration["Email:SmtpHost"]}) ");
            builder.OpenElement(276, "button");
            builder.AddAttribute(277, "class", "klein");
            builder.AddAttribute(278, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestmailAsync));
            builder.AddAttribute(279, "disabled", testmailLaeuft);
            builder.AddAttribute(280, Scope);
            builder.AddContent(281, "Testmail senden");
            builder.CloseElement();
        }
        else
        {
            builder.AddContent(282, Email.Hinweis);
        }

        Meldung(builder, 283, testmailMeldung, testmailOk);
        builder.CloseElement();
        builder.CloseElement();

        // Shows the file path that DatenbankOptionen derives from the configured path, so the
        // displayed location matches how the path is resolved rather than the raw setting.
        Zeile(builder, 290, "Datenbank", new DatenbankOptionen { Pfad = Konfiguration["Datenbank:Pfad"] }.DateiPfad);
        Zeile(builder, 300, "Log-Dateien", App.LogVerzeichnis);
        Zeile(builder, 310, "Version", typeof(App).Assembly.GetName().Version);
        builder.CloseElement();

        builder.OpenElement(320, "details");
        builder.AddAttribute(321, "class", "zugaenge");
        builder.AddAttribute(322, Scope);
        builder.AddMarkupContent(323, $"<summary {Scope}>Zugangsdaten bearbeiten</summary>");
        builder.OpenElement(324, "p");
        builder.AddAttribute(325, "class", "hinweis");
        builder.AddAttribute(326, Scope);
        builder.AddContent(327, $"Gespeichert in {Zugaenge.Pfad}, verschlüsselt mit Windows (nur Ihr Windows-Benutzer auf diesem PC kann sie lesen). Geheime Werte werden nie angezeigt: Feld leer lassen = unverändert.");
        builder.CloseElement();

        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "formular");
        builder.AddAttribute(332, Scope);
        // One label per known access entry. Secret entries get a password field with a placeholder
        // that only says whether a value is configured, while other entries get a plain text
        // field.
        foreach (var (schluessel, bezeichnung, geheim) in GeschuetzteZugaenge.Bekannte)
        {
            builder.OpenElement(340, "label");
            builder.AddAttribute(341, Scope);
            builder.AddContent(342, bezeichnung);
            if (geheim)
            {
                builder.OpenElement(343, "span");
                builder.AddAttribute(344, "class", "zeile");
                builder.AddAttribute(345, Scope);
                builder.OpenElement(346, "input");
                builder.AddAttribute(347, "type", "password");
                builder.AddAttribute(348, "autocomplete", "off");
                builder.AddAttribute(349, "placeholder",
                    string.IsNullOrWhiteSpace(Konfiguration[schluessel]) ? "fehlt" : "hinterlegt – leer lassen = unverändert");
                // The indexer throws for a missing key; it is safe only because eingaben is built
                // from the same Bekannte list in ZugaengeEinlesen.
                builder.AddAttribute(350, "value", BindConverter.FormatValue(eingaben[schluessel]));
                builder.AddAttribute(351, "onchange", EventCallback.Factory.CreateBinder(this, wert => eingaben[schluessel] = wert, eingaben[schluessel]));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(352, Scope);
                builder.CloseElement();
                // The remove button appears only for keys actually present in the protected store,
                // not for values that come from other configuration sources.
                if (gespeichert.ContainsKey(schluessel))
                {
                    builder.OpenElement(353, "button");
                    builder.AddAttribute(354, "class", "zweitrangig klein");
                    // Each foreach iteration has its own schluessel variable, so every button's
                    // lambda removes the key of its own row.
                    builder.AddAttribute(355, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Entfernen(schluessel)));
                    builder.AddAttribute(356, Scope);
                    builder.AddContent(357, "Entfernen");
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(360, "input");
                builder.AddAttribute(361, "value", BindConverter.FormatValue(eingaben[schluessel]));
                builder.AddAttribute(362, "onchange", EventCallback.Factory.CreateBinder(this, wert => eingaben[schluessel] = wert, eingaben[schluessel]));
                builder.SetUpdatesAttributeName("value");
                builder.AddAttribute(363, Scope);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();

        Meldung(builder, 370, zugaengeMeldung, zugaengeOk);

        builder.OpenElement(380, "button");
        builder.AddAttribute(381, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ZugaengeSpeichern));
        builder.AddAttribute(382, Scope);
        builder.AddContent(383, "Zugangsdaten speichern");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a labelled text input bound two-way through the setzen callback. It uses sequence
    /// numbers sequenz to sequenz+7, so callers must leave a gap of at least eight between bases.
    /// </summary>
    private void Eingabefeld(RenderTreeBuilder builder, int sequenz, string beschriftung, string? platzhalter, string wert, Action<string> setzen)
    {
        builder.OpenElement(sequenz, "label");
        builder.AddAttribute(sequenz + 1, Scope);
        builder.AddContent(sequenz + 2, beschriftung);
        builder.OpenElement(sequenz + 3, "input");
        if (platzhalter is not null)
        {
            builder.AddAttribute(sequenz + 4, "placeholder", platzhalter);
        }

        builder.AddAttribute(sequenz + 5, "value", BindConverter.FormatValue(wert));
        // The binder passes the changed text to setzen, which assigns one of the page's fields;
        // the field is then read again as wert on the next render.
        builder.AddAttribute(sequenz + 6, "onchange", EventCallback.Factory.CreateBinder(this, setzen, wert));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(sequenz + 7, Scope);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a labelled dropdown whose change event runs GestaltungAendern with the given
    /// property update. It uses sequenz to sequenz+6, and each option is a separate RenderFragment.
    /// </summary>
    private void Auswahl(RenderTreeBuilder builder, int sequenz, string beschriftung,
        Func<Gespraechsgestaltung, string?, Gespraechsgestaltung> aendern, IEnumerable<RenderFragment> optionen)
    {
        builder.OpenElement(sequenz, "label");
        builder.AddAttribute(sequenz + 1, Scope);
        builder.AddContent(sequenz + 2, beschriftung);
        builder.OpenElement(sequenz + 3, "select");
        // The lambda captures aendern, so each dropdown updates only its own property of the
        // conversation settings.
        builder.AddAttribute(sequenz + 4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => GestaltungAendern(e, aendern)));
        builder.AddAttribute(sequenz + 5, Scope);
        foreach (var option in optionen)
        {
            // All options share one sequence number, which is valid because each option fragment
            // is added in the same loop position.
            builder.AddContent(sequenz + 6, option);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders one table row with a heading and a value; a null value produces an empty cell. It
    /// uses sequenz to sequenz+7, so the callers space their bases by ten.
    /// </summary>
    private static void Zeile(RenderTreeBuilder builder, int sequenz, string titel, object? wert)
    {
        builder.OpenElement(sequenz, "tr");
        builder.AddAttribute(sequenz + 1, Scope);
        builder.OpenElement(sequenz + 2, "th");
        builder.AddAttribute(sequenz + 3, Scope);
        builder.AddContent(sequenz + 4, titel);
        builder.CloseElement();
        builder.OpenElement(sequenz + 5, "td");
        builder.AddAttribute(sequenz + 6, Scope);
        builder.AddContent(sequenz + 7, wert);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Returns without output for a null text; otherwise the ok flag chooses between the info and
    /// error class.
    /// </summary>
    private static void Meldung(RenderTreeBuilder builder, int sequenz, string? text, bool ok)
    {
        if (text is null)
        {
            return;
        }

        builder.OpenElement(sequenz, "div");
        builder.AddAttribute(sequenz + 1, "class", "meldung " + (ok ? "info" : "fehler"));
        builder.AddAttribute(sequenz + 2, Scope);
        builder.AddContent(sequenz + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// The synchronous part runs before the first render, so all fields and eingaben are filled
    /// before BuildRenderTree indexes them; only the voice list can arrive later.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Must run before the first render because the access form reads eingaben by key, and the
        // initial empty dictionary would throw.
        ZugaengeEinlesen();
        name = Betrieb.Name;
        gewerke = Betrieb.Gewerke;
        oeffnungszeiten = Betrieb.Oeffnungszeiten ?? "";
        telefon = Betrieb.Telefonnummer ?? "";
        notdienst = Betrieb.NotdienstNummer ?? "";
        empfaenger = Konfiguration["Email:Empfaenger"] ?? "";
        stimme = Sprachdienst.Stimme;
        datenschutzhinweis = Betrieb.Datenschutzhinweis ?? "";
        aufbewahrungTage = AuftragsEinstellungen.VerlaufAufbewahrungTage;
        // The voice list is requested only from a configured service, and a failure is only
        // logged, so the page still opens with just the current voice in the dropdown.
        if (Sprachdienst.IstKonfiguriert)
        {
            try { stimmen = await Sprachdienst.StimmenAsync(); }
            catch (Exception ex) { Logger.LogWarning(ex, "Stimmenliste konnte nicht geladen werden"); }
        }
    }

    /// <summary>
    /// Collects every validation error first and shows them joined in one message. It then persists
    /// all six values in one call and copies them into Betrieb only after that call succeeds.
    /// </summary>
    private void Speichern()
    {
        meldung = null;
        var fehler = new List<string>();
        if (string.IsNullOrWhiteSpace(name))
        {
            fehler.Add("Der Name des Betriebs darf nicht leer sein.");
        }

        // A null result means the number could not be converted. An empty field is allowed and is
        // saved as an empty string, while a filled but unparseable field is an error.
        var notdienstIntl = Rufnummer.International(notdienst);
        if (!string.IsNullOrWhiteSpace(notdienst) && notdienstIntl is null)
        {
            fehler.Add("Die Notdienstnummer ist ungültig. Bitte mit Vorwahl angeben, z. B. 0170 1234567.");
        }

        var telefonIntl = Rufnummer.International(telefon);
        if (!string.IsNullOrWhiteSpace(telefon) && telefonIntl is null)
        {
            fehler.Add("Die Telefonnummer des Betriebs ist ungültig.");
        }

        var adressen = empfaenger.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (adressen.Any(a => !System.Net.Mail.MailAddress.TryCreate(a, out _)))
        {
            fehler.Add("Mindestens eine E-Mail-Adresse ist ungültig.");
        }

        if (fehler.Count > 0)
        {
            meldungOk = false;
            meldung = string.Join(" ", fehler);
            return;
        }

        // On failure the method returns before touching Betrieb, so the running state keeps
        // matching what is stored.
        try
        {
            BenutzerEinstellungen.Speichern(
                ("Betrieb", "Name", name.Trim()),
                ("Betrieb", "Gewerke", gewerke.Trim()),
                ("Betrieb", "Oeffnungszeiten", oeffnungszeiten.Trim()),
                ("Betrieb", "Telefonnummer", telefonIntl ?? ""),
                ("Betrieb", "NotdienstNummer", notdienstIntl ?? ""),
                ("Email", "Empfaenger", string.Join(", ", adressen)));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Einstellungen konnten nicht gespeichert werden");
            meldungOk = false;
            meldung = "Speichern fehlgeschlagen: " + ex.Message;
            return;
        }

        // Whitespace-only opening hours become null in Betrieb, although an empty string was
        // written to the stored settings.
        Betrieb.Name = name.Trim();
        Betrieb.Gewerke = gewerke.Trim();
        Betrieb.Oeffnungszeiten = string.IsNullOrWhiteSpace(oeffnungszeiten) ? null : oeffnungszeiten.Trim();
        Betrieb.Telefonnummer = telefonIntl;
        Betrieb.NotdienstNummer = notdienstIntl;
        // The fields are replaced with the normalized numbers so the form shows the stored format
        // after saving.
        telefon = telefonIntl ?? "";
        notdienst = notdienstIntl ?? "";
        meldungOk = true;
        // Checks the field after it was replaced by the normalized value, so an empty or cleared
        // emergency number produces the warning text.
        meldung = string.IsNullOrWhiteSpace(notdienst)
            ? "Gespeichert. Ohne Notdienstnummer werden Notfälle an die Testnummer durchgestellt (oder es wird aufgelegt)."
            : "Gespeichert.";
    }

    /// <summary>
    /// Reloads the set of stored keys and rebuilds every input value. As a result, secret fields
    /// are emptied again and non-secret fields show the current configuration.
    /// </summary>
    private void ZugaengeEinlesen()
    {
        try
        {
            gespeichert = Zugaenge.Laden();
        }
        catch (Exception ex)
        {
            // Only the exception's type name is logged, not its message or the exception object.
            Logger.LogWarning("Geschützte Zugänge nicht lesbar ({Fehlertyp})", ex.GetType().Name);
            gespeichert = new Dictionary<string, string>();
        }

        // Built from the same Bekannte list that the render loop iterates, which guarantees that
        // every key the form reads exists in the dictionary.
        eingaben = Infrastructure.Sicherheit.GeschuetzteZugaenge.Bekannte.ToDictionary(
            b => b.Key,
            b => b.Geheim ? "" : Konfiguration[b.Key] ?? "");
    }

    /// <summary>
    /// Non-secret entries are always sent, even when empty. Secret entries are sent only when
    /// something was typed, so a blank secret field leaves the stored secret as it is.
    /// </summary>
    private void ZugaengeSpeichern()
    {
        var aenderungen = Infrastructure.Sicherheit.GeschuetzteZugaenge.Bekannte
            .Where(b => !b.Geheim || !string.IsNullOrWhiteSpace(eingaben[b.Key]))
            .Select(b => new KeyValuePair<string, string>(b.Key, eingaben[b.Key]))
            .ToList();
        Uebernehmen(aenderungen);
    }

    /// <summary>
    /// Sends the key with a null value as a single change, which Zugaenge.Aendern receives as a
    /// request to remove that key.
    /// </summary>
    private void Entfernen(string schluessel) =>
        Uebernehmen([new KeyValuePair<string, string>(schluessel, null!)]);

    /// <summary>
    /// Writes the changes, then reloads the configuration through IConfigurationRoot so that
    /// configuration reads pick up the new values. Any exception, including a failed cast, is
    /// caught, logged by type name and shown as a generic failure.
    /// </summary>
    private void Uebernehmen(List<KeyValuePair<string, string>> aenderungen)
    {
        zugaengeMeldung = null;
        try
        {
            Zugaenge.Aendern(aenderungen);
            ((IConfigurationRoot)Konfiguration).Reload();
        }
        catch (Exception ex)
        {
            Logger.LogError("Zugänge konnten nicht gespeichert werden ({Fehlertyp})", ex.GetType().Name);
            zugaengeOk = false;
            zugaengeMeldung = "Speichern fehlgeschlagen.";
            return;
        }

        // Runs only after success, clearing the typed secrets and refreshing which keys have a
        // remove button.
        ZugaengeEinlesen();
        zugaengeOk = true;
        zugaengeMeldung = "Gespeichert. E-Mail-Zugang gilt sofort; Änderungen an Claude, Azure, Twilio und HubSpot nach einem Neustart der App.";
    }

    /// <summary>
    /// Ignores non-string or blank values. Otherwise it stores the voice immediately, without the
    /// Speichern button, and updates the field and the speech service only when that write
    /// succeeds.
    /// </summary>
    private void StimmeGeaendert(ChangeEventArgs e)
    {
        if (e.Value is not string wert || string.IsNullOrWhiteSpace(wert))
        {
            return;
        }

        if (SofortSpeichern("AzureSpeech", "Stimme", wert))
        {
            stimme = wert;
            Sprachdienst.Stimme = wert;
        }
    }

    /// <summary>
    /// Persists one setting and reports the result through the company card's shared message. The
    /// return value tells the caller whether to apply the value in memory.
    /// </summary>
    private bool SofortSpeichern(string abschnitt, string schluessel, string wert)
    {
        try
        {
            BenutzerEinstellungen.Speichern(abschnitt, schluessel, wert);
            meldungOk = true;
            meldung = "Auswahl gespeichert.";
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Einstellung konnte nicht gespeichert werden");
            meldungOk = false;
            meldung = "Speichern fehlgeschlagen: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Only fills the text field; the hint is stored and applied after the privacy save button is
    /// pressed.
    /// </summary>
    private void StandardhinweisEinsetzen() =>
        datenschutzhinweis = "Ihr Anruf wird von einem KI-Assistenten entgegengenommen; Ihre Angaben werden zur Bearbeitung Ihres Anliegens schriftlich festgehalten.";

    /// <summary>
    /// Builds the new setting from the current Betrieb.Gestaltung and the selected value. It stores
    /// all five properties every time, not just the changed one, and replaces Betrieb.Gestaltung
    /// only if that write succeeds.
    /// </summary>
    private void GestaltungAendern(ChangeEventArgs e, Func<Gespraechsgestaltung, string?, Gespraechsgestaltung> aendern)
    {
        gestaltungMeldung = null;
        // A null event value is passed on as null, leaving its handling to the update function and
        // Gespraechsgestaltung.Wert.
        var neu = aendern(Betrieb.Gestaltung, e.Value?.ToString());
        try
        {
            // The enum names are stored as their ToString text, which matches the option values
            // the dropdowns render.
            BenutzerEinstellungen.Speichern(
                ("Gespraechsgestaltung", "Stil", neu.Stil.ToString()),
                ("Gespraechsgestaltung", "Antwortlaenge", neu.Antwortlaenge.ToString()),
                ("Gespraechsgestaltung", "Anrede", neu.Anrede.ToString()),
                ("Gespraechsgestaltung", "Begruessung", neu.Begruessung.ToString()),
                ("Gespraechsgestaltung", "Verabschiedung", neu.Verabschiedung.ToString()));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Gesprächsgestaltung konnte nicht gespeichert werden");
            gestaltungMeldung = "Speichern fehlgeschlagen: " + ex.Message;
            return;
        }

        // Replacing the object makes the change visible to the next render and to new
        // conversations; on failure the old object stays in place.
        Betrieb.Gestaltung = neu;
    }

    /// <summary>
    /// Every enum value other than the two named ones is labelled "Standard".
    /// </summary>
    private static string VarianteText(Textvariante v) => v switch
    {
        Textvariante.Herzlich => "herzlich",
        Textvariante.KurzSachlich => "kurz-sachlich",
        _ => "Standard"
    };

    /// <summary>
    /// Returns a fragment rather than writing directly, so the dropdown options can be built before
    /// Auswahl runs. Its sequence numbers belong to the fragment's own region and do not clash with
    /// the page's other numbers.
    /// </summary>
    private static RenderFragment Option(string wert, string text, bool gewaehlt) => builder =>
    {
        builder.OpenElement(350, "option");
        builder.AddAttribute(351, "value", wert);
        builder.AddAttribute(352, "selected", gewaehlt);
        builder.AddAttribute(353, Scope);
        builder.AddContent(354, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Validates the period, then persists the hint and the period together. It updates Betrieb and
    /// AuftragsEinstellungen, and then immediately purges conversation logs that are now past the
    /// period.
    /// </summary>
    private async Task DatenschutzSpeichernAsync()
    {
        datenschutzMeldung = null;
        // Values outside 1 to 3650 stop the save before anything is written. For example, 0 or
        // 4000 only shows the range message.
        if (aufbewahrungTage is < 1 or > 3650)
        {
            datenschutzOk = false;
            datenschutzMeldung = "Bitte eine Frist zwischen 1 und 3650 Tagen angeben.";
            return;
        }

        try
        {
            BenutzerEinstellungen.Speichern(
                ("Betrieb", "Datenschutzhinweis", datenschutzhinweis.Trim()),
                ("Datenschutz", "VerlaufAufbewahrungTage", aufbewahrungTage.ToString()));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Datenschutz-Einstellungen konnten nicht gespeichert werden");
            datenschutzOk = false;
            datenschutzMeldung = "Speichern fehlgeschlagen: " + ex.Message;
            return;
        }

        // The trimmed hint is saved, while a blank hint becomes null in Betrieb, and that null
        // drives the warning in the result message.
        Betrieb.Datenschutzhinweis = string.IsNullOrWhiteSpace(datenschutzhinweis) ? null : datenschutzhinweis.Trim();
        AuftragsEinstellungen.VerlaufAufbewahrungTage = aufbewahrungTage;
        // Runs after AuftragsEinstellungen is updated, so the purge uses the new period; a shorter
        // period can delete logs at once.
        var geloescht = await AuftragsVerwaltung.VerlaeufeBereinigenAsync();
        datenschutzOk = true;
        // For example, with an empty hint and three logs removed, the message is the warning text
        // followed by "3 abgelaufene Gesprächsverläufe wurden gelöscht."; with zero removed the
        // count sentence is left out.
        datenschutzMeldung = (Betrieb.Datenschutzhinweis is null
            ? "Gespeichert. Achtung: Ohne Hinweis erfahren Anrufer nicht, dass ein KI-Assistent ihre Angaben aufnimmt."
            : "Gespeichert. Der Hinweis gilt ab dem nächsten Anruf.")
            + (geloescht > 0 ? $" {geloescht} abgelaufene Gesprächsverläufe wurden gelöscht." : "");
    }

    /// <summary>
    /// Sends a test message built for the current time and shows either the success text or the
    /// exception message in the mail status cell.
    /// </summary>
    private async Task TestmailAsync()
    {
        // Set before the first await, so the render that happens while the send is pending shows
        // the button disabled.
        testmailLaeuft = true;
        testmailMeldung = null;
        try
        {
            var nachricht = Core.Auftraege.AuftragsMail.Testmail(DateTimeOffset.Now);
            await Email.SendenAsync(nachricht);
            testmailOk = true;
            testmailMeldung = "Testmail gesendet. Bitte im Postfach des Empfängers nachsehen (ggf. auch im Spam-Ordner).";
        }
        catch (Exception ex)
        {
            testmailOk = false;
            testmailMeldung = ex.Message;
        }
        finally
        {
            // Reset in finally so the button is enabled again after both success and failure.
            testmailLaeuft = false;
        }
    }
}
