/*
 * Lets the user edit weekly opening hours, with up to two time windows for each weekday, and a
 * list of closure periods, all read from and written back through WissensVerwaltung. LadenAsync
 * spreads the stored windows of each weekday, sorted by start, into one Tag row per day and copies
 * each closure into an editable SchliessZeile. The inputs write straight into those row objects.
 * SpeichernAsync checks that every window is either complete or empty, builds the domain objects,
 * saves them, reloads and raises Gespeichert. Both methods share fehler and meldung, which are
 * rendered below the table, and Abnahme mode blocks saving.
 */
using System.Globalization;
using Einsatzklar.Core.Wissen;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Components;

public class OeffnungszeitenBereich : ComponentBase
{
    /// <summary>
    /// One editable row per weekday. A null time means an empty field, and a window with both ends
    /// null means closed in that slot. Name always uses the German day name through de-DE, whatever
    /// the current UI culture is.
    /// </summary>
    private sealed class Tag(DayOfWeek wochentag)
    {
        public DayOfWeek Wochentag { get; } = wochentag;
        public string Name => CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetDayName(Wochentag);
        public TimeOnly? Beginn1 { get; set; }
        public TimeOnly? Ende1 { get; set; }
        public TimeOnly? Beginn2 { get; set; }
        public TimeOnly? Ende2 { get; set; }
    }

    /// <summary>
    /// Editable copy of a closure period. A row added in the UI gets a fresh Guid, while a loaded
    /// row has its Id overwritten with the stored one, so saving carries the existing Id back to
    /// the store. Both dates default to today.
    /// </summary>
    private sealed class SchliessZeile
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public DateOnly Von { get; set; } = DateOnly.FromDateTime(DateTime.Today);
        public DateOnly Bis { get; set; } = DateOnly.FromDateTime(DateTime.Today);
        public string Bezeichnung { get; set; } = "";
    }

    /// <summary>
    /// Fixes the row order with Monday first and Sunday last, although DayOfWeek.Sunday is 0. It
    /// also fixes which seven rows LadenAsync builds.
    /// </summary>
    private static readonly DayOfWeek[] Woche =
    [
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday,
    ];

    [Inject] private Betriebsmodus Modus { get; set; } = default!;
    [Inject] private WissensVerwaltung Wissen { get; set; } = default!;
    [Inject] private ILogger<OeffnungszeitenBereich> Logger { get; set; } = default!;

    [Parameter] public EventCallback Gespeichert { get; set; }

    /// <summary>
    /// Stays null until the first LadenAsync finishes. While it is null, the page shows the loading
    /// text and SpeichernAsync returns at once.
    /// </summary>
    private List<Tag>? zeilen;
    private List<SchliessZeile> schliess = new();
    private List<string> fehler = new();
    private string? meldung;
    /// <summary>
    /// True while a save is running, which disables the save button so a second click cannot start
    /// another save.
    /// </summary>
    private bool speichern;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "karte");
        builder.AddMarkupContent(2, "<h2>Öffnungszeiten und Schließtage</h2>\r\n    ");
        builder.AddMarkupContent(3, "<p class=\"hinweis\">\r\n        Bis zu zwei Zeitfenster je Tag, z. B. 08:00–12:00 und 13:00–17:00; leere Felder bedeuten geschlossen. Urlaub und Feiertage\r\n        tragen Sie unten von Hand als Schließzeiten ein. Sobald hier Zeiten stehen, nennt der Assistent diese statt des Freitexts\r\n        und die Anrufannahme „außerhalb der Öffnungszeiten“ richtet sich danach.\r\n    </p>");
        if (zeilen is null)
        {
            builder.AddMarkupContent(4, "<p>Wird geladen …</p>");
        }
        else
        {
            builder.OpenElement(5, "table");
            builder.AddAttribute(6, "class", "zeiten");
            builder.AddMarkupContent(7, "<tr><th>Tag</th><th>1. Zeitfenster</th><th>2. Zeitfenster</th></tr>");
            foreach (var z in zeilen)
            {
                builder.OpenElement(8, "tr");
                builder.OpenElement(9, "td");
                builder.AddContent(10, z.Name);
                builder.CloseElement();
                builder.AddMarkupContent(11, "\r\n                    ");
                builder.OpenElement(12, "td");
                // ZeitEingabe uses four sequence numbers from seq to seq+3, here 13 to 16, so the
                // next fixed number is 17. The lambda captures z, so an edit changes only this
                // day's row object.
                ZeitEingabe(builder, 13, z.Beginn1, v => z.Beginn1 = v);
                builder.AddMarkupContent(17, " – ");
                ZeitEingabe(builder, 18, z.Ende1, v => z.Ende1 = v);
                builder.CloseElement();
                builder.AddMarkupContent(22, "\r\n                    ");
                builder.OpenElement(23, "td");
                ZeitEingabe(builder, 24, z.Beginn2, v => z.Beginn2 = v);
                builder.AddMarkupContent(28, " – ");
                ZeitEingabe(builder, 29, z.Ende2, v => z.Ende2 = v);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.AddMarkupContent(33, "<h3>Schließzeiten (Urlaub, Feiertage)</h3>");
            // The hint appears only for an empty list. The loop below then renders nothing.
            if (schliess.Count == 0)
            {
                builder.AddMarkupContent(34, "<p class=\"hinweis\">Keine Schließzeiten eingetragen.</p>");
            }
            foreach (var s in schliess)
            {
                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "zeile");

                builder.OpenElement(37, "label");
                builder.AddContent(38, "von ");
                DatumEingabe(builder, 39, s.Von, v => s.Von = v);
                builder.CloseElement();
                builder.AddMarkupContent(43, "\r\n                ");

                builder.OpenElement(44, "label");
                builder.AddContent(45, "bis ");
                DatumEingabe(builder, 46, s.Bis, v => s.Bis = v);
                builder.CloseElement();
                builder.AddMarkupContent(50, "\r\n                ");

                builder.OpenElement(51, "label");
                builder.AddContent(52, "Bezeichnung ");
                builder.OpenElement(53, "input");
                // The browser limits the length of the label to WissensVerwaltung.MaxBezeichnung.
                builder.AddAttribute(54, "maxlength", WissensVerwaltung.MaxBezeichnung);
                builder.AddAttribute(55, "placeholder", "Betriebsurlaub");
                builder.AddAttribute(56, "value", BindConverter.FormatValue(s.Bezeichnung));
                builder.AddAttribute(57, "onchange",
                    EventCallback.Factory.CreateBinder(this, (string v) => s.Bezeichnung = v, s.Bezeichnung));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(58, "\r\n                ");

                builder.OpenElement(59, "button");
                builder.AddAttribute(60, "class", "zweitrangig");
                // Removes this row object from the local list only. The stored closure disappears
                // when the next save sends the list without it.
                builder.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { schliess.Remove(s); }));
                builder.AddContent(62, "Entfernen");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "class", "zweitrangig");
            builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SchliesszeitHinzufuegen));
            builder.AddMarkupContent(66, "Schließzeit hinzufügen");
            builder.CloseElement();

            foreach (var f in fehler)
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "meldung fehler");
                builder.AddContent(69, f);
                builder.CloseElement();
            }
            if (meldung is not null)
            {
                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "meldung info");
                builder.AddContent(72, meldung);
                builder.CloseElement();
            }
            if (Modus.IstAbnahme)
            {
                builder.AddMarkupContent(73, "<p class=\"hinweis\">Im Abnahmemodus werden Öffnungszeiten nicht gespeichert.</p>");
            }

            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "aktionen");
            builder.OpenElement(76, "button");
            // Disabled in Abnahme mode and while a save is in progress.
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SpeichernAsync));
            builder.AddAttribute(78, "disabled", Modus.IstAbnahme || speichern);
            builder.AddMarkupContent(79, "Öffnungszeiten speichern");
            builder.CloseElement();
            builder.AddMarkupContent(80, "\r\n            ");
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "class", "zweitrangig");
            // Discarding reloads the stored state through LadenAsync. That rebuilds every row and
            // clears the errors and the message.
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LadenAsync));
            builder.AddMarkupContent(84, "Änderungen verwerfen");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a time input bound in both directions. The value is written and parsed as HH:mm:ss
    /// in the invariant culture, the format of the browser's time input, and the binder passes the
    /// parsed value to setzen. An emptied field binds as null.
    /// </summary>
    private void ZeitEingabe(RenderTreeBuilder builder, int seq, TimeOnly? wert, Action<TimeOnly?> setzen)
    {
        builder.OpenElement(seq, "input");
        builder.AddAttribute(seq + 1, "type", "time");
        builder.AddAttribute(seq + 2, "value", BindConverter.FormatValue(wert, "HH:mm:ss", CultureInfo.InvariantCulture));
        builder.AddAttribute(seq + 3, "onchange",
            EventCallback.Factory.CreateBinder(this, setzen, wert, "HH:mm:ss", CultureInfo.InvariantCulture));
        // Marks value as the attribute that onchange updates, so the renderer keeps the browser's
        // edited value in step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Same binding pattern as ZeitEingabe, for a date input in yyyy-MM-dd. DateOnly is not
    /// nullable here, so a date field has no empty state.
    /// </summary>
    private void DatumEingabe(RenderTreeBuilder builder, int seq, DateOnly wert, Action<DateOnly> setzen)
    {
        builder.OpenElement(seq, "input");
        builder.AddAttribute(seq + 1, "type", "date");
        builder.AddAttribute(seq + 2, "value", BindConverter.FormatValue(wert, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(seq + 3, "onchange",
            EventCallback.Factory.CreateBinder(this, setzen, wert, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// The first render shows the loading text until this call completes.
    /// </summary>
    protected override Task OnInitializedAsync() => LadenAsync();

    /// <summary>
    /// Clears the previous errors and message, then rebuilds the rows from the store. If loading
    /// fails, the catch still builds seven empty day rows so the page can be edited, and schliess
    /// keeps whatever it held before.
    /// </summary>
    private async Task LadenAsync()
    {
        fehler = new();
        meldung = null;
        try
        {
            var oz = (await Wissen.LadenAsync()).Oeffnungszeiten;
            zeilen = Woche.Select(w =>
            {
                // Example: stored Monday windows 13:00–17:00 and 08:00–12:00 are sorted to Beginn1
                // 08:00, Ende1 12:00, Beginn2 13:00, Ende2 17:00. A day without windows gets four
                // nulls. Only the first two windows of a day are taken into the row.
                var tag = oz.Fenster.Where(x => x.Wochentag == w).OrderBy(x => x.Beginn).ToList();
                return new Tag(w)
                {
                    Beginn1 = tag.ElementAtOrDefault(0)?.Beginn, Ende1 = tag.ElementAtOrDefault(0)?.Ende,
                    Beginn2 = tag.ElementAtOrDefault(1)?.Beginn, Ende2 = tag.ElementAtOrDefault(1)?.Ende,
                };
            }).ToList();
            // Copies each stored Id so the next save refers to the same closures.
            schliess = oz.Schliesszeiten
                .Select(s => new SchliessZeile { Id = s.Id, Von = s.Von, Bis = s.Bis, Bezeichnung = s.Bezeichnung })
                .ToList();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Öffnungszeiten konnten nicht geladen werden");
            zeilen = Woche.Select(w => new Tag(w)).ToList();
            fehler = ["Öffnungszeiten konnten nicht geladen werden (Details im Log)."];
        }
    }

    /// <summary>
    /// Appends a row dated today. It exists only locally until a save.
    /// </summary>
    private void SchliesszeitHinzufuegen() => schliess.Add(new SchliessZeile());

    private async Task SpeichernAsync()
    {
        // The method checks Abnahme mode itself and does not rely only on the disabled button.
        if (zeilen is null || Modus.IstAbnahme) return;
        fehler = new();
        meldung = null;
        var fenster = new List<Oeffnungsfenster>();
        foreach (var z in zeilen)
        {
            // i = 0 handles the first window and i = 1 the second.
            for (var i = 0; i < 2; i++)
            {
                var (beginn, ende) = i == 0 ? (z.Beginn1, z.Ende1) : (z.Beginn2, z.Ende2);
                // A window with both ends empty means closed in that slot and is skipped.
                if (beginn is null && ende is null) continue;
                // A half-filled window adds an error and continues, so every incomplete day is
                // reported at once. Example: Monday with Beginn2 13:00 and Ende2 empty gives
                // "Montag: Bitte Beginn und Ende angeben …", and nothing is saved.
                if (beginn is null || ende is null)
                {
                    fehler.Add($"{z.Name}: Bitte Beginn und Ende angeben oder beide Felder leeren.");
                    continue;
                }
                fenster.Add(new Oeffnungsfenster { Wochentag = z.Wochentag, Beginn = beginn.Value, Ende = ende.Value });
            }
        }
        // Returns before speichern is set, so the store is not called when the input has errors.
        if (fehler.Count > 0) return;

        // Errors that the store reports as a WissensFehler are shown as its own list of messages.
        speichern = true;
        try
        {
            await Wissen.OeffnungszeitenSpeichernAsync(new Oeffnungszeiten
            {
                Fenster = fenster,
                Schliesszeiten = schliess
                    .Select(s => new Schliesszeit { Id = s.Id, Von = s.Von, Bis = s.Bis, Bezeichnung = s.Bezeichnung })
                    .ToList(),
            });
            meldung = "Öffnungszeiten gespeichert. Sie gelten ab dem nächsten Anruf.";
            // The reload replaces the rows with the stored state, so the view shows what was
            // actually saved, for example windows in sorted order.
            await LadenAsync();
            // Set a second time because LadenAsync resets meldung to null.
            meldung = "Öffnungszeiten gespeichert. Sie gelten ab dem nächsten Anruf.";
            // Notifies the parent only after the save and the reload have both run.
            await Gespeichert.InvokeAsync();
        }
        catch (WissensFehler ex) { fehler = ex.Fehler.ToList(); }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Öffnungszeiten konnten nicht gespeichert werden");
            // Any other failure is logged, and the user sees only a generic message.
            fehler = ["Speichern fehlgeschlagen (Details im Log). Es wurde nichts geändert."];
        }
        finally
        {
            // Re-enables the save button whatever the outcome.
            speichern = false;
        }
    }
}
