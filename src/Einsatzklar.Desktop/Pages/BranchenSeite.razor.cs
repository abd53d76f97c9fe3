/*
 * Lets the user edit a working copy of the active branch: its tasks, each task's fields and
 * instructions, and its conversation guides. The markup is built by hand in BuildRenderTree and
 * split across helper methods that take fixed ranges of sequence numbers. OnInitializedAsync calls
 * LadenAsync, which fills auswahl and the saved-state labels from BranchenVerwaltung and then
 * calls Bearbeiten to set bearbeitung and seed neueFelder; the form appears only after that. Event
 * handlers change bearbeitung and the per-task dictionaries in memory. Nothing is persisted until
 * SpeichernAsync passes the working copy to BranchenVerwaltung.SpeichernAsync, and it then reloads
 * through LadenAsync.
 */
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop.Pages;

/// <summary>
/// Bearbeitung der aktiven Branche: Aufgaben, Felder, Anweisungen und Gesprächsleitfäden.
/// Änderungen gelten erst nach Speichern und für das nächste Gespräch.
/// </summary>
[Route("/branche")]
public class BranchenSeite : ComponentBase
{
    /// <summary>Attribut der isolierten Stilregeln dieser Seite.</summary>
    private const string Bereich = "b-mhxa25gxl8";

    /// <summary>
    /// Provides the branch list, the active and saved branches, the creation of custom branches,
    /// saving, and the static key helpers SchluesselAus and Eindeutig.
    /// </summary>
    [Inject] private BranchenVerwaltung Verwaltung { get; set; } = null!;
    /// <summary>
    /// Produces guide suggestions for a task and holds the static rules for taking a suggestion
    /// over.
    /// </summary>
    [Inject] private LeitfadenGenerator Leitfaeden { get; set; } = null!;
    [Inject] private ILogger<BranchenSeite> Logger { get; set; } = null!;
    /// <summary>
    /// Its IstAbnahme flag disables saving and guide generation on this page.
    /// </summary>
    [Inject] private Betriebsmodus Modus { get; set; } = null!;

    /// <summary>Eingebettet im Assistent: ohne eigene Überschrift.</summary>
    [Parameter]
    public bool Eingebettet { get; set; }

    /// <summary>
    /// The branch being edited, set only by Bearbeiten. While it is null, BuildRenderTree shows
    /// just the loading text.
    /// </summary>
    private Branche? bearbeitung;
    /// <summary>
    /// Branches offered in the selector. BrancheGewaehlt looks up the chosen key here, so a key
    /// missing from this list cannot be switched to.
    /// </summary>
    private IReadOnlyList<Branche> auswahl = Array.Empty<Branche>();
    private string gespeichertName = "";
    /// <summary>
    /// True when the active branch's key is not among the saved branches, which is shown as
    /// "Standard, noch nichts gespeichert".
    /// </summary>
    private bool gespeichertIstStandard;
    private string neueBranche = "";
    private string neueAufgabe = "";
    /// <summary>
    /// Text typed into each task's "new field" input, keyed by task key. The indexer in
    /// AufgabeRendern needs an entry for every task in bearbeitung, so Bearbeiten and
    /// AufgabeHinzufuegen add one for each task they create.
    /// </summary>
    private readonly Dictionary<string, string> neueFelder = new();
    /// <summary>
    /// Handlers give this a new list instead of clearing it. A non-empty list renders the "Nicht
    /// gespeichert" box.
    /// </summary>
    private List<string> fehler = new();
    private string? meldung;
    private bool speichern;
    /// <summary>
    /// Pending guide suggestions keyed by VorschlagSchluessel ("branch/task"), so that a suggestion
    /// belongs to one task of one branch.
    /// </summary>
    private readonly Dictionary<string, string> vorschlaege = new();
    /// <summary>
    /// Generation error texts under the same "branch/task" keys as vorschlaege.
    /// </summary>
    private readonly Dictionary<string, string> leitfadenFehler = new();
    /// <summary>
    /// Key of the task whose guide is being generated, or null when none is. While it is set, every
    /// create button is disabled, so at most one generation runs at a time.
    /// </summary>
    private string? inErstellung;
    /// <summary>
    /// Key of the suggestion whose replace-or-append question is open. It is null when no question
    /// is shown.
    /// </summary>
    private string? ersetzenFragen;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // When embedded, the page heading is left out and the rest renders unchanged.
        if (!Eingebettet)
        {
            builder.AddMarkupContent(0, "<h1 b-mhxa25gxl8>Branche &amp; Aufgaben</h1>");
        }
        builder.AddMarkupContent(1, "<p class=\"hinweis\" b-mhxa25gxl8>\n    Der Assistent führt das Gespräch nach der gespeicherten Branche: aktive Aufgaben, Felder, Anweisungen und Gesprächsleitfäden.\n    Änderungen gelten ab dem nächsten Gespräch, nachdem sie gespeichert sind. Feste Sicherheits- und Notfallregeln gelten immer.\n    Gewerke, Öffnungszeiten, Rufnummern und die Gesprächsgestaltung stehen unter „Einstellungen“.\n</p>");
        // Before LadenAsync has finished, only the hint and the loading text are rendered.
        if (bearbeitung is null)
        {
            builder.AddMarkupContent(2, "<p b-mhxa25gxl8>Wird geladen …</p>");
            return;
        }

        // Renders in a fixed order: branch card, one card per task in list order, then the closing
        // card with new-task input, messages and save buttons.
        BrancheRendern(builder, bearbeitung);
        foreach (var aufgabe in bearbeitung.Aufgaben)
        {
            AufgabeRendern(builder, bearbeitung, aufgabe);
        }
        AbschlussRendern(builder);
    }

    /// <summary>
    /// Builds the branch card: a selector over auswahl, the name input, the saved-state hint,
    /// warnings for open or test-only content, and the row for creating a custom branch. It uses
    /// sequence numbers 3 to 61.
    /// </summary>
    private void BrancheRendern(RenderTreeBuilder builder, Branche branche)
    {
        builder.OpenElement(3, "section");
        builder.AddAttribute(4, "class", "karte");
        builder.AddAttribute(5, Bereich);
        builder.AddMarkupContent(6, "<h2 b-mhxa25gxl8>Branche</h2>\n    ");

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "formular");
        builder.AddAttribute(9, Bereich);

        builder.OpenElement(10, "label");
        builder.AddAttribute(11, Bereich);
        builder.AddMarkupContent(12, "\n            Branche des Betriebs\n            ");
        builder.OpenElement(13, "select");
        // The select has no value binding. The shown choice comes from the selected attribute on
        // each option, and a change goes to BrancheGewaehlt.
        builder.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, BrancheGewaehlt));
        builder.AddAttribute(15, Bereich);
        foreach (var eintrag in auswahl)
        {
            builder.OpenElement(16, "option");
            builder.AddAttribute(17, "value", eintrag.Schluessel);
            // Blazor leaves out a boolean attribute whose value is false, so only the option
            // matching the edited branch's key gets selected.
            builder.AddAttribute(18, "selected", eintrag.Schluessel == branche.Schluessel);
            builder.AddAttribute(19, Bereich);
            builder.AddContent(20, eintrag.Name);
            builder.AddContent(21, eintrag.Vorlage is null ? " (eigene Branche)" : "");
            builder.CloseElement();
        }
        // A branch created by EigeneBrancheAsync is not in auswahl yet. This extra option keeps
        // the selector showing it and marks it as unsaved.
        if (auswahl.All(b => b.Schluessel != branche.Schluessel))
        {
            builder.OpenElement(22, "option");
            builder.AddAttribute(23, "value", branche.Schluessel);
            builder.AddAttribute(24, "selected");
            builder.AddAttribute(25, Bereich);
            builder.AddContent(26, branche.Name);
            builder.AddContent(27, " (neu, noch nicht gespeichert)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(28, "\n        ");
        builder.OpenElement(29, "label");
        builder.AddAttribute(30, Bereich);
        builder.AddContent(31, "Name der Branche ");
        builder.OpenElement(32, "input");
        builder.AddAttribute(33, "value", BindConverter.FormatValue(branche.Name));
        // The binder writes straight into the working copy on change. The edit stays in memory
        // until it is saved.
        builder.AddAttribute(34, "onchange", EventCallback.Factory.CreateBinder(this, wert => branche.Name = wert, branche.Name));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(35, Bereich);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(36, "\n    ");
        builder.OpenElement(37, "p");
        builder.AddAttribute(38, "class", "hinweis");
        builder.AddAttribute(39, Bereich);
        builder.AddMarkupContent(40, "\n        Gespeichert ist: ");
        builder.OpenElement(41, "strong");
        builder.AddAttribute(42, Bereich);
        builder.AddContent(43, gespeichertName);
        builder.CloseElement();
        // Appended only when the active branch is not among the saved ones, as set in LadenAsync.
        builder.AddContent(44, gespeichertIstStandard ? " (Standard, noch nichts gespeichert)" : "");
        builder.AddMarkupContent(45, ".\n        Eine andere Branche gilt erst nach „Speichern und als Branche wählen“.\n    ");
        builder.CloseElement();

        // Flags of the edited branch that only add warnings. The form stays editable either way.
        if (branche.InhaltOffen)
        {
            builder.AddMarkupContent(46, "<div class=\"meldung info\" b-mhxa25gxl8>Inhalt noch festzulegen: Diese Vorlage enthält bisher nur die Auffangaufgabe (allgemeine Anfrage/Rückrufbitte).</div>");
        }
        if (branche.NurTestbetrieb)
        {
            builder.AddMarkupContent(47, "<div class=\"meldung fehler\" b-mhxa25gxl8>\n            Nur Testbetrieb: Diese Branche ist vor einem Liveeinsatz gesondert zu prüfen. Solange sie gewählt ist, nimmt der Assistent\n            keine echten Telefonanrufe an (technische Sperre); Test-Chat und Sprachtest funktionieren.\n        </div>");
        }

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "zeile neu");
        builder.AddAttribute(50, Bereich);
        builder.OpenElement(51, "input");
        builder.AddAttribute(52, "placeholder", "Name einer eigenen Branche");
        builder.AddAttribute(53, "value", BindConverter.FormatValue(neueBranche));
        builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, wert => neueBranche = wert, neueBranche));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(55, Bereich);
        builder.CloseElement();
        builder.AddMarkupContent(56, "\n        ");
        builder.OpenElement(57, "button");
        builder.AddAttribute(58, "class", "zweitrangig");
        // The click starts EigeneBrancheAsync with the current text of neueBranche.
        builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EigeneBrancheAsync));
        builder.AddAttribute(60, Bereich);
        builder.AddContent(61, "Eigene Branche anlegen");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one task card: the heading with key and catch-all badge, the edit form, the guide
    /// area, the fields table, and the add-field and remove-task row. Sequence numbers 62 to 151
    /// and 215 to 288 are used here, and LeitfadenRendern fills 152 to 214 in between.
    /// </summary>
    private void AufgabeRendern(RenderTreeBuilder builder, Branche branche, Aufgabe aufgabe)
    {
        builder.OpenElement(62, "section");
        builder.AddAttribute(63, "class", "karte");
        builder.AddAttribute(64, Bereich);

        builder.OpenElement(65, "h2");
        builder.AddAttribute(66, Bereich);
        // Falls back to the task key when the name is blank, so the heading is never empty.
        builder.AddContent(67, string.IsNullOrWhiteSpace(aufgabe.Name) ? aufgabe.Schluessel : aufgabe.Name);
        builder.AddMarkupContent(68, "\n            ");
        builder.OpenElement(69, "span");
        builder.AddAttribute(70, "class", "schluessel");
        builder.AddAttribute(71, Bereich);
        builder.AddContent(72, aufgabe.Schluessel);
        builder.CloseElement();
        if (aufgabe.IstAuffangaufgabe)
        {
            builder.AddMarkupContent(73, "<span class=\"marke\" b-mhxa25gxl8>Auffangaufgabe</span>");
        }
        builder.CloseElement();

        builder.AddMarkupContent(74, "\n        ");
        builder.OpenElement(75, "div");
        builder.AddAttribute(76, "class", "formular");
        builder.AddAttribute(77, Bereich);

        builder.OpenElement(78, "label");
        builder.AddAttribute(79, "class", "haken");
        builder.AddAttribute(80, Bereich);
        builder.OpenElement(81, "input");
        builder.AddAttribute(82, "type", "checkbox");
        // The catch-all task's checkbox is disabled, so its active state cannot be changed here.
        builder.AddAttribute(83, "disabled", aufgabe.IstAuffangaufgabe);
        builder.AddAttribute(84, "checked", BindConverter.FormatValue(aufgabe.Aktiv));
        builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, wert => aufgabe.Aktiv = wert, aufgabe.Aktiv));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(86, Bereich);
        builder.CloseElement();
        builder.AddMarkupContent(87, "\n                aktiv");
        builder.AddContent(88, aufgabe.IstAuffangaufgabe ? " (die Auffangaufgabe ist immer aktiv)" : "");
        builder.CloseElement();

        builder.AddMarkupContent(89, "\n            ");
        builder.OpenElement(90, "label");
        builder.AddAttribute(91, Bereich);
        builder.AddContent(92, "Name ");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "value", BindConverter.FormatValue(aufgabe.Name));
        builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, wert => aufgabe.Name = wert, aufgabe.Name));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(96, Bereich);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(97, "\n            ");
        builder.OpenElement(98, "label");
        builder.AddAttribute(99, Bereich);
        builder.AddContent(100, "Ziel ");
        builder.OpenElement(101, "textarea");
        builder.AddAttribute(102, "rows", "2");
        builder.AddAttribute(103, "value", BindConverter.FormatValue(aufgabe.Ziel));
        builder.AddAttribute(104, "onchange", EventCallback.Factory.CreateBinder(this, wert => aufgabe.Ziel = wert, aufgabe.Ziel));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(105, Bereich);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(106, "\n            ");
        builder.OpenElement(107, "label");
        builder.AddAttribute(108, Bereich);
        builder.AddMarkupContent(109, "\n                Besondere Anweisungen (feste Sicherheitsregeln haben immer Vorrang)\n                ");
        builder.OpenElement(110, "textarea");
        builder.AddAttribute(111, "rows", "3");
        builder.AddAttribute(112, "value", BindConverter.FormatValue(aufgabe.Anweisungen));
        builder.AddAttribute(113, "onchange", EventCallback.Factory.CreateBinder(this, wert => aufgabe.Anweisungen = wert, aufgabe.Anweisungen));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(114, Bereich);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(115, "\n            ");
        builder.OpenElement(116, "label");
        builder.AddAttribute(117, Bereich);
        builder.AddMarkupContent(118, "\n                Weiterverarbeitung nach der Freigabe (nichts geht ohne Ihre Freigabe hinaus)\n                ");
        builder.OpenElement(119, "select");
        builder.AddAttribute(120, "value", BindConverter.FormatValue(aufgabe.Weiterverarbeitung));
        // The typed binder converts the chosen option value back to the Weiterverarbeitung enum
        // before it is assigned.
        builder.AddAttribute(121, "onchange", EventCallback.Factory.CreateBinder<Weiterverarbeitung>(this, wert => aufgabe.Weiterverarbeitung = wert, aufgabe.Weiterverarbeitung));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(122, Bereich);
        // Each option call takes four sequence numbers starting at the given one. That is why the
        // starts are 123, 128, 133 and 138, with the markup between them on the free number.
        WeiterverarbeitungOption(builder, 123, Weiterverarbeitung.EmailUndCrm, "E-Mail und CRM (Standard)");
        builder.AddMarkupContent(127, "\n                    ");
        WeiterverarbeitungOption(builder, 128, Weiterverarbeitung.Email, "nur E-Mail");
        builder.AddMarkupContent(132, "\n                    ");
        WeiterverarbeitungOption(builder, 133, Weiterverarbeitung.Crm, "nur CRM");
        builder.AddMarkupContent(137, "\n                    ");
        WeiterverarbeitungOption(builder, 138, Weiterverarbeitung.NurSpeichern, "nur speichern (keine E-Mail, kein CRM)");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(142, "\n            ");
        builder.OpenElement(143, "label");
        builder.AddAttribute(144, Bereich);
        builder.AddMarkupContent(145, "\n                Gesprächsleitfaden (gilt erst nach „Speichern“; feste Sicherheitsregeln haben immer Vorrang)\n                ");
        builder.OpenElement(146, "textarea");
        builder.AddAttribute(147, "rows", "6");
        builder.AddAttribute(148, "placeholder", "Noch kein Leitfaden. Ohne Leitfaden führt der Assistent das Gespräch nach Ziel, Feldern und Anweisungen.");
        builder.AddAttribute(149, "value", BindConverter.FormatValue(aufgabe.Leitfaden));
        builder.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder(this, wert => aufgabe.Leitfaden = wert, aufgabe.Leitfaden));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(151, Bereich);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Rendered between the guide textarea and the fields table, using sequence numbers 152 to
        // 214.
        LeitfadenRendern(builder, aufgabe);

        builder.AddMarkupContent(215, "\n\n        ");
        builder.OpenElement(216, "table");
        builder.AddAttribute(217, "class", "felder");
        builder.AddAttribute(218, Bereich);
        builder.AddMarkupContent(219, "<thead b-mhxa25gxl8><tr b-mhxa25gxl8><th b-mhxa25gxl8>Bezeichnung</th><th b-mhxa25gxl8>Schlüssel</th><th b-mhxa25gxl8>Typ</th><th b-mhxa25gxl8>Pflicht</th><th b-mhxa25gxl8>Auswahlwerte (mit Komma trennen)</th><th b-mhxa25gxl8></th></tr></thead>\n            ");
        builder.OpenElement(220, "tbody");
        builder.AddAttribute(221, Bereich);
        foreach (var feld in aufgabe.Felder)
        {
            FeldRendern(builder, aufgabe, feld);
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(269, "\n        ");
        builder.OpenElement(270, "div");
        builder.AddAttribute(271, "class", "zeile neu");
        builder.AddAttribute(272, Bereich);
        builder.OpenElement(273, "input");
        builder.AddAttribute(274, "placeholder", "Bezeichnung eines neuen Felds");
        // Reads this task's entry through the indexer. It relies on the entry that Bearbeiten or
        // AufgabeHinzufuegen created for the task key.
        builder.AddAttribute(275, "value", BindConverter.FormatValue(neueFelder[aufgabe.Schluessel]));
        builder.AddAttribute(276, "onchange", EventCallback.Factory.CreateBinder(this, wert => neueFelder[aufgabe.Schluessel] = wert, neueFelder[aufgabe.Schluessel]));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(277, Bereich);
        builder.CloseElement();
        builder.AddMarkupContent(278, "\n            ");
        builder.OpenElement(279, "button");
        builder.AddAttribute(280, "class", "zweitrangig");
        // The lambda captures this card's task, so FeldHinzufuegen reads that task's own
        // neueFelder entry.
        builder.AddAttribute(281, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FeldHinzufuegen(aufgabe)));
        builder.AddAttribute(282, Bereich);
        builder.AddMarkupContent(283, "Feld hinzufügen");
        builder.CloseElement();
        // The catch-all task gets no remove button, so it stays in the list.
        if (!aufgabe.IstAuffangaufgabe)
        {
            builder.OpenElement(284, "button");
            builder.AddAttribute(285, "class", "zweitrangig");
            // Removal acts on the working copy only. The task returns if the user discards
            // changes.
            builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => branche.Aufgaben.Remove(aufgabe)));
            builder.AddAttribute(287, Bereich);
            builder.AddContent(288, "Aufgabe entfernen");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Writes one option using four consecutive sequence numbers, from sequenz to sequenz + 3.
    /// Callers must leave that gap between starts.
    /// </summary>
    private static void WeiterverarbeitungOption(RenderTreeBuilder builder, int sequenz, Weiterverarbeitung wert, string text)
    {
        builder.OpenElement(sequenz, "option");
        builder.AddAttribute(sequenz + 1, "value", wert);
        builder.AddAttribute(sequenz + 2, Bereich);
        builder.AddContent(sequenz + 3, text);
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the guide suggestion state for one task. With no suggestion there is a create button.
    /// While this task is generating a progress line shows, and a stored error appears as a
    /// message. With a suggestion there is an editable draft plus take-over and discard buttons, or
    /// the replace-or-append question.
    /// </summary>
    private void LeitfadenRendern(RenderTreeBuilder builder, Aufgabe aufgabe)
    {
        var vorschlagSchluessel = VorschlagSchluessel(aufgabe);
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "leitfaden");
        builder.AddAttribute(154, Bereich);

        // The create button appears only while the task has no pending suggestion. Discarding or
        // taking over the suggestion brings it back.
        if (!vorschlaege.ContainsKey(vorschlagSchluessel))
        {
            builder.OpenElement(155, "div");
            builder.AddAttribute(156, "class", "zeile");
            builder.AddAttribute(157, Bereich);
            builder.OpenElement(158, "button");
            builder.AddAttribute(159, "class", "zweitrangig");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LeitfadenErstellenAsync(aufgabe)));
            // Disabled while any task is generating or in acceptance mode. LeitfadenErstellenAsync
            // checks the same conditions again.
            builder.AddAttribute(161, "disabled", inErstellung is not null || Modus.IstAbnahme);
            builder.AddAttribute(162, Bereich);
            builder.AddMarkupContent(163, "Gesprächsleitfaden mit KI erstellen");
            builder.CloseElement();
            builder.AddMarkupContent(164, "\n                    ");
            builder.AddMarkupContent(165, "<span class=\"hinweis\" b-mhxa25gxl8>\n                        Ruft Claude auf (kostenpflichtig). Übertragen werden nur Branche, Aufgabe, Ziel, Felder und Anweisungen,\n                        keine Kunden- oder Gesprächsdaten. Der Vorschlag ersetzt nichts automatisch.\n                    </span>");
            builder.CloseElement();
        }

        // The progress line shows only on the card whose key matches the generation in progress.
        if (inErstellung == vorschlagSchluessel)
        {
            builder.AddMarkupContent(166, "<p class=\"hinweis\" b-mhxa25gxl8>Der Leitfaden wird erstellt …</p>");
        }

        if (leitfadenFehler.TryGetValue(vorschlagSchluessel, out var leitfadenMeldung))
        {
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "meldung fehler");
            builder.AddAttribute(169, Bereich);
            builder.AddContent(170, leitfadenMeldung);
            builder.CloseElement();
        }

        if (vorschlaege.ContainsKey(vorschlagSchluessel))
        {
            builder.OpenElement(171, "label");
            builder.AddAttribute(172, Bereich);
            builder.AddMarkupContent(173, "\n                    KI-Vorschlag (Entwurf, noch nicht übernommen; hier frei bearbeitbar)\n                    ");
            builder.OpenElement(174, "textarea");
            builder.AddAttribute(175, "rows", "10");
            builder.AddAttribute(176, "value", BindConverter.FormatValue(vorschlaege[vorschlagSchluessel]));
            // Edits to the draft stay in vorschlaege. They reach the task only through
            // VorschlagUebernehmen.
            builder.AddAttribute(177, "onchange", EventCallback.Factory.CreateBinder(this, wert => vorschlaege[vorschlagSchluessel] = wert, vorschlaege[vorschlagSchluessel]));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(178, Bereich);
            builder.CloseElement();
            builder.CloseElement();

            // Set by VorschlagPruefen when taking the suggestion over needs confirmation.
            // Otherwise the plain take-over and discard buttons are shown.
            if (ersetzenFragen == vorschlagSchluessel)
            {
                builder.OpenElement(179, "div");
                builder.AddAttribute(180, "class", "meldung info");
                builder.AddAttribute(181, Bereich);
                builder.AddMarkupContent(182, "\n                        Diese Aufgabe hat schon einen Leitfaden. Was soll mit ihm geschehen?\n                        ");
                builder.OpenElement(183, "div");
                builder.AddAttribute(184, "class", "zeile");
                builder.AddAttribute(185, Bereich);
                builder.OpenElement(186, "button");
                // true replaces the task's guide and false appends, both through
                // LeitfadenGenerator.Uebernehmen. Cancel only closes the question and keeps the
                // suggestion.
                builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VorschlagUebernehmen(aufgabe, true)));
                builder.AddAttribute(188, Bereich);
                builder.AddContent(189, "Durch den Vorschlag ersetzen");
                builder.CloseElement();
                builder.AddMarkupContent(190, "\n                            ");
                builder.OpenElement(191, "button");
                builder.AddAttribute(192, "class", "zweitrangig");
                builder.AddAttribute(193, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VorschlagUebernehmen(aufgabe, false)));
                builder.AddAttribute(194, Bereich);
                builder.AddMarkupContent(195, "Vorschlag anhängen");
                builder.CloseElement();
                builder.AddMarkupContent(196, "\n                            ");
                builder.OpenElement(197, "button");
                builder.AddAttribute(198, "class", "zweitrangig");
                builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ersetzenFragen = null));
                builder.AddAttribute(200, Bereich);
                builder.AddContent(201, "Abbrechen");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(202, "div");
                builder.AddAttribute(203, "class", "zeile");
                builder.AddAttribute(204, Bereich);
                builder.OpenElement(205, "button");
                builder.AddAttribute(206, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VorschlagPruefen(aufgabe)));
                builder.AddAttribute(207, Bereich);
                builder.AddMarkupContent(208, "Vorschlag in den Leitfaden übernehmen");
                builder.CloseElement();
                builder.AddMarkupContent(209, "\n                        ");
                builder.OpenElement(210, "button");
                builder.AddAttribute(211, "class", "zweitrangig");
                // Drops the draft without touching the task's guide. This also brings the create
                // button back.
                builder.AddAttribute(212, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => vorschlaege.Remove(vorschlagSchluessel)));
                builder.AddAttribute(213, Bereich);
                builder.AddContent(214, "Vorschlag verwerfen");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one table row for a field: the editable label, the read-only key, the type selector,
    /// the required checkbox, the choice values for choice fields, and a remove button. It uses
    /// sequence numbers 222 to 268.
    /// </summary>
    private void FeldRendern(RenderTreeBuilder builder, Aufgabe aufgabe, FeldDefinition feld)
    {
        builder.OpenElement(222, "tr");
        builder.AddAttribute(223, Bereich);

        builder.OpenElement(224, "td");
        builder.AddAttribute(225, Bereich);
        builder.OpenElement(226, "input");
        builder.AddAttribute(227, "value", BindConverter.FormatValue(feld.Bezeichnung));
        builder.AddAttribute(228, "onchange", EventCallback.Factory.CreateBinder(this, wert => feld.Bezeichnung = wert, feld.Bezeichnung));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(229, Bereich);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(230, "\n                        ");
        builder.OpenElement(231, "td");
        builder.AddAttribute(232, "class", "schluessel");
        builder.AddAttribute(233, Bereich);
        builder.AddContent(234, feld.Schluessel);
        builder.CloseElement();

        builder.AddMarkupContent(235, "\n                        ");
        builder.OpenElement(236, "td");
        builder.AddAttribute(237, Bereich);
        builder.OpenElement(238, "select");
        // Like the branch selector, this select has no value binding. TypGeaendert parses the
        // chosen value and ignores values it cannot parse.
        builder.AddAttribute(239, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => TypGeaendert(feld, e)));
        builder.AddAttribute(240, Bereich);
        // Offers every FeldTyp member in declaration value order, with the label from Typname.
        foreach (var typ in Enum.GetValues<FeldTyp>())
        {
            builder.OpenElement(241, "option");
            builder.AddAttribute(242, "value", typ);
            builder.AddAttribute(243, "selected", typ == feld.Typ);
            builder.AddAttribute(244, Bereich);
            builder.AddContent(245, Typname(typ));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(246, "\n                        ");
        builder.OpenElement(247, "td");
        builder.AddAttribute(248, Bereich);
        builder.OpenElement(249, "input");
        builder.AddAttribute(250, "type", "checkbox");
        builder.AddAttribute(251, "checked", BindConverter.FormatValue(feld.Pflicht));
        builder.AddAttribute(252, "onchange", EventCallback.Factory.CreateBinder(this, wert => feld.Pflicht = wert, feld.Pflicht));
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(253, Bereich);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(254, "\n                        ");
        builder.OpenElement(255, "td");
        builder.AddAttribute(256, Bereich);
        // The choice-values input appears only for choice fields. For other types the cell stays
        // empty.
        if (feld.Typ == FeldTyp.Auswahl)
        {
            builder.OpenElement(257, "input");
            // Shows the stored values joined with ", ". On change, AuswahlGeaendert splits the
            // text again.
            builder.AddAttribute(258, "value", string.Join(", ", feld.Auswahlwerte));
            builder.AddAttribute(259, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => AuswahlGeaendert(feld, e)));
            builder.AddAttribute(260, Bereich);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(261, "\n                        ");
        builder.OpenElement(262, "td");
        builder.AddAttribute(263, Bereich);
        builder.OpenElement(264, "button");
        builder.AddAttribute(265, "class", "klein zweitrangig");
        builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => aufgabe.Felder.Remove(feld)));
        builder.AddAttribute(267, Bereich);
        builder.AddContent(268, "Entfernen");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the closing card: the new-task row, the error list, the info message, the
    /// acceptance-mode hint, and the save and discard buttons. It uses sequence numbers 289 to 330.
    /// </summary>
    private void AbschlussRendern(RenderTreeBuilder builder)
    {
        builder.OpenElement(289, "section");
        builder.AddAttribute(290, "class", "karte");
        builder.AddAttribute(291, Bereich);

        builder.OpenElement(292, "div");
        builder.AddAttribute(293, "class", "zeile neu");
        builder.AddAttribute(294, Bereich);
        builder.OpenElement(295, "input");
        builder.AddAttribute(296, "placeholder", "Name einer neuen Aufgabe");
        builder.AddAttribute(297, "value", BindConverter.FormatValue(neueAufgabe));
        builder.AddAttribute(298, "onchange", EventCallback.Factory.CreateBinder(this, wert => neueAufgabe = wert, neueAufgabe));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(299, Bereich);
        builder.CloseElement();
        builder.AddMarkupContent(300, "\n        ");
        builder.OpenElement(301, "button");
        builder.AddAttribute(302, "class", "zweitrangig");
        builder.AddAttribute(303, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AufgabeHinzufuegen));
        builder.AddAttribute(304, Bereich);
        builder.AddMarkupContent(305, "Aufgabe hinzufügen");
        builder.CloseElement();
        builder.CloseElement();

        if (fehler.Count > 0)
        {
            builder.OpenElement(306, "div");
            builder.AddAttribute(307, "class", "meldung fehler");
            builder.AddAttribute(308, Bereich);
            builder.AddMarkupContent(309, "\n            Nicht gespeichert:\n            ");
            builder.OpenElement(310, "ul");
            builder.AddAttribute(311, Bereich);
            foreach (var eintrag in fehler)
            {
                builder.OpenElement(312, "li");
                builder.AddAttribute(313, Bereich);
                builder.AddContent(314, eintrag);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        if (meldung is not null)
        {
            builder.OpenElement(315, "div");
            builder.AddAttribute(316, "class", "meldung info");
            builder.AddAttribute(317, Bereich);
            builder.AddContent(318, meldung);
            builder.CloseElement();
        }

        if (Modus.IstAbnahme)
        {
            builder.AddMarkupContent(319, "<p class=\"hinweis\" b-mhxa25gxl8>Im Abnahmemodus wird die Branchenkonfiguration nicht gespeichert.</p>");
        }

        builder.OpenElement(320, "button");
        builder.AddAttribute(321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SpeichernAsync));
        // Disabled in acceptance mode and while a save is running, so a second click cannot start
        // another save.
        builder.AddAttribute(322, "disabled", Modus.IstAbnahme || speichern);
        builder.AddAttribute(323, Bereich);
        builder.AddMarkupContent(324, "Speichern und als Branche wählen");
        builder.CloseElement();
        builder.AddMarkupContent(325, "\n    ");
        builder.OpenElement(326, "button");
        builder.AddAttribute(327, "class", "zweitrangig");
        // Discarding reloads everything from BranchenVerwaltung through LadenAsync. Unsaved edits
        // and the error and info messages are dropped, but pending guide suggestions stay.
        builder.AddAttribute(328, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LadenAsync));
        builder.AddAttribute(329, Bereich);
        builder.AddMarkupContent(330, "Änderungen verwerfen");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the key "branch/task". For example, branch "a" and task "b" give "a/b". If
    /// bearbeitung is null, the null branch key concatenates as empty and the result is "/b".
    /// </summary>
    private string VorschlagSchluessel(Aufgabe aufgabe) => bearbeitung?.Schluessel + "/" + aufgabe.Schluessel;

    /// <summary>
    /// Asks LeitfadenGenerator for a suggestion for one task and stores it in vorschlaege. It does
    /// nothing without a working copy, while another generation runs, in acceptance mode, or when
    /// the task already has a pending suggestion.
    /// </summary>
    private async Task LeitfadenErstellenAsync(Aufgabe aufgabe)
    {
        if (bearbeitung is null || inErstellung is not null || Modus.IstAbnahme)
        {
            return;
        }
        var schluessel = VorschlagSchluessel(aufgabe);
        if (vorschlaege.ContainsKey(schluessel))
        {
            return;
        }
        // inErstellung is set before the await. The render at the first await then shows the
        // progress line and disables all create buttons.
        inErstellung = schluessel;
        // Clears an earlier error for this task so that it does not show next to a new result.
        leitfadenFehler.Remove(schluessel);
        try
        {
            vorschlaege[schluessel] = await Leitfaeden.ErstellenAsync(bearbeitung, aufgabe);
        }
        catch (LeitfadenFehler fehler)
        {
            // The catch variable hides the field with the same name, so the message goes to
            // leitfadenFehler, not to the page-wide error list. A LeitfadenFehler message is shown
            // as it is.
            leitfadenFehler[schluessel] = fehler.Message;
        }
        catch (Exception ausnahme)
        {
            // Any other failure is logged and replaced by a generic message. The task's own inputs
            // are not touched.
            Logger.LogError(ausnahme, "Leitfaden konnte nicht erstellt werden");
            leitfadenFehler[schluessel] = "Der Leitfaden konnte nicht erstellt werden (Details im Log). Eingaben sind unverändert.";
        }
        finally
        {
            // Cleared in finally so that a failed generation does not leave the create buttons
            // disabled.
            inErstellung = null;
        }
    }

    /// <summary>
    /// If UebernahmeBrauchtBestaetigung returns false for the task's current guide, the suggestion
    /// is taken over at once with ersetzen true. Otherwise the key is stored so that
    /// LeitfadenRendern shows the replace-or-append question.
    /// </summary>
    private void VorschlagPruefen(Aufgabe aufgabe)
    {
        if (!LeitfadenGenerator.UebernahmeBrauchtBestaetigung(aufgabe.Leitfaden))
        {
            VorschlagUebernehmen(aufgabe, true);
            return;
        }
        ersetzenFragen = VorschlagSchluessel(aufgabe);
    }

    /// <summary>
    /// Takes the pending suggestion out of vorschlaege and merges it into the task's guide through
    /// LeitfadenGenerator.Uebernehmen.
    /// </summary>
    private void VorschlagUebernehmen(Aufgabe aufgabe, bool ersetzen)
    {
        var schluessel = VorschlagSchluessel(aufgabe);
        // Remove with out takes and deletes the suggestion in one step. A second click after the
        // suggestion is gone finds nothing and returns.
        if (!vorschlaege.Remove(schluessel, out var vorschlag))
        {
            return;
        }
        aufgabe.Leitfaden = LeitfadenGenerator.Uebernehmen(aufgabe.Leitfaden, vorschlag, ersetzen);
        ersetzenFragen = null;
        // Only the working copy changes, and the message says so. The guide takes effect only
        // after saving.
        meldung = "Vorschlag übernommen. Er gilt erst nach „Speichern und als Branche wählen“.";
    }

    /// <summary>
    /// The first load runs here. Until it finishes, bearbeitung stays null and the page shows the
    /// loading text.
    /// </summary>
    protected override Task OnInitializedAsync() => LadenAsync();

    /// <summary>
    /// Resets messages, reloads the selector list, reads the active branch for the saved-state
    /// label, and works out whether that branch is among the saved ones. It then starts editing a
    /// copy of the active branch. SpeichernAsync and the discard button also call it.
    /// </summary>
    private async Task LadenAsync()
    {
        fehler = new List<string>();
        meldung = null;
        auswahl = await Verwaltung.AuswahlAsync();
        var aktiv = await Verwaltung.AktiveAsync();
        gespeichertName = aktiv.Name;
        var gespeichert = await Verwaltung.GespeicherteAsync();
        // All returns true on an empty list. With no saved branches at all, the active one counts
        // as the default.
        gespeichertIstStandard = gespeichert.All(b => b.Schluessel != aktiv.Schluessel);
        Bearbeiten(aktiv);
    }

    /// <summary>
    /// Makes the result of Kopie the working copy and rebuilds neueFelder with an empty entry per
    /// task key. Render needs that entry for every task, and text typed for another branch's tasks
    /// is dropped.
    /// </summary>
    private void Bearbeiten(Branche branche)
    {
        bearbeitung = branche.Kopie();
        neueFelder.Clear();
        foreach (var aufgabe in bearbeitung.Aufgaben)
        {
            neueFelder[aufgabe.Schluessel] = "";
        }
    }

    /// <summary>
    /// Switches the editor to the selector's branch. A value not found in auswahl, such as the
    /// option for an unsaved custom branch, leaves the current working copy as it is.
    /// </summary>
    private void BrancheGewaehlt(ChangeEventArgs e)
    {
        fehler = new List<string>();
        meldung = null;
        // e.Value may be null. The null-conditional then compares with null, which matches no key.
        var branche = auswahl.FirstOrDefault(b => b.Schluessel == e.Value?.ToString());
        if (branche is not null)
        {
            Bearbeiten(branche);
        }
    }

    /// <summary>
    /// Asks BranchenVerwaltung for a new custom branch from the typed name and starts editing it.
    /// It is not saved here, which is why the selector marks it as new.
    /// </summary>
    private async Task EigeneBrancheAsync()
    {
        fehler = new List<string>();
        meldung = null;
        try
        {
            Bearbeiten(await Verwaltung.EigeneBrancheNeuAsync(neueBranche));
            // The name field is cleared only on success. After a VorlagenFehler the text stays, so
            // it can be corrected.
            neueBranche = "";
        }
        catch (VorlagenFehler ausnahme)
        {
            // Shows every validation message from the exception in the "Nicht gespeichert" list.
            fehler = ausnahme.Fehler.ToList();
        }
    }

    /// <summary>
    /// Adds a task with a unique key to the working copy. A blank name is ignored.
    /// </summary>
    private void AufgabeHinzufuegen()
    {
        if (bearbeitung is null || string.IsNullOrWhiteSpace(neueAufgabe))
        {
            return;
        }
        // The key derived from the name is made unique against the existing task keys and the
        // reserved key "shk_auftrag_legacy", so no new task can take that key.
        var schluessel = BranchenVerwaltung.Eindeutig(
            BranchenVerwaltung.SchluesselAus(neueAufgabe, "aufgabe"),
            bearbeitung.Aufgaben.Select(a => a.Schluessel).Append("shk_auftrag_legacy").ToHashSet());
        // Vor die Auffangaufgabe setzen, damit diese am Ende bleibt.
        var ende = bearbeitung.Aufgaben.FindIndex(a => a.IstAuffangaufgabe);
        // For example, with tasks [a, b, catch-all], FindIndex returns 2 and the new task goes to
        // index 2, giving [a, b, new, catch-all]. With no catch-all it returns -1 and the task is
        // appended at Count.
        bearbeitung.Aufgaben.Insert(ende < 0 ? bearbeitung.Aufgaben.Count : ende, new Aufgabe
        {
            Schluessel = schluessel,
            Name = neueAufgabe.Trim(),
        });
        // A new task needs its neueFelder entry, or its card's field input would fail on the
        // missing key when rendered.
        neueFelder[schluessel] = "";
        neueAufgabe = "";
    }

    /// <summary>
    /// Adds a text field from the task's neueFelder entry. A blank entry is ignored. The key is
    /// unique only among this task's fields, so two tasks may hold fields with the same key.
    /// </summary>
    private void FeldHinzufuegen(Aufgabe aufgabe)
    {
        var bezeichnung = neueFelder.GetValueOrDefault(aufgabe.Schluessel, "");
        if (string.IsNullOrWhiteSpace(bezeichnung))
        {
            return;
        }
        var schluessel = BranchenVerwaltung.Eindeutig(
            BranchenVerwaltung.SchluesselAus(bezeichnung, "feld"),
            aufgabe.Felder.Select(f => f.Schluessel).ToHashSet());
        // New fields always start as required-unset text fields with no choice values, and the
        // label is trimmed.
        aufgabe.Felder.Add(new FeldDefinition { Schluessel = schluessel, Bezeichnung = bezeichnung.Trim(), Typ = FeldTyp.Text });
        neueFelder[aufgabe.Schluessel] = "";
    }

    /// <summary>
    /// Applies the type chosen in a row's selector and ignores values that do not parse as FeldTyp.
    /// </summary>
    private static void TypGeaendert(FeldDefinition feld, ChangeEventArgs e)
    {
        if (!Enum.TryParse<FeldTyp>(e.Value?.ToString(), out var typ))
        {
            return;
        }
        feld.Typ = typ;
        // Leaving the choice type drops the choice values. For example, a choice field with "rot,
        // blau" switched to text ends with an empty list.
        if (typ != FeldTyp.Auswahl)
        {
            feld.Auswahlwerte = new List<string>();
        }
    }

    private static void AuswahlGeaendert(FeldDefinition feld, ChangeEventArgs e)
    {
        // Splits on commas and drops empty and whitespace-only entries after trimming. For
        // example, "rot, , blau " becomes ["rot", "blau"]. Null input gives an empty list.
        feld.Auswahlwerte = (e.Value?.ToString() ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();
    }

    /// <summary>
    /// Saves the working copy through BranchenVerwaltung and then reloads, so the page shows the
    /// stored state and the new saved-state label. Validation errors appear as a list. Other
    /// failures are logged and reported with one generic line.
    /// </summary>
    private async Task SpeichernAsync()
    {
        if (bearbeitung is null || Modus.IstAbnahme)
        {
            return;
        }
        fehler = new List<string>();
        meldung = null;
        // Set before the await so that the render at the await disables the save button. finally
        // clears it again on every path.
        speichern = true;
        try
        {
            await Verwaltung.SpeichernAsync(bearbeitung!, true);
            // The name is read before LadenAsync because LadenAsync replaces bearbeitung. The
            // message is set afterwards because LadenAsync clears meldung.
            var name = bearbeitung!.Name;
            await LadenAsync();
            meldung = "Gespeichert. Gewählte Branche: " + name + ".";
        }
        catch (VorlagenFehler ausnahme)
        {
            // A VorlagenFehler leaves the working copy unchanged, so the user can fix the listed
            // problems and save again.
            fehler = ausnahme.Fehler.ToList();
        }
        catch (Exception ausnahme)
        {
            Logger.LogError(ausnahme, "Branchenkonfiguration konnte nicht gespeichert werden.");
            fehler = new List<string> { "Die Branchenkonfiguration konnte nicht gespeichert werden (Details im Log)." };
        }
        finally
        {
            speichern = false;
        }
    }

    /// <summary>
    /// Gives each field type its display label. Any other value falls back to the enum name, so a
    /// new FeldTyp member still shows up in the selector.
    /// </summary>
    private static string Typname(FeldTyp typ) => typ switch
    {
        FeldTyp.Text => "Text",
        FeldTyp.Telefonnummer => "Telefonnummer",
        FeldTyp.Email => "E-Mail",
        FeldTyp.Adresse => "Adresse",
        FeldTyp.Datum => "Datum/Terminwunsch",
        FeldTyp.JaNein => "Ja/Nein",
        FeldTyp.Auswahl => "Auswahl",
        _ => typ.ToString(),
    };
}
