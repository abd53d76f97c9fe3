/*
 * Shows the stored orders as a filterable table with a detail pane where an order awaiting review
 * can be edited, released, saved, reverted, marked done, re-sent or deleted. The loaded orders
 * live in alle, fetched through AuftragsVerwaltung.ListeAsync. Filtering, per-filter counts and
 * conversation badges are computed in memory from alle on each render. Selecting a row stores that
 * same object in auswahl, so the input bindings edit it in place until an action runs on it or
 * VerwerfenAsync replaces it. Actions go through AusfuehrenAsync, which sets a busy flag, turns
 * exceptions into the error banner and reloads the list. The page subscribes to
 * Verwaltung.Geaendert on init, reloads whenever it fires, and unsubscribes in Dispose.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Testmodus;
using Einsatzklar.Core.Vorlagen;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>
/// Vorgaenge: Liste aller erfassten Vorgaenge mit Detailansicht, freigeben, erledigen, loeschen.
/// Nach jeder Aktion wird aus der DB neu geholt.
/// </summary>
[Route("/")]
[Route("/auftraege")]
[Route("/vorgaenge")]
public class Auftraege : ComponentBase, IDisposable
{
    /// <summary>
    /// Konfiguration and Betrieb are read only in OnInitializedAsync, to decide whether the setup
    /// hint appears.
    /// </summary>
    [Inject] private IConfiguration Konfiguration { get; set; } = null!;
    [Inject] private Betrieb Betrieb { get; set; } = null!;
    [Inject] private ILogger<Auftraege> Logger { get; set; } = null!;

    /// <summary>
    /// Verwaltung supplies the list, the per-order actions handed to AusfuehrenAsync, the CRM and
    /// email connector details used in the texts, and the Geaendert event.
    /// </summary>
    [Inject] private AuftragsVerwaltung Verwaltung { get; set; } = null!;

    /// <summary>
    /// The filter buttons, in display order; the first entry is the default view. Only the last
    /// entry has Test set: the other four show only non-test orders, and the last shows only test
    /// orders regardless of status. For example, a test order in ZuPruefen counts under "Test
    /// (Altbestand)" but under neither "Zu prüfen" nor "Alle".
    /// </summary>
    private static readonly Ansicht[] Filter =
    [
        new(AuftragStatus.ZuPruefen, false, "Zu prüfen"),
        new(AuftragStatus.Freigegeben, false, "Freigegeben"),
        new(AuftragStatus.Erledigt, false, "Erledigt"),
        new(null, false, "Alle"),
        new(null, true, "Test (Altbestand)")
    ];

    /// <summary>
    /// Holds every loaded order regardless of filter. It starts empty, so a render that happens
    /// before the first load finishes shows an empty view instead of failing.
    /// </summary>
    private IReadOnlyList<Auftrag> alle = Array.Empty<Auftrag>();
    /// <summary>
    /// Holds the selected order, which is the same instance as a row of alle at selection time.
    /// Unsaved edits can therefore show in its list row as well.
    /// </summary>
    private Auftrag? auswahl;
    private Ansicht filter = Filter[0];
    /// <summary>
    /// Holds the processing mode of the selected order, fetched in Auswaehlen; until a row is
    /// chosen it is EmailUndCrm. It sets the release button label and the mode text. It also
    /// decides whether the re-send buttons and the CRM and email status texts treat CRM or email as
    /// planned.
    /// </summary>
    private Weiterverarbeitung weiter = Weiterverarbeitung.EmailUndCrm;
    /// <summary>
    /// True while an action runs. It disables the action buttons and the edit fieldset, so a second
    /// click cannot start another action on the same order.
    /// </summary>
    private bool beschaeftigt;
    /// <summary>
    /// Marks the first step of the two-step delete. It is reset when another row is selected and
    /// after LoeschenAsync.
    /// </summary>
    private bool loeschenBestaetigen;
    /// <summary>
    /// Holds the error banner text; null hides the banner.
    /// </summary>
    private string? fehler;
    private bool assistentHinweis;

    /// <summary>
    /// Builds a new filtered list on every read. BuildRenderTree reads it twice per render: once
    /// for the empty check and once for the rows.
    /// </summary>
    private IReadOnlyList<Auftrag> Sichtbar => alle.Where(filter.Zeigt).ToList();

    /// <summary>
    /// Gives the count shown on a filter button. It applies the view's own predicate to every
    /// loaded order, so the number does not depend on which filter is active.
    /// </summary>
    private int Anzahl(Ansicht ansicht) => alle.Count(ansicht.Zeigt);

    /// <summary>Zu wie vielen Anliegen eines Gespraechs dieser Vorgang gehoert.
    /// Fuer einen gewoehnlichen Anruf ist das 1, dann erscheint kein Kennzeichen.</summary>
    private int ImGespraech(Auftrag a) => alle.Count(x => x.GespraechId == a.GespraechId);

    /// <summary>
    /// EmailUndCrm, and any value not listed here, fall back to "E-Mail und CRM".
    /// </summary>
    private static string WeiterText(Weiterverarbeitung w) => w switch
    {
        Weiterverarbeitung.NurSpeichern => "nur speichern (keine E-Mail, kein CRM)",
        Weiterverarbeitung.Email => "nur E-Mail",
        Weiterverarbeitung.Crm => "nur CRM",
        _ => "E-Mail und CRM"
    };

    /// <summary>
    /// Builds the page by hand. Each builder call carries a constant sequence number that increases
    /// in code order, and the diff relies on this. Inside loops the numbers repeat for every item
    /// by design, so a new element needs its own fresh number, not a per-item one.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1>Vorgänge</h1>");
        // Shows the setup hint with a dismiss button; HinweisAusblenden hides it and tries to
        // store that choice.
        if (assistentHinweis)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "meldung info");
            builder.AddMarkupContent(3, "Der Betrieb ist noch nicht eingerichtet. Der <a href=\"einrichtung\">Einrichtungsassistent</a> führt in zehn Schritten durch alle Bereiche; jeder Schritt ist freiwillig und lässt sich überspringen. ");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "aktionen");
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "zweitrangig");
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HinweisAusblenden));
            builder.AddContent(9, "Hinweis ausblenden");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(10, "p");
        builder.AddMarkupContent(11, "Die KI legt jeden Vorgang als <strong>zu prüfen</strong> ab. Erst nach Ihrer <strong>Freigabe</strong> geht er weiter, je nach Aufgabe ins CRM (");
        // The CRM name goes in as text content, so it is encoded, unlike the markup strings around
        // it.
        builder.AddContent(12, Verwaltung.Crm.Name);
        builder.AddMarkupContent(13, ") und/oder per E-Mail an den Betrieb; bei „nur speichern“ geht nichts hinaus. Mehrere Anliegen aus einem Gespräch stehen untereinander und sind mit „Anliegen 1/2“ usw. gekennzeichnet.");
        builder.CloseElement();

        // The CRM and email connectors may each supply a notice, shown as an info banner.
        if (Verwaltung.Crm.Hinweis is { } crmHinweis)
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "meldung info");
            builder.AddContent(16, crmHinweis);
            builder.CloseElement();
        }
        // Email may be null; the ?. then behaves as if there is no notice.
        if (Verwaltung.Email?.Hinweis is { } emailHinweis)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "meldung info");
            builder.AddContent(19, emailHinweis);
            builder.CloseElement();
        }
        if (fehler is not null)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "meldung fehler");
            builder.AddContent(22, fehler);
            builder.CloseElement();
        }

        // Renders one button per Ansicht. The class ends up as, for example, "aktiv " for the
        // active normal filter or " test" for the inactive test view.
        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "filter");
        foreach (var ansicht in Filter)
        {
            builder.OpenElement(25, "button");
            builder.AddAttribute(26, "class", (filter == ansicht ? "aktiv" : "") + " " + (ansicht.Test ? "test" : ""));
            // The foreach variable is fresh on each iteration, so each lambda filters by its own
            // Ansicht.
            builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FilternAsync(ansicht)));
            builder.AddContent(28, ansicht.Text);
            builder.AddContent(29, " (");
            builder.AddContent(30, Anzahl(ansicht));
            builder.AddContent(31, ")");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "seite");
        builder.OpenElement(34, "section");
        builder.AddAttribute(35, "class", "liste-bereich");
        // The same message covers both an empty load and a filter that matches nothing.
        if (Sichtbar.Count == 0)
        {
            builder.AddMarkupContent(36, "<p class=\"hinweis\">Keine Vorgänge in dieser Ansicht.</p>");
        }
        else
        {
            builder.OpenElement(37, "table");
            builder.AddAttribute(38, "class", "liste");
            builder.AddMarkupContent(39, "<tr><th>Eingang</th><th>Kunde</th><th>Anliegen</th><th>Dringlichkeit</th><th>Status</th></tr>");
            foreach (var zeile in Sichtbar)
            {
                builder.OpenElement(40, "tr");
                // The highlight compares Id rather than the instance, so it still matches when
                // reloaded rows are different objects.
                builder.AddAttribute(41, "class", "klickbar " + (auswahl?.Id == zeile.Id ? "gewaehlt" : ""));
                builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Auswaehlen(zeile)));

                builder.OpenElement(43, "td");
                // The list shows day and month only; the detail pane adds the year.
                builder.AddContent(44, zeile.ErstelltAm.ToString("dd.MM. HH:mm"));
                builder.CloseElement();

                builder.OpenElement(45, "td");
                builder.AddContent(46, zeile.Kunde.Name);
                builder.CloseElement();

                builder.OpenElement(47, "td");
                // Kurz passes texts of up to 60 characters unchanged and cuts longer ones to 57
                // plus an ellipsis, so 80 characters become 58.
                builder.AddContent(48, Kurz(zeile.Anliegen));
                // The badge appears only when several orders share a conversation; for example,
                // the second of three gets "Anliegen 2/3". The total counts across alle, not only
                // the visible rows.
                if (ImGespraech(zeile) > 1)
                {
                    builder.OpenElement(49, "span");
                    builder.AddAttribute(50, "class", "abzeichen");
                    builder.AddAttribute(51, "title", "Mehrere Anliegen aus einem Gespräch");
                    builder.AddContent(52, "Anliegen ");
                    builder.AddContent(53, zeile.Reihenfolge);
                    builder.AddContent(54, "/");
                    builder.AddContent(55, ImGespraech(zeile));
                    builder.CloseElement();
                }
                // Only an explicit true shows the badge; false, or null if the property is
                // nullable, shows none.
                if (zeile.Unvollstaendig == true)
                {
                    builder.AddMarkupContent(56, "<span class=\"abzeichen test\" title=\"Pflichtangaben fehlen\">unvollständig</span>");
                }
                builder.CloseElement();

                builder.OpenElement(57, "td");
                // Non-emergencies get an empty class.
                builder.AddAttribute(58, "class", zeile.Dringlichkeit == Dringlichkeit.Notfall ? "notfall" : "");
                builder.AddContent(59, zeile.Dringlichkeit);
                builder.CloseElement();

                builder.OpenElement(60, "td");
                builder.AddContent(61, StatusText(zeile));
                if (zeile.IstTest)
                {
                    builder.AddMarkupContent(62, "<span class=\"abzeichen test\">Test</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        if (auswahl is { } auftrag)
        {
            // Only non-test orders awaiting review are editable. This flag gates the fieldset and
            // the release, save and revert buttons.
            bool bearbeitbar = auftrag.Status == AuftragStatus.ZuPruefen && !auftrag.IstTest;

            builder.OpenElement(63, "section");
            builder.AddAttribute(64, "class", "detail");

            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "kopf");
            builder.OpenElement(67, "h2");
            builder.AddContent(68, auftrag.Kunde.Name);
            builder.CloseElement();
            builder.OpenElement(69, "span");
            // The CSS class comes from the lower-cased status name, so Freigegeben gives
            // "abzeichen freigegeben".
            builder.AddAttribute(70, "class", "abzeichen " + auftrag.Status.ToString().ToLowerInvariant());
            builder.AddContent(71, StatusText(auftrag));
            builder.CloseElement();
            if (auftrag.IstTest)
            {
                builder.AddMarkupContent(72, "<span class=\"abzeichen test\">Test</span>");
            }
            builder.CloseElement();

            if (auftrag.IstTest)
            {
                builder.AddMarkupContent(73, "<div class=\"meldung info\">Historischer Testvorgang aus Test-Chat oder Sprachtest (vor Version 0.9.0): Er bleibt unverändert zum Nachlesen erhalten und wird nie freigegeben, gemailt oder ins CRM übertragen. Neue Testvorgänge stehen unter <a href=\"testvorgaenge\">Testvorgänge</a>.</div>");
            }

            builder.OpenElement(74, "p");
            builder.AddAttribute(75, "class", "hinweis");
            builder.AddContent(76, "Eingang ");
            builder.AddContent(77, auftrag.ErstelltAm.ToString("dd.MM.yyyy HH:mm"));
            builder.AddContent(78, " über ");
            builder.AddContent(79, KanalText(auftrag.Kanal));
            // The release and completion times appear only once they are set.
            if (auftrag.FreigegebenAm is { } freigegeben)
            {
                builder.AddContent(80, " · freigegeben ");
                builder.AddContent(81, freigegeben.ToString("dd.MM.yyyy HH:mm"));
            }
            if (auftrag.ErledigtAm is { } erledigt)
            {
                builder.AddContent(82, " · erledigt ");
                builder.AddContent(83, erledigt.ToString("dd.MM.yyyy HH:mm"));
            }
            builder.CloseElement();

            builder.OpenElement(84, "fieldset");
            // Blazor omits a false boolean attribute. The fieldset, and every input in it, is
            // therefore enabled only for an editable order while no action runs.
            builder.AddAttribute(85, "disabled", !bearbeitbar || beschaeftigt);

            builder.OpenElement(86, "label");
            builder.AddContent(87, "Name ");
            builder.OpenElement(88, "input");
            builder.AddAttribute(89, "value", BindConverter.FormatValue(auftrag.Kunde.Name));
            // Follows the @bind pattern: the binder writes the changed text straight into the
            // selected order object. SetUpdatesAttributeName tells the renderer that the browser
            // updates value itself. The change stays in that object until an action runs on it or
            // VerwerfenAsync replaces it.
            builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Kunde.Name = wert, auftrag.Kunde.Name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(91, "label");
            builder.AddContent(92, "Rückrufnummer ");
            builder.OpenElement(93, "input");
            builder.AddAttribute(94, "value", BindConverter.FormatValue(auftrag.Kunde.Telefonnummer));
            builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Kunde.Telefonnummer = wert, auftrag.Kunde.Telefonnummer));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(96, "label");
            builder.AddContent(97, "E-Mail ");
            builder.OpenElement(98, "input");
            builder.AddAttribute(99, "value", BindConverter.FormatValue(auftrag.Kunde.Email));
            builder.AddAttribute(100, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Kunde.Email = wert, auftrag.Kunde.Email));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(101, "label");
            builder.AddContent(102, "Einsatzadresse ");
            builder.OpenElement(103, "input");
            builder.AddAttribute(104, "value", BindConverter.FormatValue(auftrag.Einsatzadresse));
            builder.AddAttribute(105, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Einsatzadresse = wert, auftrag.Einsatzadresse));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(106, "label");
            builder.AddContent(107, "Anliegen ");
            builder.OpenElement(108, "input");
            builder.AddAttribute(109, "value", BindConverter.FormatValue(auftrag.Anliegen));
            builder.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Anliegen = wert, auftrag.Anliegen));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(111, "label");
            builder.AddContent(112, "Gewerk ");
            builder.OpenElement(113, "input");
            builder.AddAttribute(114, "value", BindConverter.FormatValue(auftrag.Gewerk));
            builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Gewerk = wert, auftrag.Gewerk));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(116, "label");
            builder.AddContent(117, "Dringlichkeit ");
            builder.OpenElement(118, "select");
            builder.AddAttribute(119, "value", BindConverter.FormatValue(auftrag.Dringlichkeit));
            // The enum binder parses the chosen option's value back into a Dringlichkeit.
            builder.AddAttribute(120, "onchange", EventCallback.Factory.CreateBinder<Dringlichkeit>(this, wert => auftrag.Dringlichkeit = wert, auftrag.Dringlichkeit));
            builder.SetUpdatesAttributeName("value");
            // The options cover every Dringlichkeit value, each using its name as both value and
            // label, which is what the binder parses back.
            foreach (var stufe in Enum.GetValues<Dringlichkeit>())
            {
                builder.OpenElement(121, "option");
                builder.AddAttribute(122, "value", stufe);
                builder.AddContent(123, stufe);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(124, "label");
            builder.AddContent(125, "Erreichbarkeit ");
            builder.OpenElement(126, "input");
            builder.AddAttribute(127, "value", BindConverter.FormatValue(auftrag.Rueckrufwunsch));
            builder.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Rueckrufwunsch = wert, auftrag.Rueckrufwunsch));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(129, "label");
            builder.AddContent(130, "Notiz für den Betrieb ");
            builder.OpenElement(131, "textarea");
            builder.AddAttribute(132, "rows", "5");
            builder.AddAttribute(133, "value", BindConverter.FormatValue(auftrag.Zusammenfassung));
            builder.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, (string wert) => auftrag.Zusammenfassung = wert, auftrag.Zusammenfassung));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // This warning also shows for non-editable orders, and it does not hide the release
            // button.
            if (auftrag.Unvollstaendig == true)
            {
                builder.AddMarkupContent(135, "<div class=\"meldung fehler\">Pflichtangaben fehlen. Bitte vor der Freigabe beim Kunden klären (siehe Notiz).</div>");
            }

            if (auftrag.Aufgabe is { } aufgabe)
            {
                // The count is computed once and used for both the check and the text.
                int imGespraech = ImGespraech(auftrag);
                builder.OpenElement(136, "p");
                builder.AddAttribute(137, "class", "hinweis");
                builder.AddContent(138, "Aufgabe: ");
                builder.AddContent(139, aufgabe);
                if (imGespraech > 1)
                {
                    builder.AddContent(140, " · Anliegen ");
                    builder.AddContent(141, auftrag.Reihenfolge);
                    builder.AddContent(142, " von ");
                    builder.AddContent(143, imGespraech);
                    builder.AddContent(144, " aus demselben Gespräch");
                }
                builder.CloseElement();
            }

            // The mode text is hidden for test orders, as is the CRM and email status further
            // down.
            if (!auftrag.IstTest)
            {
                builder.OpenElement(145, "p");
                builder.AddAttribute(146, "class", "hinweis");
                builder.AddContent(147, "Weiterverarbeitung nach der Freigabe: ");
                builder.AddContent(148, WeiterText(weiter));
                builder.CloseElement();
            }

            if (auftrag.Felder.Count > 0)
            {
                builder.OpenElement(149, "details");
                builder.AddAttribute(150, "class", "felder");
                builder.OpenElement(151, "summary");
                builder.AddContent(152, "Erfasste Angaben (");
                // Counts filled fields against all fields; six fields with four values give "(4
                // von 6)".
                builder.AddContent(153, auftrag.Felder.Count(f => f.Wert is not null));
                builder.AddContent(154, " von ");
                builder.AddContent(155, auftrag.Felder.Count);
                builder.AddContent(156, ")");
                builder.CloseElement();
                builder.OpenElement(157, "table");
                foreach (var feld in auftrag.Felder)
                {
                    builder.OpenElement(158, "tr");
                    builder.OpenElement(159, "th");
                    builder.AddContent(160, feld.Bezeichnung);
                    builder.CloseElement();
                    builder.OpenElement(161, "td");
                    // A null value shows a dash, while an empty string shows as blank.
                    builder.AddContent(162, feld.Wert ?? "–");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!auftrag.IstTest)
            {
                builder.OpenElement(163, "p");
                builder.AddAttribute(164, "class", "crm");
                builder.AddContent(165, CrmText(auftrag));
                builder.AddMarkupContent(166, "<br>");
                builder.AddContent(167, EmailText(auftrag));
                builder.CloseElement();
            }

            // A stored transcript takes precedence. The deletion note appears only when the
            // transcript is null and a deletion date is set; with neither, nothing is shown.
            if (auftrag.Gespraechsverlauf is { } verlauf)
            {
                builder.OpenElement(168, "details");
                builder.AddAttribute(169, "class", "verlauf");
                builder.AddMarkupContent(170, "<summary>Gesprächsverlauf anzeigen</summary>");
                builder.OpenElement(171, "pre");
                builder.AddContent(172, verlauf);
                builder.CloseElement();
                builder.CloseElement();
            }
            else if (auftrag.VerlaufGeloeschtAm is { } geloescht)
            {
                builder.OpenElement(173, "p");
                builder.AddAttribute(174, "class", "hinweis");
                builder.AddContent(175, "Gesprächsverlauf am ");
                builder.AddContent(176, geloescht.ToString("dd.MM.yyyy"));
                builder.AddContent(177, " nach Ablauf der Aufbewahrungsfrist gelöscht.");
                builder.CloseElement();
            }

            builder.OpenElement(178, "div");
            builder.AddAttribute(179, "class", "aktionen");
            // The label depends on the selected order's processing mode; with NurSpeichern it says
            // nothing is passed on.
            if (bearbeitbar && !auftrag.IstTest)
            {
                builder.OpenElement(180, "button");
                // Verwaltung method groups go to AusfuehrenAsync, which supplies the selected
                // order and a token.
                builder.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AusfuehrenAsync(Verwaltung.FreigebenAsync)));
                builder.AddAttribute(182, "disabled", beschaeftigt);
                builder.AddContent(183, weiter == Weiterverarbeitung.NurSpeichern ? "Freigeben (nur speichern)" : "Freigeben und weitergeben");
                builder.CloseElement();
            }
            if (bearbeitbar)
            {
                builder.OpenElement(184, "button");
                builder.AddAttribute(185, "class", "zweitrangig");
                builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AusfuehrenAsync(Verwaltung.SpeichernAsync)));
                builder.AddAttribute(187, "disabled", beschaeftigt);
                builder.AddContent(188, "Speichern");
                builder.CloseElement();

                builder.OpenElement(189, "button");
                builder.AddAttribute(190, "class", "zweitrangig");
                // VerwerfenAsync is bound directly rather than through AusfuehrenAsync; it reloads
                // the order itself.
                builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerwerfenAsync));
                builder.AddAttribute(192, "disabled", beschaeftigt);
                builder.AddContent(193, "Änderungen verwerfen");
                builder.CloseElement();
            }
            // Completion is offered only for released non-test orders.
            if (auftrag.Status == AuftragStatus.Freigegeben && !auftrag.IstTest)
            {
                builder.OpenElement(194, "button");
                builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AusfuehrenAsync(Verwaltung.ErledigenAsync)));
                builder.AddAttribute(196, "disabled", beschaeftigt);
                builder.AddContent(197, "Erledigt");
                builder.CloseElement();
            }
            // Offers a CRM retry for a non-test order past review that has no transfer timestamp,
            // provided the CRM is configured and the mode includes CRM. An order with a stored
            // CrmFehler and no timestamp therefore gets this button.
            if (!auftrag.IstTest && auftrag.Status != AuftragStatus.ZuPruefen
                && auftrag.CrmUebertragenAm is null && Verwaltung.Crm.IstKonfiguriert && AuftragsVerwaltung.MitCrm(weiter))
            {
                builder.OpenElement(198, "button");
                builder.AddAttribute(199, "class", "zweitrangig");
                builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AusfuehrenAsync(Verwaltung.UebertragenAsync)));
                builder.AddAttribute(201, "disabled", beschaeftigt);
                builder.AddContent(202, "Erneut an ");
                builder.AddContent(203, Verwaltung.Crm.Name);
                builder.AddContent(204, " übertragen");
                builder.CloseElement();
            }
            // The first step only sets the flag; the actual deletion happens through the confirm
            // button below.
            if (!loeschenBestaetigen && !auftrag.IstTest)
            {
                builder.OpenElement(205, "button");
                builder.AddAttribute(206, "class", "gefahr");
                builder.AddAttribute(207, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => loeschenBestaetigen = true));
                builder.AddAttribute(208, "disabled", beschaeftigt);
                builder.AddContent(209, "Vorgang löschen");
                builder.CloseElement();
            }
            // Applies the same rule as the CRM retry to email; Email must also be non-null and
            // configured.
            if (!auftrag.IstTest && auftrag.Status != AuftragStatus.ZuPruefen
                && auftrag.EmailGesendetAm is null && Verwaltung.Email is { IstKonfiguriert: true } && AuftragsVerwaltung.MitEmail(weiter))
            {
                builder.OpenElement(210, "button");
                builder.AddAttribute(211, "class", "zweitrangig");
                builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AusfuehrenAsync(Verwaltung.EmailSendenAsync)));
                builder.AddAttribute(213, "disabled", beschaeftigt);
                builder.AddContent(214, "E-Mail erneut senden");
                builder.CloseElement();
            }
            builder.CloseElement();

            // The confirmation replaces the delete button; Abbrechen stays clickable even while
            // busy.
            if (loeschenBestaetigen && !auftrag.IstTest)
            {
                builder.OpenElement(215, "div");
                builder.AddAttribute(216, "class", "meldung fehler");
                builder.AddContent(217, "Diesen Vorgang mit allen Angaben und dem Gesprächsverlauf endgültig löschen? Das lässt sich nicht rückgängig machen. Einträge in ");
                builder.AddContent(218, Verwaltung.Crm.Name);
                builder.AddContent(219, " und bereits versendete E-Mails bleiben bestehen. ");
                builder.OpenElement(220, "div");
                builder.AddAttribute(221, "class", "aktionen");
                builder.OpenElement(222, "button");
                builder.AddAttribute(223, "class", "gefahr");
                builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoeschenAsync));
                builder.AddAttribute(225, "disabled", beschaeftigt);
                builder.AddContent(226, "Ja, endgültig löschen");
                builder.CloseElement();
                builder.OpenElement(227, "button");
                builder.AddAttribute(228, "class", "zweitrangig");
                builder.AddAttribute(229, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => loeschenBestaetigen = false));
                builder.AddContent(230, "Abbrechen");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes before the first load, so a change reported during that load still triggers a
    /// reload. GetValue&lt;bool&gt; yields false when the key is missing.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Verwaltung.Geaendert += Geaendert;
        // The decision is left to Einrichtung.HinweisZeigen, which gets the business name, a fixed
        // default name and the stored dismiss flag.
        assistentHinweis = Einrichtung.HinweisZeigen(Betrieb.Name, "Ihr SHK-Fachbetrieb",
            Konfiguration.GetValue<bool>("Einrichtung:HinweisAusgeblendet"));
        await LadenAsync();
    }

    /// <summary>
    /// Hides the hint on this page at once, even if storing the choice fails. A failure is logged
    /// with the exception type only.
    /// </summary>
    private void HinweisAusblenden()
    {
        assistentHinweis = false;
        try { BenutzerEinstellungen.Speichern("Einrichtung", "HinweisAusgeblendet", "true"); }
        catch (Exception fehler)
        {
            Logger.LogWarning("Hinweis auf den Einrichtungsassistenten nicht gespeichert ({Fehlertyp})", fehler.GetType().Name);
        }
    }

    /// <summary>
    /// On failure the previous list stays in alle, and the banner shows the exception message.
    /// </summary>
    private async Task LadenAsync()
    {
        try
        {
            alle = await Verwaltung.ListeAsync();
            fehler = null;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Vorgänge konnten nicht geladen werden");
            fehler = "Vorgänge konnten nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// Geaendert may be raised outside the renderer's context, so the reload runs through
    /// InvokeAsync. StateHasChanged is needed because no UI event triggers a render here. The
    /// returned task is discarded, and LadenAsync already catches its own errors.
    /// </summary>
    private void Geaendert()
    {
        _ = InvokeAsync(async () =>
        {
            await LadenAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Sichtbar applies the filter in memory; the reload here also refreshes the rows and every
    /// button's count.
    /// </summary>
    private async Task FilternAsync(Ansicht ansicht)
    {
        filter = ansicht;
        await LadenAsync();
    }

    /// <summary>
    /// Clears a pending delete confirmation so it does not carry over to another order. The mode is
    /// fetched per order because the detail pane's buttons and status texts depend on it.
    /// </summary>
    private async Task Auswaehlen(Auftrag auftrag)
    {
        auswahl = auftrag;
        loeschenBestaetigen = false;
        weiter = await Verwaltung.WeiterverarbeitungAsync(auftrag);
    }

    /// <summary>
    /// Performs the second step of the delete. The selection is dropped only if fehler is null
    /// after the action and its reload.
    /// </summary>
    private async Task LoeschenAsync()
    {
        if (auswahl is null) return;
        await AusfuehrenAsync(Verwaltung.LoeschenAsync);
        if (fehler is null) auswahl = null;
        loeschenBestaetigen = false;
    }

    /// <summary>Stellt den Stand aus der Datenbank wieder her (Abbrechen).</summary>
    private async Task VerwerfenAsync()
    {
        // Replaces the edited instance with a fresh copy fetched by Id. It then reloads the list,
        // so a row that showed the discarded edits is refreshed too.
        if (auswahl is null) return;
        auswahl = await Verwaltung.LadenAsync(auswahl.Id);
        await LadenAsync();
    }

    /// <summary>
    /// Shared runner for per-order actions. Blazor renders when an async handler first yields, so
    /// the busy state is visible while the action runs, and it renders again afterwards.
    /// CancellationToken.None means leaving the page does not cancel a running action. The list is
    /// reloaded after both success and failure.
    /// </summary>
    private async Task AusfuehrenAsync(Func<Auftrag, CancellationToken, Task> aktion)
    {
        if (auswahl is null) return;
        beschaeftigt = true;
        fehler = null;
        try
        {
            await aktion(auswahl, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Aktion am Auftrag fehlgeschlagen");
            // The banner shows only the message; the full exception goes to the log.
            fehler = ex.Message;
        }
        finally
        {
            // Resetting the flag in finally keeps a failed action from leaving the buttons
            // disabled.
            beschaeftigt = false;
        }
        await LadenAsync();
    }

    /// <summary>Was am CRM aus diesem Vorgang geworden ist.</summary>
    private string CrmText(Auftrag a)
    {
        // The checks run in order and the first match wins: a transfer timestamp, then a stored
        // error, then a mode without CRM, then an order still awaiting review, then a missing CRM
        // setup. It uses the page's weiter, which belongs to the selected order, the only order
        // this is called with.
        if (a?.CrmUebertragenAm is { } am) return $"An {Verwaltung.Crm.Name} übertragen am {am:dd.MM.yyyy HH:mm}.";
        if (a?.CrmFehler is { } fehler) return $"Übertragung an {Verwaltung.Crm.Name} fehlgeschlagen: {fehler}";
        if (a is not null && !AuftragsVerwaltung.MitCrm(weiter)) return "Kein CRM vorgesehen (Weiterverarbeitung der Aufgabe).";
        if (a?.Status == AuftragStatus.ZuPruefen) return $"Wird nach der Freigabe an {Verwaltung.Crm.Name} übertragen.";
        if (!Verwaltung.Crm.IstKonfiguriert) return $"Nicht übertragen ({Verwaltung.Crm.Name} ist nicht eingerichtet).";
        return $"Noch nicht an {Verwaltung.Crm.Name} übertragen.";
    }

    /// <summary>Was an E-Mail aus diesem Vorgang geworden ist. Unterscheidet bewusst die
    /// Notfall-Mail (geht sofort, ohne Pruefung) vom regulaeren Versand nach der Freigabe:
    /// im Gespaech ist oft noch nichts geprueft, und "gesendet" allein waere irrefuehrend.</summary>
    private string EmailText(Auftrag a)
    {
        // For example, an emergency mail at 10:15 followed by a release with unchanged content
        // leaves both timestamps at 10:15 and yields the single "no second mail" text. A corrected
        // mail at 14:00 yields both times. The timestamps are compared for exact equality.
        if (a?.EmailGesendetAm is { } am)
        {
            // Ungeprueft gegangen und nach der Freigabe mit derselben Fassung: eine zweite Mail
            // waere doppelt. Geaendert worden, dann sind beide zu zeigen.
            if (a.NotfallmailGesendetAm is { } sofort && sofort == am)
                return $"Als Notfall sofort gemailt am {sofort:dd.MM.yyyy HH:mm}; bei der Freigabe unverändert, daher keine zweite Mail.";
            if (a.NotfallmailGesendetAm is { } frueher)
                return $"Als Notfall sofort gemailt am {frueher:dd.MM.yyyy HH:mm}, korrigierte Fassung nach der Freigabe am {am:dd.MM.yyyy HH:mm}.";
            return $"Per E-Mail gesendet am {am:dd.MM.yyyy HH:mm}.";
        }
        // Covers an emergency mail with no later regular send.
        if (a?.NotfallmailGesendetAm is { } ungeprueft)
            return $"Als Notfall sofort (ungeprüft) gemailt am {ungeprueft:dd.MM.yyyy HH:mm}.";
        // An email error is reported only when no mail went out, because the sent timestamps are
        // checked first.
        if (a?.EmailFehler is not null)
            return "E-Mail fehlgeschlagen: " + a.EmailFehler;
        if (a is not null && !AuftragsVerwaltung.MitEmail(weiter)) return "Keine E-Mail vorgesehen (Weiterverarbeitung der Aufgabe).";
        if (a?.Status == AuftragStatus.ZuPruefen) return "Geht nach der Freigabe per E-Mail an den Betrieb.";
        // A null Email connector counts as not configured.
        if (Verwaltung.Email is null or { IstKonfiguriert: false }) return "Nicht gemailt (E-Mail ist nicht eingerichtet).";
        return "Noch nicht gemailt.";
    }

    /// <summary>
    /// A released order with either a CRM or an email error reads "freigegeben, mit Fehler".
    /// Unlisted statuses show their enum name.
    /// </summary>
    private static string StatusText(Auftrag a) => a.Status switch
    {
        AuftragStatus.ZuPruefen => "zu prüfen",
        AuftragStatus.Freigegeben => (a.CrmFehler ?? a.EmailFehler) is not null ? "freigegeben, mit Fehler" : "freigegeben",
        AuftragStatus.Erledigt => "erledigt",
        _ => a.Status.ToString()
    };

    /// <summary>
    /// Unlisted channels show their enum name.
    /// </summary>
    private static string KanalText(Kanal kanal) => kanal switch
    {
        Kanal.Telefon => "Anruf",
        Kanal.TestChat => "Test-Chat",
        Kanal.Sms => "SMS",
        Kanal.WhatsApp => "WhatsApp",
        _ => kanal.ToString()
    };

    /// <summary>Kuerzt lange Texte fuer die Liste.</summary>
    private static string Kurz(string text) => text.Length <= 60 ? text : text[..57] + "…";

    /// <summary>
    /// Unsubscribes so the Verwaltung event stops calling into this page once it is gone.
    /// </summary>
    public void Dispose()
    {
        Verwaltung.Geaendert -= Geaendert;
    }

    /// <summary>
    /// Being a record, Ansicht makes filter == ansicht a value comparison. All Filter entries
    /// differ, so exactly one button is marked active.
    /// </summary>
    private sealed record Ansicht(AuftragStatus? Status, bool Test, string Text)
    {
        /// <summary>
        /// For example, Ansicht(Freigegeben, false) matches a non-test released order, and
        /// Ansicht(null, true) matches any test order.
        /// </summary>
        public bool Zeigt(Auftrag a) => a.IstTest == Test && (Status is null || a.Status == Status);
    }
}
