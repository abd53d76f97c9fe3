/*
 * Lists the test orders held by TestVorgangsVerwaltung, shows one selected order with a text
 * describing what would happen to it after approval, and deletes all test data after a two-step
 * confirmation. OnInitializedAsync subscribes to Verwaltung.Geaendert and loads the list, and
 * Dispose unsubscribes again. Rendering reads only the private fields, which the handlers set.
 * Callbacks created with this as receiver make Blazor re-render after each click, while the
 * Geaendert path has to request its render itself.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Testmodus;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Desktop.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>
/// Testvorgänge: aus Test-Chat und Sprachtest entstandene Vorgänge.
/// Hier lässt sich je Vorgang einsehen, was das Programm nach der Freigabe
/// damit täte (E-Mail, CRM), und die Testdaten lassen sich gesammelt löschen.
/// Getrennt von den echten Vorgängen; historische Testfälle erscheinen hier nicht.
/// </summary>
[Route("/testvorgaenge")]
public class Testvorgaenge : ComponentBase, IDisposable
{
    [Inject] private ILogger<Testvorgaenge> Logger { get; set; } = null!;
    [Inject] private IConfiguration Konfiguration { get; set; } = null!;
    [Inject] private IEmailVersand Email { get; set; } = null!;
    [Inject] private ICrmAdapter Crm { get; set; } = null!;
    [Inject] private TestVorgangsVerwaltung Verwaltung { get; set; } = null!;

    /// <summary>
    /// Empty until the first load succeeds; a failed reload keeps the previous list.
    /// </summary>
    private IReadOnlyList<Auftrag> alle = [];
    /// <summary>
    /// Object reference from the list at selection time; after a reload it may belong to the old
    /// list, so the row highlight compares Id rather than the reference.
    /// </summary>
    private Auftrag? auswahl;
    /// <summary>
    /// Built in AuswaehlenAsync; rendered only while a selection exists.
    /// </summary>
    private string hypothetisch = "";
    /// <summary>
    /// True only while LoeschenAsync runs; disables both delete buttons so the deletion cannot
    /// start twice.
    /// </summary>
    private bool beschaeftigt;
    /// <summary>
    /// Switches the action area between the single delete button and the confirmation box.
    /// </summary>
    private bool loeschenBestaetigen;
    private string? fehler;
    /// <summary>
    /// Success text from LoeschenAsync; nothing in this class resets it, so it stays visible after
    /// later actions.
    /// </summary>
    private string? meldung;

    /// <summary>
    /// Sequence numbers are fixed literals per call site, so the diff can match elements across
    /// renders; loop rows repeat the same numbers by design, and new calls need unused numbers
    /// rather than reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1>Testvorgänge</h1>\r\n\r\n");
        builder.OpenComponent<TestmodusHinweis>(1);
        builder.CloseComponent();

        if (fehler != null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "meldung fehler");
            builder.AddContent(4, fehler);
            builder.CloseElement();
        }
        if (meldung != null)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "meldung info");
            builder.AddContent(7, meldung);
            builder.CloseElement();
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "seite");

        builder.OpenElement(10, "section");
        builder.AddAttribute(11, "class", "liste-bereich");
        // An empty list shows links to the two test sources instead of an empty table.
        if (alle.Count == 0)
        {
            builder.AddMarkupContent(12, "<p class=\"hinweis\">Keine Testvorgänge. Probieren Sie den <a href=\"testchat\">Test-Chat</a> oder den <a href=\"sprachtest\">Sprachtest</a> aus.</p>");
        }
        else
        {
            builder.OpenElement(13, "table");
            builder.AddAttribute(14, "class", "liste");
            builder.AddMarkupContent(15, "<tr><th>Eingang</th><th>Kunde</th><th>Anliegen</th><th>Dringlichkeit</th></tr>");
            foreach (var vorgang in alle)
            {
                builder.OpenElement(16, "tr");
                // With Id 7 selected, that row gets "klickbar gewaehlt" and every other row
                // "klickbar " with a trailing space.
                builder.AddAttribute(17, "class", "klickbar " + (auswahl?.Id == vorgang.Id ? "gewaehlt" : ""));
                // C# foreach gives each iteration its own variable, so each row's lambda selects
                // its own order.
                builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AuswaehlenAsync(vorgang)));

                builder.OpenElement(19, "td");
                // The list shows day and time without year; the detail view adds the year.
                builder.AddContent(20, vorgang.ErstelltAm.ToString("dd.MM. HH:mm"));
                builder.CloseElement();

                builder.OpenElement(22, "td");
                builder.AddContent(23, vorgang.Kunde.Name);
                builder.CloseElement();

                builder.OpenElement(25, "td");
                builder.AddContent(26, Kurz(vorgang.Anliegen));
                builder.CloseElement();

                builder.OpenElement(28, "td");
                builder.AddAttribute(29, "class", vorgang.Dringlichkeit == Dringlichkeit.Notfall ? "notfall" : "");
                builder.AddContent(30, vorgang.Dringlichkeit);
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // The first button only opens the confirmation and is disabled when there is nothing to
        // delete.
        if (!loeschenBestaetigen)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "aktionen");
            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "gefahr");
            builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { loeschenBestaetigen = true; }));
            builder.AddAttribute(36, "disabled", beschaeftigt || alle.Count == 0);
            builder.AddMarkupContent(37, "Testdaten löschen");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "meldung fehler");
            builder.AddMarkupContent(40, "Alle ");
            // Count of the loaded list at render time; the number reported afterwards comes from
            // AlleLoeschenAsync and can differ if data changed meanwhile.
            builder.AddContent(41, alle.Count);
            builder.AddMarkupContent(42, " Testvorgänge mit ihren Gesprächsverläufen aus der Test-Datenbank endgültig löschen? Echte Vorgänge und historische Testvorgänge (unter Vorgänge im Filter „Test (Altbestand)“) bleiben unberührt. ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "aktionen");
            builder.OpenElement(45, "button");
            builder.AddAttribute(46, "class", "gefahr");
            builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoeschenAsync));
            builder.AddAttribute(48, "disabled", beschaeftigt);
            builder.AddMarkupContent(49, "Ja, Testdaten löschen");
            builder.CloseElement();
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "zweitrangig");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { loeschenBestaetigen = false; }));
            builder.AddContent(54, "Abbrechen");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        // A local copy, so the null check and every use below read the same selection.
        var gewaehlt = auswahl;
        if (gewaehlt != null)
        {
            builder.OpenElement(55, "section");
            builder.AddAttribute(56, "class", "detail");

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "kopf");
            builder.OpenElement(59, "h2");
            builder.AddContent(60, gewaehlt.Kunde.Name);
            builder.CloseElement();
            builder.AddMarkupContent(62, "<span class=\"abzeichen test\">Test</span>");
            builder.CloseElement();

            builder.OpenElement(64, "p");
            builder.AddAttribute(65, "class", "hinweis");
            builder.AddContent(66, "Eingang ");
            builder.AddContent(67, gewaehlt.ErstelltAm.ToString("dd.MM.yyyy HH:mm"));
            builder.AddMarkupContent(68, " · Aufgabe: ");
            builder.AddContent(69, gewaehlt.Aufgabe ?? "–");
            builder.CloseElement();

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "meldung info");
            // Until HypothetischeWeiterverarbeitungAsync completes for a new selection, this still
            // holds the text of the previous selection, or is empty.
            builder.AddContent(73, hypothetisch);
            builder.CloseElement();

            builder.OpenElement(75, "table");
            builder.OpenElement(76, "tr");
            builder.AddMarkupContent(77, "<th>Rückrufnummer</th>");
            builder.OpenElement(78, "td");
            builder.AddContent(79, gewaehlt.Kunde.Telefonnummer ?? "–");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(81, "tr");
            builder.AddMarkupContent(82, "<th>E-Mail</th>");
            builder.OpenElement(83, "td");
            builder.AddContent(84, gewaehlt.Kunde.Email ?? "–");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(86, "tr");
            builder.AddMarkupContent(87, "<th>Einsatzadresse</th>");
            builder.OpenElement(88, "td");
            builder.AddContent(89, gewaehlt.Einsatzadresse ?? "–");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(91, "tr");
            builder.AddMarkupContent(92, "<th>Anliegen</th>");
            builder.OpenElement(93, "td");
            builder.AddContent(94, gewaehlt.Anliegen);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(96, "tr");
            builder.AddMarkupContent(97, "<th>Dringlichkeit</th>");
            builder.OpenElement(98, "td");
            builder.AddContent(99, gewaehlt.Dringlichkeit);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(101, "<h3>Notiz für den Betrieb</h3>\r\n");
            builder.OpenElement(102, "p");
            builder.AddAttribute(103, "class", "notiz");
            builder.AddContent(104, gewaehlt.Zusammenfassung);
            builder.CloseElement();

            // The block is omitted when there are no fields. Its summary counts fields with a
            // value against all fields, e.g. 3 of 5 filled reads "Erfasste Angaben (3 von 5)".
            if (gewaehlt.Felder.Count > 0)
            {
                builder.OpenElement(105, "details");
                builder.AddAttribute(106, "class", "felder");
                builder.OpenElement(107, "summary");
                builder.AddContent(108, "Erfasste Angaben (");
                builder.AddContent(109, gewaehlt.Felder.Count(f => f.Wert != null));
                builder.AddContent(110, " von ");
                builder.AddContent(111, gewaehlt.Felder.Count);
                builder.AddContent(112, ")");
                builder.CloseElement();
                builder.OpenElement(114, "table");
                foreach (var feld in gewaehlt.Felder)
                {
                    builder.OpenElement(115, "tr");
                    builder.OpenElement(116, "th");
                    builder.AddContent(117, feld.Bezeichnung);
                    builder.CloseElement();
                    builder.OpenElement(118, "td");
                    builder.AddContent(119, feld.Wert ?? "–");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }

            // Shown only if a conversation was stored; the pre element keeps its line breaks.
            var verlauf = gewaehlt.Gespraechsverlauf;
            if (verlauf != null)
            {
                builder.OpenElement(120, "details");
                builder.AddAttribute(121, "class", "verlauf");
                builder.AddMarkupContent(122, "<summary>Gesprächsverlauf anzeigen</summary>\r\n");
                builder.OpenElement(123, "pre");
                builder.AddContent(124, verlauf);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Subscribing before the first load means a change raised while that load runs still triggers
    /// a reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        Verwaltung.Geaendert += Geaendert;
        await LadenAsync();
    }

    /// <summary>
    /// Never throws: on success it clears fehler, on failure it keeps the old list and shows the
    /// exception message. It does not render, so callers rely on the lifecycle, the event callback
    /// or an explicit StateHasChanged.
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
            Logger.LogError(ex, "Testvorgänge konnten nicht geladen werden");
            fehler = "Testvorgänge konnten nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// The event may be raised outside the renderer's context, so InvokeAsync moves the reload onto
    /// it. StateHasChanged is needed because no UI event triggers a render here. The returned task
    /// is discarded; LadenAsync catches its own errors.
    /// </summary>
    private void Geaendert() => InvokeAsync(async () =>
    {
        await LadenAsync();
        StateHasChanged();
    });

    /// <summary>
    /// Setting the selection before the await lets the highlight and detail appear at once. The
    /// mail recipient is passed only when mail is configured and the configured recipient is not
    /// blank, the CRM name only when the CRM is configured; otherwise null is passed.
    /// </summary>
    private async Task AuswaehlenAsync(Auftrag vorgang)
    {
        auswahl = vorgang;
        var weiter = await Verwaltung.HypothetischeWeiterverarbeitungAsync(vorgang);
        // Der tatsächliche Empfänger steht in der Konfiguration.
        string? empfaenger = Konfiguration["Email:Empfaenger"];
        hypothetisch = TestVorgangsVerwaltung.HypothetischText(
            weiter,
            Email.IstKonfiguriert && !string.IsNullOrWhiteSpace(empfaenger) ? empfaenger : null,
            Crm.IstKonfiguriert ? Crm.Name : null);
    }

    /// <summary>
    /// The finally block always clears the busy flag and closes the confirmation, on success and on
    /// failure alike. The list is reloaded in both cases, and a successful deletion also clears the
    /// selection.
    /// </summary>
    private async Task LoeschenAsync()
    {
        beschaeftigt = true;
        fehler = null;
        try
        {
            int geloescht = await Verwaltung.AlleLoeschenAsync();
            meldung = $"{geloescht} Testvorgänge gelöscht.";
            auswahl = null;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Testdaten konnten nicht gelöscht werden");
            fehler = "Testdaten konnten nicht gelöscht werden: " + ex.Message;
        }
        finally
        {
            beschaeftigt = false;
            loeschenBestaetigen = false;
        }
        // Das Neuladen darf den Fehler des Löschens nicht verdecken.
        var loeschFehler = fehler;
        await LadenAsync();
        // If the deletion failed with X and the reload succeeds, LadenAsync sets fehler to null
        // and X is restored here; if the deletion succeeded and the reload failed, loeschFehler is
        // null and the reload error stays.
        fehler = loeschFehler ?? fehler;
    }

    /// <summary>
    /// Up to 60 characters pass unchanged; a 100-character text becomes its first 57 characters
    /// plus "…", 58 in total. Slicing 57 is within range because the text is then longer than 60.
    /// </summary>
    private static string Kurz(string text) => text.Length <= 60 ? text : text[..57] + "…";

    /// <summary>
    /// Without unsubscribing, the long-lived Verwaltung event would keep calling into this
    /// component after the page is left.
    /// </summary>
    public void Dispose()
    {
        Verwaltung.Geaendert -= Geaendert;
    }
}
