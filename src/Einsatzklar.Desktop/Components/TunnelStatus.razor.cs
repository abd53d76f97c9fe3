/*
 * Shows the state of the shared TunnelVerbindung, colouring the box as info or error, and the
 * webhook address when one exists. It re-renders whenever the service raises Geaendert. Unless the
 * state is Gesperrt, it offers buttons to reconnect and to check reachability. The subscription is
 * made in OnInitialized and removed in Dispose, so the service drops its reference to the
 * component when the component goes away.
 */
using Einsatzklar.Infrastructure.Telefonie;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Einsatzklar.Desktop.Components;

/// <summary>
/// Zeigt, ob die öffentliche Verbindung zur Übermittlung der Anrufe steht, und die Webhook-Adresse für Twilio.
/// Fällt die Verbindung weg, nimmt Einsatzklar keine Anrufe mehr an, also muss das sichtbar sein.
/// </summary>
public class TunnelStatus : ComponentBase, IDisposable
{
    /// <summary>
    /// Shared service whose state is read and whose actions are called. The component holds no copy
    /// of that state.
    /// </summary>
    [Inject] private TunnelVerbindung Tunnel { get; set; } = default!;

    /// <summary>
    /// True while a reachability check runs, which disables its button.
    /// </summary>
    private bool pruefen;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the result is info when the state is Gesperrt, or when
    /// it is Verbunden or ExternVerbunden and Erreichbar is not false. An unchecked reachability,
    /// null, counts as reachable. Example: Verbunden with Erreichbar false gives "fehler", and so
    /// does Verbindet.
    /// </summary>
    private string Klasse => Tunnel.Zustand == TunnelZustand.Gesperrt ||
        Tunnel.Zustand is TunnelZustand.Verbunden or TunnelZustand.ExternVerbunden &&
        Tunnel.Erreichbar != false ? "info" : "fehler";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"meldung {Klasse} tunnel-status");
        builder.OpenElement(2, "strong");
        builder.AddMarkupContent(3, "Öffentliche Verbindung (");
        builder.AddContent(4, Tunnel.Bezeichnung);
        builder.AddContent(5, "): ");
        builder.AddContent(6, Text(Tunnel.Zustand));
        builder.CloseElement();
        builder.AddMarkupContent(7, "\r\n    <br>");
        builder.AddContent(8, Tunnel.Meldung);
        // Read once, so the null check and the output use the same value. The webhook line appears
        // only when an address exists.
        var adresse = Tunnel.WebhookAdresse;
        if (adresse is not null)
        {
            builder.AddMarkupContent(9, "<br>");
            builder.AddContent(10, "Webhook-Adresse für Twilio („A call comes in“, HTTP POST): ");
            builder.OpenElement(11, "code");
            builder.AddContent(12, adresse);
            builder.CloseElement();
        }
        builder.AddMarkupContent(13, "<br>");
        builder.OpenElement(14, "em");
        builder.AddContent(15, "Anrufe nimmt Einsatzklar nur an, solange dieser PC eingeschaltet ist, Einsatzklar gestartet und geöffnet bleibt und eine Internetverbindung besteht.");
        builder.CloseElement();
        // In the Gesperrt state no actions are offered.
        if (Tunnel.Zustand != TunnelZustand.Gesperrt)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "aktionen");
            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "zweitrangig");
            // Handed directly to the service. The state change that follows arrives through
            // Geaendert and triggers the re-render.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Tunnel.NeuVerbinden));
            builder.AddContent(21, "Neu verbinden");
            builder.CloseElement();
            builder.AddMarkupContent(22, "\r\n            ");
            builder.OpenElement(23, "button");
            builder.AddAttribute(24, "class", "zweitrangig");
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PruefenAsync));
            builder.AddAttribute(26, "disabled", pruefen);
            builder.AddMarkupContent(27, "Erreichbarkeit prüfen");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    protected override void OnInitialized() => Tunnel.Geaendert += Aktualisieren;

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the component's dispatcher, so the handler works
    /// whichever thread raises Geaendert. The task is discarded, so the code raising the event does
    /// not wait for the render.
    /// </summary>
    private void Aktualisieren() => _ = InvokeAsync(StateHasChanged);

    /// <summary>
    /// The finally re-enables the button even if the check throws. The exception still propagates
    /// to the event handler.
    /// </summary>
    private async Task PruefenAsync()
    {
        pruefen = true;
        try
        {
            await Tunnel.ErreichbarkeitPruefenAsync();
        }
        finally
        {
            pruefen = false;
        }
    }

    /// <summary>
    /// Maps each state to its German label. Any value not listed falls through to "beendet".
    /// </summary>
    private static string Text(TunnelZustand z) => z switch
    {
        TunnelZustand.Gesperrt => "gesperrt",
        TunnelZustand.NichtEingerichtet => "nicht eingerichtet",
        TunnelZustand.TelefonieUnvollstaendig => "wartet auf die Telefonie-Zugänge",
        TunnelZustand.ProgrammFehlt => "Programm fehlt",
        TunnelZustand.Ungueltig => "Name ungültig",
        TunnelZustand.Verbindet => "wird verbunden",
        TunnelZustand.Verbunden => "verbunden",
        TunnelZustand.ExternVerbunden => "verbunden (extern verwaltet)",
        TunnelZustand.NichtAngemeldet => "Anmeldung abgelehnt oder abgelaufen",
        TunnelZustand.Getrennt => "unterbrochen",
        _ => "beendet",
    };

    /// <summary>
    /// Removes the handler that OnInitialized added, so no render is requested after disposal.
    /// </summary>
    public void Dispose() => Tunnel.Geaendert -= Aktualisieren;
}
