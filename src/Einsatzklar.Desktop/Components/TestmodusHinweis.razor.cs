/*
 * Renders a fixed notice for test mode. It warns that the external services in use are real and
 * cost money, points to the separate test records and states how long they are kept. Only the
 * sentence naming the services depends on a parameter.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Einsatzklar.Desktop.Components;

public class TestmodusHinweis : ComponentBase
{
    /// <summary>
    /// True selects the voice test sentence naming Claude and Azure, false the test chat sentence
    /// naming Claude only.
    /// </summary>
    [Parameter] public bool MitSprache { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "meldung info testmodus-hinweis");
        builder.AddMarkupContent(2, "<strong>Testmodus.</strong> ");
        builder.AddContent(3, MitSprache
            ? "Der Sprachtest nutzt die echten Dienste von Claude und Azure"
            : "Der Test-Chat nutzt den echten Dienst von Claude");
        builder.AddMarkupContent(4, "\r\n    und verursacht dabei Kosten. Es wird nichts per E-Mail oder ins CRM gesendet, auch nicht bei Notfällen.\r\n    Die Testvorgänge liegen in einer eigenen Test-Datenbank unter ");
        builder.AddMarkupContent(5, "<a href=\"testvorgaenge\">Testvorgänge</a>, nie bei den echten Vorgängen.\r\n    <br>");
        builder.AddContent(6, "Aufbewahrung: Testvorgänge und ihre Gesprächsverläufe bleiben gespeichert, bis Sie „Testdaten löschen“ wählen. Die Löschfrist der echten Vorgänge gilt für sie nicht. Verwenden Sie im Testmodus nur erfundene Daten.");
        builder.CloseElement();
    }
}
