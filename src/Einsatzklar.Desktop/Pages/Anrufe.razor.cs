/*
 * Renders the calls page. It shows warnings about rejected calls and the state of the telephony
 * setup, then the selected call's live conversation and order view, and a table of the other
 * calls. Every frame reads fresh values from the injected AnrufVerwaltung. The page subscribes to
 * its Geaendert event so that changes raised outside the UI re-render the page and can move the
 * selection to a newly running call. Two buttons start a test call and a reachability check. While
 * each runs, a flag disables its button, and the flag is cleared in a finally block whether the
 * call succeeds or throws.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Desktop.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

[Route("/anrufe")]
public class Anrufe : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name added to every element built in code. It matches the attribute written
    /// literally into the markup strings, so a style rule keyed on it covers both kinds of element.
    /// </summary>
    private const string Bereich = "b-7qdfoksde7";

    [Inject] private AnrufVerwaltung Verwaltung { get; set; } = null!;
    [Inject] private ILogger<Anrufe> Logger { get; set; } = null!;

    /// <summary>
    /// The call shown in the large view. It is null only while no call has been picked, and it is
    /// replaced by clicks on table rows or by Aktualisieren.
    /// </summary>
    private AnrufEintrag? aktuell;
    private bool testanrufLaeuft;
    private string? meldung;
    private bool meldungIstFehler;
    private bool verbindungWirdGeprueft;
    /// <summary>
    /// Result of the last reachability check: null means reachable and is also the value before any
    /// check has finished; text is the reason it failed.
    /// </summary>
    private string? verbindungFehler;

    /// <summary>
    /// Sequence numbers are fixed per source location, which the renderer needs for diffing. The
    /// loop below reuses 97 to 115 for every row, so rows are matched by position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1 b-7qdfoksde7>Anrufe</h1>\r\n");
        builder.OpenComponent<TunnelStatus>(1);
        builder.CloseComponent();

        // The Count check guards the index Count - 1 below. The last entry is shown as the most
        // recent time, e.g. entries at 09:10 and 11:42 show "2 ... (zuletzt 11:42)".
        var gesperrt = Verwaltung.GesperrteAnrufe;
        if (gesperrt.Count > 0)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "meldung fehler");
            builder.AddAttribute(4, Bereich);
            builder.AddContent(5, gesperrt.Count);
            builder.AddMarkupContent(6, " Anruf(e) seit dem Start nicht angenommen: Die gewählte Branche ist nur für den Testbetrieb\r\n        freigegeben (zuletzt ");
            builder.AddContent(7, gesperrt[gesperrt.Count - 1].ToString("HH:mm"));
            builder.AddMarkupContent(8, "). Sie hörten eine kurze Ansage und wurden ohne Gespräch und ohne Weiterleitung beendet.\r\n    ");
            builder.CloseElement();
        }

        // The property pattern is false when Annahme is null, so a missing setting shows no
        // warning; only an explicit false does.
        if (Verwaltung.Annahme is { AssistentAktiv: false })
        {
            builder.AddMarkupContent(9, "<div class=\"meldung fehler\" b-7qdfoksde7>\r\n        Der Assistent ist ausgeschaltet (Einstellungen → Anrufannahme). Anrufer hören eine kurze Ansage, dann wird aufgelegt.\r\n    </div>");
        }

        var inaktiv = Verwaltung.InaktivAbgewieseneAnrufe;
        if (inaktiv.Count > 0)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "meldung info");
            builder.AddAttribute(12, Bereich);
            builder.AddContent(13, inaktiv.Count);
            builder.AddMarkupContent(14, " Anruf(e) seit dem Start nicht angenommen, weil der Assistent laut Anrufannahme nicht\r\n        aktiv war (zuletzt ");
            builder.AddContent(15, inaktiv[inaktiv.Count - 1].ToString("HH:mm"));
            builder.AddMarkupContent(16, "). Sie hörten die Ansage und wurden ohne Gespräch\r\n        und ohne Weiterleitung beendet.\r\n    ");
            builder.CloseElement();
        }

        // The three telephony branches are exclusive. An unconfigured setup shows its hint, a
        // configured setup with a fault shows the fault, and only a working setup gets the test
        // call and reachability controls.
        if (!Verwaltung.Telefonie.IstKonfiguriert)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "meldung info");
            builder.AddAttribute(19, Bereich);
            builder.AddMarkupContent(20, "\r\n        Die Telefonie ist noch nicht eingerichtet. ");
            builder.AddContent(21, Verwaltung.Telefonie.Hinweis);
            builder.AddMarkupContent(22, "\r\n        Bitte die fehlenden Werte als User Secrets eintragen und die App neu starten.\r\n    ");
            builder.CloseElement();
        }
        else if (Verwaltung.Telefonie.Stoerung is { } stoerung)
        {
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "meldung fehler");
            builder.AddAttribute(25, Bereich);
            builder.AddMarkupContent(26, "Die Telefonie ist nicht verfügbar. ");
            builder.AddContent(27, stoerung);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "steuerung");
            builder.AddAttribute(30, Bereich);
            // Without a target number there is no test call button, only a hint; incoming calls
            // still work.
            if (Verwaltung.Telefonie.TestZielnummer is { } zielnummer)
            {
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TestanrufAsync));
                builder.AddAttribute(33, "disabled", testanrufLaeuft);
                builder.AddAttribute(34, Bereich);
                builder.AddContent(35, "Testanruf an ");
                builder.AddContent(36, zielnummer);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(37, "<span class=\"hinweis\" b-7qdfoksde7>Für den Testanruf fehlt Twilio:TestZielnummer.</span>");
            }
            builder.AddMarkupContent(38, "<span class=\"hinweis\" b-7qdfoksde7>Eingehende Anrufe auf der Twilio-Nummer werden automatisch angenommen.</span>");
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "steuerung");
            builder.AddAttribute(41, Bereich);
            // The flag check comes first, so the checking text replaces both the success and the
            // failure display while a check is running.
            if (verbindungWirdGeprueft)
            {
                builder.AddMarkupContent(42, "<span class=\"hinweis\" b-7qdfoksde7>Verbindung über den Tunnel wird geprüft …</span>");
            }
            else if (verbindungFehler == null)
            {
                builder.AddMarkupContent(43, "<span class=\"verbunden\" b-7qdfoksde7>✓ Twilio kann die App erreichen.</span>");
            }
            else
            {
                builder.OpenElement(44, "span");
                builder.AddAttribute(45, "class", "meldung fehler");
                builder.AddAttribute(46, Bereich);
                builder.AddContent(47, "Twilio kann die App nicht erreichen: ");
                builder.AddContent(48, verbindungFehler);
                builder.CloseElement();
            }
            builder.OpenElement(49, "button");
            builder.AddAttribute(50, "class", "zweitrangig");
            builder.AddAttribute(51, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, VerbindungPruefenAsync));
            builder.AddAttribute(52, "disabled", verbindungWirdGeprueft);
            builder.AddAttribute(53, Bereich);
            builder.AddMarkupContent(54, "Verbindung prüfen");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (meldung != null)
        {
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "meldung " + (meldungIstFehler ? "fehler" : "info"));
            builder.AddAttribute(57, Bereich);
            builder.AddContent(58, meldung);
            builder.CloseElement();
        }

        // The header label comes from the call's direction, so outgoing calls are labelled as test
        // calls.
        if (aktuell != null)
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "kopfzeile");
            builder.AddAttribute(61, Bereich);
            builder.OpenElement(62, "strong");
            builder.AddAttribute(63, Bereich);
            builder.AddContent(64, aktuell.Anruf.Richtung == AnrufRichtung.Ausgehend ? "Testanruf" : "Anruf");
            builder.CloseElement();
            builder.AddMarkupContent(65, "\r\n        ");
            builder.OpenElement(66, "span");
            builder.AddAttribute(67, Bereich);
            builder.AddContent(68, "seit ");
            builder.AddContent(69, aktuell.Beginn.ToString("HH:mm:ss"));
            builder.CloseElement();
            builder.AddMarkupContent(70, "\r\n        ");
            builder.OpenElement(71, "span");
            builder.AddAttribute(72, "class", "zustand " + StatusKlasse(aktuell));
            builder.AddAttribute(73, Bereich);
            builder.AddContent(74, StatusText(aktuell));
            builder.CloseElement();
            if (aktuell.Fehler != null)
            {
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "hinweis");
                builder.AddAttribute(77, Bereich);
                builder.AddContent(78, aktuell.Fehler);
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "seite");
            builder.AddAttribute(81, Bereich);
            builder.OpenElement(82, "section");
            builder.AddAttribute(83, "class", "links");
            builder.AddAttribute(84, Bereich);
            builder.OpenComponent<GespraechsVerlauf>(85);
            builder.AddComponentParameter(86, "Dialog", aktuell.Gespraech.Dialog);
            builder.AddComponentParameter(87, "Zwischentext", aktuell.Gespraech.Zwischentext);
            // The conversation view is told to show a waiting state only while the speech state is
            // Denkt.
            builder.AddComponentParameter(88, "Wartet", aktuell.Gespraech.Zustand == Core.Sprache.SprachZustand.Denkt);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\r\n        ");
            builder.OpenComponent<AuftragAnzeige>(90);
            builder.AddComponentParameter(91, "Dialog", aktuell.Gespraech.Dialog);
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The table is built only with at least two calls, because one of them is normally the
        // call in the large view and the Where below leaves it out. For example, three calls with
        // one selected give two rows.
        if (Verwaltung.Anrufe.Count > 1)
        {
            builder.AddMarkupContent(92, "<h2 b-7qdfoksde7>Frühere Anrufe</h2>\r\n    ");
            builder.OpenElement(93, "table");
            builder.AddAttribute(94, "class", "liste");
            builder.AddAttribute(95, Bereich);
            builder.AddMarkupContent(96, "<tr b-7qdfoksde7><th b-7qdfoksde7>Beginn</th><th b-7qdfoksde7>Art</th><th b-7qdfoksde7>Status</th><th b-7qdfoksde7>Vorgang</th></tr>");
            foreach (var anruf in Verwaltung.Anrufe.Where(a => a != aktuell))
            {
                builder.OpenElement(97, "tr");
                // foreach gives each iteration its own anruf, so each row's click handler selects
                // its own entry. EventCallback re-renders after the click.
                builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { aktuell = anruf; }));
                builder.AddAttribute(99, "class", "klickbar");
                builder.AddAttribute(100, Bereich);
                builder.OpenElement(101, "td");
                builder.AddAttribute(102, Bereich);
                builder.AddContent(103, anruf.Beginn.ToString("HH:mm:ss"));
                builder.CloseElement();
                builder.AddMarkupContent(104, "\r\n                ");
                builder.OpenElement(105, "td");
                builder.AddAttribute(106, Bereich);
                builder.AddContent(107, anruf.Anruf.Richtung == AnrufRichtung.Ausgehend ? "Testanruf" : "Eingehend");
                builder.CloseElement();
                builder.AddMarkupContent(108, "\r\n                ");
                builder.OpenElement(109, "td");
                builder.AddAttribute(110, Bereich);
                builder.AddContent(111, StatusText(anruf));
                builder.CloseElement();
                builder.AddMarkupContent(112, "\r\n                ");
                builder.OpenElement(113, "td");
                builder.AddAttribute(114, Bereich);
                var auftraege = anruf.Gespraech.Dialog.Auftraege.Count;
                // Order count wording: 0 gives "–", 1 gives "zu prüfen", 3 gives "3 zu prüfen".
                builder.AddContent(115, auftraege == 0 ? "–" : auftraege == 1 ? "zu prüfen" : $"{auftraege} zu prüfen");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }

    protected override void OnInitialized()
    {
        // Starts on the first entry, which Aktualisieren treats as the newest. With no calls yet,
        // aktuell stays null and the large view is not rendered.
        aktuell = Verwaltung.Anrufe.FirstOrDefault();
        // Must be paired with the removal in Dispose, otherwise Verwaltung keeps calling
        // Aktualisieren on a page that is gone.
        Verwaltung.Geaendert += Aktualisieren;
    }

    protected override async Task OnInitializedAsync()
    {
        // The first check runs only when the controls that show its result are rendered; it uses
        // the same method as the button.
        if (Verwaltung.Telefonie.IstKonfiguriert && Verwaltung.Telefonie.Stoerung == null)
            await VerbindungPruefenAsync();
    }

    private async Task VerbindungPruefenAsync()
    {
        // StateHasChanged before the await lets the checking text and the disabled button appear
        // while the check runs. If the check throws, verbindungFehler keeps its previous value and
        // the exception continues to the caller.
        verbindungWirdGeprueft = true;
        StateHasChanged();
        try { verbindungFehler = await Verwaltung.Telefonie.VerbindungPruefenAsync(); }
        finally { verbindungWirdGeprueft = false; }
    }

    private void Aktualisieren()
    {
        // Geaendert may be raised off the renderer's context, so the update runs through
        // InvokeAsync. The returned task is discarded and not awaited.
        _ = InvokeAsync(() =>
        {
            // Neuester Anruf bekommt das ganze Fenster, solange er läuft.
            var neuester = Verwaltung.Anrufe.FirstOrDefault();
            // Only a running newest call takes over the view. While one runs, every change snaps
            // the selection back to it even if the user clicked an older row. Once it has ended,
            // the user's choice stays.
            if (neuester is { Status: AnrufStatus.Laeuft })
                aktuell = neuester;
            StateHasChanged();
        });
    }

    private async Task TestanrufAsync()
    {
        // No explicit render here. The EventCallback renders after the handler first yields, which
        // shows the disabled button, and again when it completes, which shows the message.
        testanrufLaeuft = true;
        meldung = null;
        try
        {
            await Verwaltung.Telefonie.TestanrufStartenAsync();
            meldung = "Testanruf wird aufgebaut. Gehen Sie an Ihr Handy und sprechen Sie wie ein Kunde.";
            meldungIstFehler = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Testanruf konnte nicht gestartet werden");
            meldung = $"Testanruf konnte nicht gestartet werden: {ex.Message}";
            meldungIstFehler = true;
        }
        finally { testanrufLaeuft = false; }
    }

    /// <summary>
    /// A running call shows its speech state, with "Verbunden" for any state not listed. Ended
    /// calls show Weitergeleitet or Fehler, and any other status shows "Beendet".
    /// </summary>
    private static string StatusText(AnrufEintrag anruf) => anruf.Status switch
    {
        AnrufStatus.Laeuft => anruf.Gespraech.Zustand switch
        {
            Core.Sprache.SprachZustand.HoertZu => "Hört zu",
            Core.Sprache.SprachZustand.WartetAufSatzende => "Wartet auf Satzende",
            Core.Sprache.SprachZustand.Denkt => "Denkt nach",
            Core.Sprache.SprachZustand.Spricht => "Spricht",
            _ => "Verbunden",
        },
        AnrufStatus.Weitergeleitet => "Weitergeleitet",
        AnrufStatus.Fehler => "Fehler",
        _ => "Beendet",
    };

    /// <summary>
    /// The CSS class is the lowercased enum name, e.g. WartetAufSatzende becomes
    /// "wartetaufsatzende". Any call that is not running gets "beendet".
    /// </summary>
    private static string StatusKlasse(AnrufEintrag anruf)
        => anruf.Status == AnrufStatus.Laeuft ? anruf.Gespraech.Zustand.ToString().ToLowerInvariant() : "beendet";

    public void Dispose() => Verwaltung.Geaendert -= Aktualisieren;
}
