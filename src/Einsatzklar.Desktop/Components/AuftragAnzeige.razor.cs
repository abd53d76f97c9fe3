using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Testmodus;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Components;

/// <summary>
/// Die Vorgänge, die ein Gespräch bei seinem Ende ergibt. Mit <see cref="Ablegen"/> werden sie
/// einmal als Testvorgänge in der Test-Datenbank abgelegt (Test-Chat und Sprachtest).
/// </summary>
public class AuftragAnzeige : ComponentBase
{
    [Inject] private TestVorgangsVerwaltung Testvorgaenge { get; set; } = default!;
    [Inject] private ILogger<AuftragAnzeige> Logger { get; set; } = default!;

    [Parameter] public TelefonDialog Dialog { get; set; } = default!;

    /// <summary>Die Vorgänge am Gesprächsende als Testvorgänge ablegen.</summary>
    [Parameter] public bool Ablegen { get; set; }

    /// <summary>Das Gespräch, dessen Vorgänge bereits abgelegt wurden.</summary>
    private TelefonDialog? abgelegt;
    private string? meldung;
    private bool meldungIstFehler;

    protected override async Task OnParametersSetAsync()
    {
        // The same dialog instance is never filed twice. Re-rendering with new parameters also
        // keeps its message.
        if (ReferenceEquals(abgelegt, Dialog))
            return;
        // Die Meldung gehört zum zuletzt abgelegten Gespräch.
        meldung = null;
        // Nothing is marked as filed yet. A later parameter update for the same dialog, once it
        // has ended with orders, still files it.
        if (!Ablegen || !Dialog.IstBeendet || Dialog.Auftraege.Count == 0)
            return;

        // This is set before the first await, so a parameter update during filing does not start a
        // second run. After a failure the same dialog is not retried.
        abgelegt = Dialog;
        try
        {
            // Orders are filed one after another. On failure, the ones already filed stay filed.
            foreach (var vorgang in Dialog.Auftraege)
                await Testvorgaenge.AblegenAsync(vorgang);
            // One order gives "Als Testvorgang abgelegt.", three give "Als 3 Testvorgänge
            // abgelegt."
            meldung = Dialog.Auftraege.Count == 1 ? "Als Testvorgang abgelegt." : $"Als {Dialog.Auftraege.Count} Testvorgänge abgelegt.";
            meldungIstFehler = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Testvorgang konnte nicht abgelegt werden");
            meldung = "Der Testvorgang konnte nicht abgelegt werden: " + ex.Message;
            meldungIstFehler = true;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per code position. The loop repeats 4–14 for each order, and
        // Zeile repeats 20–24 for each row.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "vorgang");
        builder.AddMarkupContent(2, "<h2>Vorgang</h2>");
        var auftraege = Dialog.Auftraege;
        if (auftraege.Count == 0)
        {
            builder.AddMarkupContent(3, "<p class=\"hinweis\">Der Vorgang entsteht, sobald das Gespräch beendet ist.</p>");
        }
        foreach (var auftrag in auftraege)
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "karte");
            builder.OpenElement(6, "table");
            Zeile(builder, "Name", auftrag.Kunde.Name);
            Zeile(builder, "Rückrufnummer", auftrag.Kunde.Telefonnummer);
            Zeile(builder, "E-Mail", auftrag.Kunde.Email);
            Zeile(builder, "Einsatzadresse", auftrag.Einsatzadresse);
            Zeile(builder, "Anliegen", auftrag.Anliegen);
            Zeile(builder, "Aufgabe", auftrag.Aufgabe);
            builder.OpenElement(7, "tr");
            builder.AddMarkupContent(8, "<th>Dringlichkeit</th>");
            builder.OpenElement(9, "td");
            // A non-emergency gets an empty class attribute.
            builder.AddAttribute(10, "class", auftrag.Dringlichkeit == Dringlichkeit.Notfall ? "notfall" : "");
            builder.AddContent(11, auftrag.Dringlichkeit);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(12, "p");
            builder.AddAttribute(13, "class", "notiz");
            builder.AddContent(14, auftrag.Zusammenfassung);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (meldung is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", meldungIstFehler ? "meldung fehler" : "meldung info");
            // AddContent encodes the text, so an exception message is shown as plain text, not
            // markup.
            builder.AddContent(17, meldung);
            if (!meldungIstFehler)
                builder.AddMarkupContent(18, " <a href=\"testvorgaenge\">Zu den Testvorgängen</a>");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private static void Zeile(RenderTreeBuilder builder, string name, string? wert)
    {
        builder.OpenElement(20, "tr");
        builder.OpenElement(21, "th");
        builder.AddContent(22, name);
        builder.CloseElement();
        builder.OpenElement(23, "td");
        // A missing value is shown as a dash.
        builder.AddContent(24, wert ?? "–");
        builder.CloseElement();
        builder.CloseElement();
    }
}
