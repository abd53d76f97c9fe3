/*
 * Blazor page at /wissensbasis that shows the stored knowledge entries grouped into one card per
 * WissensArt and lets the user edit, add and remove them. LadenAsync copies the entries from
 * WissensVerwaltung into the local list eintraege. Inputs and buttons change that list directly,
 * and nothing is written until SpeichernAsync sends the whole list and then reloads it. The fields
 * fehler, meldung and speichern feed the status area at the bottom. In acceptance mode
 * (Modus.IstAbnahme) saving is blocked both by the disabled button and by a guard inside
 * SpeichernAsync.
 */
using Einsatzklar.Core.Wissen;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>
/// Die Wissensbasis: das Betriebswissen als Liste mit Hinzufügen und Entfernen je Eintrag.
/// Im Abnahmemodus wird die Wissensbasis nicht gespeichert.
/// </summary>
[Route("/wissensbasis")]
public class Wissensbasis : ComponentBase
{
    [Inject] private ILogger<Wissensbasis> Logger { get; set; } = default!;

    [Inject] private Betriebsmodus Modus { get; set; } = default!;

    [Inject] private WissensVerwaltung Wissen { get; set; } = default!;

    /// <summary>
    /// Working copy of all entries. It stays null until the first load ends, and the page shows
    /// only the loading text until then. Edits, additions and removals change only this list until
    /// a save.
    /// </summary>
    private List<Wissenseintrag>? eintraege;
    /// <summary>
    /// Messages shown in red in the status card. Loading and saving replace the list with a new one
    /// rather than clearing it.
    /// </summary>
    private List<string> fehler = new();
    private string? meldung;
    /// <summary>
    /// True while a save is running, so the save button renders as disabled.
    /// </summary>
    private bool speichern;

    /// <summary>
    /// Eingebettet bleibt die eigene Überschrift weg.
    /// </summary>
    [Parameter] public bool Eingebettet { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Eingebettet)
        {
            builder.AddMarkupContent(0, "<h1>Wissensbasis</h1>");
        }

        // The sequence numbers are fixed per source position so the renderer can diff between
        // renders. The loops below reuse the same numbers on every pass.
        builder.AddMarkupContent(1, "<p class=\"hinweis\">\r\n    Hier stehen Auskünfte, die der Assistent Anrufern geben darf: Leistungen, Zuständigkeiten, häufige Fragen und sonstige\r\n    Informationen. Kontaktdaten und Öffnungszeiten pflegen Sie unter „Betrieb“ und „Telefonie“. Weiß der Assistent etwas nicht, sagt er das\r\n    und nimmt das Anliegen für einen Rückruf auf. Preise, Kosten, Termine und Ankunftszeiten sagt er nie zu, auch wenn sie hier stehen.\r\n</p>");

        if (eintraege is null)
        {
            builder.AddMarkupContent(2, "<p>Wird geladen …</p>");
            return;
        }

        // Every enum value gets its own card, even an empty one, in enum declaration order. The
        // list is filtered once per kind, so it is scanned once for each WissensArt value.
        foreach (WissensArt art in Enum.GetValues<WissensArt>())
        {
            List<Wissenseintrag> zuArt = eintraege.Where(e => e.Art == art).ToList();

            builder.OpenElement(3, "section");
            builder.AddAttribute(4, "class", "karte");
            builder.OpenElement(5, "h2");
            builder.AddContent(6, Ueberschrift(art));
            builder.CloseElement();

            if (zuArt.Count == 0)
            {
                builder.AddMarkupContent(7, "<p class=\"hinweis\">Noch keine Einträge.</p>");
            }

            foreach (Wissenseintrag eintrag in zuArt)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "formular eintrag");

                builder.OpenElement(10, "label");
                // Entries of kind Frage use question and answer labels, and all other kinds use
                // title and description.
                builder.AddContent(11, art == WissensArt.Frage ? "Frage" : "Titel");
                builder.AddMarkupContent(12, "\r\n                    ");
                builder.OpenElement(13, "input");
                builder.AddAttribute(14, "maxlength", WissensVerwaltung.MaxTitel);
                builder.AddAttribute(15, "value", BindConverter.FormatValue(eintrag.Titel));
                // On change, the binder writes the new text straight into this entry object inside
                // eintraege. The lambda captures the entry of the current iteration.
                builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, wert => eintrag.Titel = wert, eintrag.Titel));
                // Marks that onchange updates "value", so the renderer keeps the DOM value
                // consistent with the entry after the event.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(17, "\r\n                ");

                builder.OpenElement(18, "label");
                builder.AddContent(19, art == WissensArt.Frage ? "Antwort" : "Beschreibung");
                builder.AddMarkupContent(20, "\r\n                    ");
                builder.OpenElement(21, "textarea");
                builder.AddAttribute(22, "rows", "3");
                builder.AddAttribute(23, "maxlength", WissensVerwaltung.MaxInhalt);
                builder.AddAttribute(24, "value", BindConverter.FormatValue(eintrag.Inhalt));
                builder.AddAttribute(25, "onchange", EventCallback.Factory.CreateBinder(this, wert => eintrag.Inhalt = wert, eintrag.Inhalt));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(26, "\r\n                ");

                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "zweitrangig");
                // Removes this exact object by reference. It disappears from the next render and
                // is left out of the list that a later save sends.
                builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { eintraege.Remove(eintrag); }));
                builder.AddContent(30, "Eintrag entfernen");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "class", "zweitrangig");
            // Passes the loop's art into Hinzufuegen, so each card's button appends a new entry of
            // that card's own kind.
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Hinzufuegen(art)));
            builder.AddContent(34, HinzufuegenText(art));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(35, "section");
        builder.AddAttribute(36, "class", "karte");

        foreach (string text in fehler)
        {
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "meldung fehler");
            builder.AddContent(39, text);
            builder.CloseElement();
        }

        if (meldung is not null)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "meldung info");
            builder.AddContent(42, meldung);
            builder.CloseElement();
        }

        if (Modus.IstAbnahme)
        {
            builder.AddMarkupContent(43, "<p class=\"hinweis\">Im Abnahmemodus wird die Wissensbasis nicht gespeichert.</p>");
        }

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "aktionen");

        builder.OpenElement(46, "button");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SpeichernAsync));
        // Disabled in acceptance mode and while a save is running.
        builder.AddAttribute(48, "disabled", Modus.IstAbnahme || speichern);
        builder.AddContent(49, "Wissensbasis speichern");
        builder.CloseElement();
        builder.AddMarkupContent(50, "\r\n        ");

        builder.OpenElement(51, "button");
        builder.AddAttribute(52, "class", "zweitrangig");
        // Discarding simply reloads from WissensVerwaltung, which overwrites every unsaved edit,
        // addition and removal.
        builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LadenAsync));
        builder.AddMarkupContent(54, "Änderungen verwerfen");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// While this load is awaited, the first render sees eintraege as null and shows the loading
    /// text.
    /// </summary>
    protected override Task OnInitializedAsync() => LadenAsync();

    /// <summary>
    /// The discard arm covers every WissensArt value not listed, so any further kind is headed
    /// "Sonstige Informationen".
    /// </summary>
    private static string Ueberschrift(WissensArt art) => art switch
    {
        WissensArt.Leistung => "Leistungen",
        WissensArt.Zustaendigkeit => "Zuständigkeiten",
        WissensArt.Frage => "Häufige Fragen",
        _ => "Sonstige Informationen",
    };

    private static string HinzufuegenText(WissensArt art) => art switch
    {
        WissensArt.Leistung => "Leistung hinzufügen",
        WissensArt.Zustaendigkeit => "Zuständigkeit hinzufügen",
        WissensArt.Frage => "Frage hinzufügen",
        _ => "Information hinzufügen",
    };

    /// <summary>
    /// Adds a blank entry of the given kind with all other fields at their defaults. Before the
    /// first load has finished, eintraege is null and the call does nothing.
    /// </summary>
    private void Hinzufuegen(WissensArt art) =>
        eintraege?.Add(new Wissenseintrag { Art = art });

    private async Task LadenAsync()
    {
        // Old messages are cleared first, so a reload never shows results from an earlier action.
        fehler = new List<string>();
        meldung = null;

        try
        {
            Betriebswissen wissen = await Wissen.LadenAsync();
            // Builds new Wissenseintrag objects with the fields Id, Art, Titel, Inhalt and
            // Reihenfolge. Edits in the form therefore change these new objects, not the entry
            // objects of the loaded Betriebswissen.
            eintraege = wissen.Eintraege
                .Select(e => new Wissenseintrag
                {
                    Id = e.Id,
                    Art = e.Art,
                    Titel = e.Titel,
                    Inhalt = e.Inhalt,
                    Reihenfolge = e.Reihenfolge,
                })
                .ToList();
        }
        catch (Exception ausnahme)
        {
            Logger.LogError(ausnahme, "Wissensbasis konnte nicht geladen werden");
            // An empty list instead of null, so after a failure each card shows "Noch keine
            // Einträge." rather than the loading text.
            eintraege = new List<Wissenseintrag>();
            fehler = new List<string> { "Die Wissensbasis konnte nicht geladen werden (Details im Log)." };
        }
    }

    private async Task SpeichernAsync()
    {
        // Doing nothing before the load or in acceptance mode mirrors the disabled button, so a
        // save request from any other path is also ignored.
        if (eintraege is null || Modus.IstAbnahme)
        {
            return;
        }

        fehler = new List<string>();
        meldung = null;
        // Set before the first await, so the render during the await already shows the button as
        // disabled.
        speichern = true;

        try
        {
            // OrderBy is a stable sort, so entries of the same kind keep their list order. For
            // example, [Frage A, Leistung B, Frage C] is sent with B first and then A before C,
            // assuming Leistung precedes Frage in the enum. The page itself never changes
            // Reihenfolge.
            await Wissen.EintraegeSpeichernAsync(eintraege.OrderBy(e => e.Art).ToList());

            // Neu laden, damit die vergebenen Ids im Formular stehen.
            await LadenAsync();
            // Set after LadenAsync, because LadenAsync resets meldung to null and would otherwise
            // erase this message.
            meldung = "Wissensbasis gespeichert. Sie gilt ab dem nächsten Gespräch.";
        }
        catch (WissensFehler fehlschlag)
        {
            // Each message carried by WissensFehler becomes its own red line. The reload is
            // skipped on this path, so the user's edits stay in the form.
            fehler = fehlschlag.Fehler.ToList();
        }
        catch (Exception ausnahme)
        {
            Logger.LogError(ausnahme, "Wissensbasis konnte nicht gespeichert werden");
            fehler = new List<string> { "Speichern fehlgeschlagen (Details im Log). Es wurde nichts geändert." };
        }
        finally
        {
            // Runs on success and on both failure paths, so the save button is always enabled
            // again afterwards.
            speichern = false;
        }
    }
}
