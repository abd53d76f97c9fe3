using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Einsatzklar.Desktop.Components;

/// <summary>
/// Der Gesprächsverlauf zwischen Anrufer und Assistent, dazu die Worte des Anrufers, solange er
/// noch spricht, und ein Hinweis, während der Assistent nachdenkt.
/// </summary>
public class GespraechsVerlauf : ComponentBase
{
    [Parameter] public TelefonDialog Dialog { get; set; } = default!;

    /// <summary>Das noch nicht abgeschlossene Zwischenergebnis der Spracherkennung.</summary>
    [Parameter] public string? Zwischentext { get; set; }

    /// <summary>Der Assistent bereitet seine Antwort vor.</summary>
    [Parameter] public bool Wartet { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "verlauf");
        // Kopie: der Verlauf eines laufenden Anrufs wächst auf einem anderen Faden.
        foreach (var nachricht in Dialog.Verlauf.ToArray())
        {
            // Every speaker other than the caller is shown as the assistant.
            var anrufer = nachricht.Sprecher == Sprecher.Anrufer;
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", anrufer ? "nachricht anrufer" : "nachricht assistent");
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "sprecher");
            builder.AddContent(6, anrufer ? "Anrufer" : "Assistent");
            builder.CloseElement();
            // AddContent encodes the message text. Markup content is used only for fixed strings.
            builder.AddContent(7, nachricht.Text);
            builder.CloseElement();
        }
        // Interim text that is empty or only whitespace is not shown.
        if (!string.IsNullOrWhiteSpace(Zwischentext))
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "nachricht anrufer zwischentext");
            builder.AddMarkupContent(10, "<span class=\"sprecher\">Anrufer</span>");
            // The appended ellipsis marks the caller's words as unfinished.
            builder.AddContent(11, Zwischentext + " …");
            builder.CloseElement();
        }
        // The waiting hint always comes last, after any interim text.
        if (Wartet)
        {
            builder.AddMarkupContent(12, "<div class=\"nachricht assistent wartet\"><span class=\"sprecher\">Assistent</span>denkt nach …</div>");
        }
        builder.CloseElement();
    }
}
