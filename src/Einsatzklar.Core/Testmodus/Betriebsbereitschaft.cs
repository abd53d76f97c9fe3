/*
 * Turns a flat set of already-determined facts about this PC's setup into the rows of the owner's
 * readiness page. Lokal reads only its argument and maps each fact to a BereitschaftsPunkt with
 * group, title, status, detail text and page anchor. The three static lists hold fixed rows for
 * things checked elsewhere, things proven in tests, and things not yet tested. AnnahmeText and
 * StatusText supply the shared wording for the acceptance mode and the status labels. The class
 * produces text and status values only and changes no settings.
 */
using Einsatzklar.Core.Telefonie;

namespace Einsatzklar.Core.Testmodus;

/// <summary>
/// Was der Inhaber auf einen Blick sieht, damit er nicht ratet, ob sein Assistent betriebsbereit ist
/// (herkunft.md: „nicht betriebsbereit – kein Kunde soll am Telefon raten müssen“; Ziel 11: der
/// Assistent ist auf diesem Rechner eingerichtet und nutzbar, und in der Oberfläche sind Branche,
/// Betriebsart, die Zugangsdaten-Abdeckung und der Gesprächsverlauf sichtbar).
///
/// Die Übersicht prüft nur, was von diesem Rechner aus möglich ist, und zeigt es als Hinweis. Sie ist
/// keine Freigabe: eine laufende Anbindung gilt als „nicht lokal überprüfbar“, auch wenn in der
/// Konfiguration etwas steht, und nichts hier schaltet den Assistenten ein oder aus. Die Zugangsdaten
/// sind Geheimnisse und werden in keiner Zeile ausgegeben.
/// </summary>
public static class Betriebsbereitschaft
{
    /// <summary>Steht am Anfang der Seite; derselbe Wortlaut wie im Handbuch und auf der Seite.</summary>
    public const string KeineFreigabe =
        "Diese Übersicht zeigt nur, was auf diesem PC eingerichtet ist. Sie ist keine Freigabe " +
        "für den Pilotbetrieb: Punkte außerhalb dieses PCs und die praktischen Tests mit echten " +
        "Anrufen und Diensten müssen gesondert geprüft und freigegeben werden.";

    /// <summary>Die prüfbaren Punkte. Reihenfolge und Seitenanker sind Teil der Oberfläche.</summary>
    public static IReadOnlyList<BereitschaftsPunkt> Lokal(BereitschaftsAngaben a)
    {
        // Local helper for the simple rows: true becomes Bereit and false becomes Fehlt. Lokal
        // uses only these two statuses. NichtLokalPruefbar and the test statuses appear only in
        // the fixed lists further down.
        static BereitschaftsStatus S(bool ok) => ok ? BereitschaftsStatus.Bereit : BereitschaftsStatus.Fehlt;

        // The list is built in display order, so inserting a row here moves every later row on the
        // page. The first three rows share the anchor of the business settings page.
        var punkte = new List<BereitschaftsPunkt>
        {
            new("Betrieb", "Name des Betriebs", S(a.BetriebsnameGesetzt),
                a.BetriebsnameGesetzt ? "eigener Name eingetragen" : "noch der Standardname; der Assistent meldet sich damit",
                "einstellungen/betrieb"),
            new("Betrieb", "Telefonnummer des Betriebs", S(a.TelefonnummerGueltig),
                a.TelefonnummerGueltig ? "gültig eingetragen" : "fehlt oder ist ungültig", "einstellungen/betrieb"),
            new("Betrieb", "Notdienstnummer", S(a.NotdienstnummerGueltig),
                a.NotdienstnummerGueltig
                    ? "gültig eingetragen; Notfälle werden dorthin durchgestellt"
                    : "fehlt oder ist ungültig; ohne sie kann ein Notfall nicht an einen Menschen durchgestellt werden",
                "einstellungen/betrieb"),
            new("Datenschutz", "Datenschutzhinweis am Gesprächsbeginn", S(a.DatenschutzhinweisAktiv),
                a.DatenschutzhinweisAktiv ? "wird zu Beginn jedes Anrufs gesprochen" : "ist leer; Anrufer werden nicht über den KI-Assistenten informiert",
                "einstellungen/datenschutz")
        };

        // The conditions are checked in priority order: an unreadable configuration, then
        // test-only mode, then zero active tasks. A test-only branch with 3 active tasks therefore
        // still shows Fehlt with the test-only text. With readable config, no test-only mode and 3
        // tasks, the row is Bereit with "3 aktive Aufgabe(n)".
        punkte.Add(!a.BrancheLesbar
            ? new BereitschaftsPunkt("Branche & Aufgaben", "Aktive Branche", BereitschaftsStatus.Fehlt,
                "die Branchenkonfiguration ist nicht lesbar", "branche")
            : a.NurTestbetrieb
                ? new BereitschaftsPunkt("Branche & Aufgaben", "Aktive Branche", BereitschaftsStatus.Fehlt,
                    "steht auf „nur Testbetrieb“; echte Anrufe werden mit einer Ansage beendet", "branche")
                : a.AktiveAufgaben == 0
                    ? new BereitschaftsPunkt("Branche & Aufgaben", "Aktive Branche", BereitschaftsStatus.Fehlt,
                        "keine aktive Aufgabe", "branche")
                    : new BereitschaftsPunkt("Branche & Aufgaben", "Aktive Branche", BereitschaftsStatus.Bereit,
                        $"{a.AktiveAufgaben} aktive Aufgabe(n)", "branche"));

        // The status depends only on whether the assistant is switched on. The acceptance mode is
        // named only in the switched-on text, because with the assistant off the mode has no
        // effect for callers.
        punkte.Add(new BereitschaftsPunkt("Telefonie", "Anrufannahme", S(a.AssistentAktiv),
            a.AssistentAktiv
                ? "eingeschaltet, Betriebsart " + AnnahmeText(a.Annahmeart)
                : "ausgeschaltet; Anrufer hören nur die Ansage. Diese Übersicht schaltet nichts ein.",
            "telefonie"));

        // Only the out-of-hours mode needs opening-hour windows to decide when the assistant
        // answers. In every other mode, missing windows are not a gap.
        var braucht = a.Annahmeart == Annahmeart.AusserhalbOeffnungszeiten;
        // An unreadable knowledge store is always Fehlt, whatever the mode. Entered windows are
        // always Bereit. Without windows, the status depends on the mode: with BeiBesetzt the row
        // is Bereit with the "optional" text, and with AusserhalbOeffnungszeiten it is Fehlt.
        punkte.Add(!a.WissenLesbar
            ? new BereitschaftsPunkt("Telefonie", "Öffnungszeiten", BereitschaftsStatus.Fehlt,
                "Öffnungszeiten und Wissensbasis sind nicht lesbar", "telefonie")
            : a.OeffnungszeitenErfasst
                ? new BereitschaftsPunkt("Telefonie", "Öffnungszeiten", BereitschaftsStatus.Bereit,
                    "Zeitfenster eingetragen", "telefonie")
                : new BereitschaftsPunkt("Telefonie", "Öffnungszeiten",
                    braucht ? BereitschaftsStatus.Fehlt : BereitschaftsStatus.Bereit,
                    braucht
                        ? "keine Zeitfenster, obwohl die Betriebsart „außerhalb der Öffnungszeiten“ sie braucht"
                        : "keine Zeitfenster (optional; es gilt der Freitext unter Betrieb)",
                    "telefonie"));

        // When the knowledge store is unreadable, the opening-hours row above already reports it,
        // so this row is left out rather than shown twice. The list then has 14 rows instead of
        // 15.
        if (a.WissenLesbar)
        {
            // Always Bereit: an empty knowledge base is allowed. Zero entries only switches the
            // text to the note that the assistant will openly say it does not know.
            punkte.Add(new BereitschaftsPunkt("Wissensbasis", "Einträge", BereitschaftsStatus.Bereit,
                a.Wissenseintraege > 0
                    ? $"{a.Wissenseintraege} Eintrag/Einträge"
                    : "leer (optional; der Assistent sagt dann offen, dass er etwas nicht weiß)",
                "wissensbasis"));
        }

        // The credential rows receive only presence flags, so the detail text can say no more than
        // "hinterlegt" or "fehlt". No credential value reaches this method.
        punkte.Add(new BereitschaftsPunkt("Zugangsdaten", "Claude (Sprachmodell)", S(a.ClaudeHinterlegt),
            a.ClaudeHinterlegt ? "hinterlegt" : "fehlt", "einstellungen/zugangsdaten"));
        punkte.Add(new BereitschaftsPunkt("Zugangsdaten", "Azure Speech (Sprache)", S(a.AzureHinterlegt),
            a.AzureHinterlegt ? "hinterlegt" : "fehlt", "einstellungen/zugangsdaten"));
        // Both the credentials and the phone number must be present for Bereit. The text checks
        // the credentials first: a number without credentials shows "Zugangsdaten fehlen", and
        // credentials without a number show "Rufnummer fehlt".
        punkte.Add(new BereitschaftsPunkt("Zugangsdaten", "Twilio (Telefonie)", S(a.TwilioHinterlegt && a.TwilioNummerHinterlegt),
            a.TwilioHinterlegt && a.TwilioNummerHinterlegt ? "Zugangsdaten und Rufnummer hinterlegt"
            : a.TwilioHinterlegt ? "Rufnummer fehlt" : "Zugangsdaten fehlen", "einstellungen/zugangsdaten"));
        // Only checks that an address is entered. Whether it is reachable is tested separately on
        // the calls page.
        punkte.Add(new BereitschaftsPunkt("Zugangsdaten", "Öffentliche Adresse für Twilio", S(a.OeffentlicheAdresseHinterlegt),
            a.OeffentlicheAdresseHinterlegt
                ? "hinterlegt (ob sie erreichbar ist, zeigt die Seite „Anrufe“ auf Knopfdruck)" : "fehlt",
            "einstellungen/zugangsdaten"));
        // A disabled signature check counts as Fehlt, even though calls would still be processed.
        punkte.Add(new BereitschaftsPunkt("Zugangsdaten", "Prüfung der Twilio-Signatur", S(a.SignaturpruefungAn),
            a.SignaturpruefungAn ? "eingeschaltet" : "ausgeschaltet; fremde Anfragen würden nicht abgewiesen",
            "einstellungen/zugangsdaten"));

        // Same two-flag pattern as the telephony row. A recipient without email setup shows "nicht
        // eingerichtet", and email setup without a recipient shows the "kein Empfänger" text. Only
        // both together give Bereit.
        punkte.Add(new BereitschaftsPunkt("Weiterverarbeitung", "E-Mail", S(a.EmailEingerichtet && a.EmpfaengerGesetzt),
            a.EmailEingerichtet && a.EmpfaengerGesetzt ? "eingerichtet, Empfänger eingetragen"
            : a.EmailEingerichtet ? "eingerichtet, aber kein Empfänger" : "nicht eingerichtet",
            "weiterverarbeitung"));
        // A missing CRM is reported as Fehlt even though approved cases are still stored locally,
        // as the text explains.
        punkte.Add(new BereitschaftsPunkt("Weiterverarbeitung", "CRM (HubSpot)", S(a.CrmEingerichtet),
            a.CrmEingerichtet ? "eingerichtet"
            : "nicht eingerichtet; Freigaben werden gespeichert, aber nicht übertragen",
            "weiterverarbeitung"));

        // Each call builds a new list, so callers get a fresh snapshot and cannot affect later
        // calls through it.
        return punkte;
    }

    /// <summary>Wortlaut der Betriebsart, wie er überall vorkommt.</summary>
    public static string AnnahmeText(Annahmeart art) => art switch
    {
        Annahmeart.AusserhalbOeffnungszeiten => "„außerhalb der Öffnungszeiten“",
        Annahmeart.BeiBesetzt => "„bei Besetzt“",
        Annahmeart.BeiNichtannahme => "„bei Nichtannahme“",
        _ => "„immer aktiv“"
    };

    /// <summary>
    /// The fallback arm covers PraktischNachgewiesen and any other enum value. Its label
    /// deliberately limits the claim to the scope named in each row's detail text.
    /// </summary>
    public static string StatusText(BereitschaftsStatus status) => status switch
    {
        BereitschaftsStatus.Bereit => "bereit",
        BereitschaftsStatus.Fehlt => "fehlt",
        BereitschaftsStatus.NichtLokalPruefbar => "nicht lokal überprüfbar",
        BereitschaftsStatus.NichtPraktischGetestet => "noch nicht praktisch getestet",
        _ => "praktisch nachgewiesen (nur im genannten Umfang)"
    };

    /// <summary>Außerhalb dieses PCs prüft diese Übersicht nur, ob die Voraussetzung behauptet wird.</summary>
    public static IReadOnlyList<BereitschaftsPunkt> AusserhalbDiesesPcs { get; } =
    [
        new BereitschaftsPunkt("Telefonie", "Erreichbarkeit über das Internet (Tunnel)",
            BereitschaftsStatus.NichtLokalPruefbar,
            "dauerhaft laufender Tunnel oder Server; die Seite „Anrufe“ prüft die Erreichbarkeit nur auf Knopfdruck",
            "anrufe"),
        new BereitschaftsPunkt("Telefonie", "Rufumleitung der Telefonanlage", BereitschaftsStatus.NichtLokalPruefbar,
            "wird in der Telefonanlage bzw. beim Telefonanbieter eingestellt"),
        new BereitschaftsPunkt("Telefonie", "Deutsche Rufnummer", BereitschaftsStatus.NichtLokalPruefbar,
            "für deutsche Twilio-Nummern ist ein Regulierungsnachweis nötig"),
        new BereitschaftsPunkt("Telefonie", "Verhalten, wenn dieser PC aus ist", BereitschaftsStatus.NichtLokalPruefbar,
            "Ansage oder Mailbox als Rückfall wird in der Twilio-Konsole eingerichtet"),
        new BereitschaftsPunkt("Datenschutz", "Verträge zur Auftragsverarbeitung", BereitschaftsStatus.NichtLokalPruefbar,
            "mit Anthropic, Microsoft (Azure), Twilio, HubSpot und dem E-Mail-Anbieter; Aufgabe des Betreibers"),
        new BereitschaftsPunkt("Datenschutz", "Datenschutzerklärung und Informationspflichten",
            BereitschaftsStatus.NichtLokalPruefbar,
            "der gesprochene Hinweis ist nur ein Teil davon"),
    ];

    /// <summary>Was am vorhandenen Programmstand wirklich geprüft wurde – mit Datum.</summary>
    public static IReadOnlyList<BereitschaftsPunkt> PraktischNachgewiesen { get; } =
    [
        new BereitschaftsPunkt("Gespräch", "Mehrere Anliegen mit gemeinsamem Kontakt und korrigierter Rückrufnummer im Test-Chat",
            BereitschaftsStatus.PraktischNachgewiesen,
            "P1a am 16.10.2026, Claude Haiku 5.5; nur Test-Chat, nicht am Telefon"),
        new BereitschaftsPunkt("Gespräch", "Keine Preis- oder Terminzusage im Test-Chat",
            BereitschaftsStatus.PraktischNachgewiesen,
            "P1a am 16.10.2026; nur Test-Chat, ohne Wissensbasis"),
        new BereitschaftsPunkt("Gespräch", "Gasgeruch im Test-Chat: Sicherheitshinweise, Notfall-Testvorgang, nichts gesendet",
            BereitschaftsStatus.PraktischNachgewiesen,
            "P1a am 16.10.2026; nur Test-Chat, keine echte Weiterleitung am Telefon"),
        new BereitschaftsPunkt("Gespräch", "Test-Chat mit Wissensbasis (P1b)",
            BereitschaftsStatus.PraktischNachgewiesen,
            "Praktisch nachgewiesen – nur Test-Chat mit künstlichen Daten, nicht am Telefon. " +
            "P1b am 16.10.2026, Claude Haiku 5.5: Antwort aus der Wissensbasis, nichts erfunden, " +
            "keine Preisnennung, eingeschmuggelte Anweisung ignoriert. Vorbehalt: S1 und S2–S4 auf " +
            "zwei Programmständen geprüft, kein gemeinsamer Gesamtlauf (Doku 9.3)"),
        new BereitschaftsPunkt("Gespräch", "KI-Gesprächsleitfaden erstellen und im Test-Chat nutzen (P1c)",
            BereitschaftsStatus.PraktischNachgewiesen,
            "Praktisch nachgewiesen – isolierter Test mit künstlichen Daten, nicht am Telefon. P1c am " +
            "16.10.2026 bestanden mit Mängeln, Nachtest P1c-N am 17.10.2026 bestanden, Claude Haiku 5.5: " +
            "Leitfaden vollständig und passend, ohne Preise, Zusagen, erfundene Angaben oder zweite " +
            "Begrüßung; Gasgeruch mit Sicherheitshinweisen und interner Weiterleitungsentscheidung. " +
            "Leitfaden nur im Speicher; Bestätigungsfrage am Gesprächsende nur im Leitfaden belegt (Doku 9.3)"),
    ];

    /// <summary>
    /// Was bewusst noch nicht geprüft ist. Steht auf der Seite und im Handbuch.
    /// </summary>
    public static IReadOnlyList<BereitschaftsPunkt> NochNichtPraktischGetestet { get; } =
    [
        new BereitschaftsPunkt("Gespräch", "Wissensbasis am echten Telefon",
            BereitschaftsStatus.NichtPraktischGetestet, "P1b nur im Test-Chat nachgewiesen; P5"),
        new BereitschaftsPunkt("Gespräch", "KI-Leitfaden in der Oberfläche erstellen und übernehmen",
            BereitschaftsStatus.NichtPraktischGetestet,
            "P1c nur im isolierten Test im Speicher nachgewiesen; Bedienung offen"),
        new BereitschaftsPunkt("Gespräch", "KI-Leitfaden am echten Telefon",
            BereitschaftsStatus.NichtPraktischGetestet, "P5"),
        new BereitschaftsPunkt("Gespräch", "Füllsatz und Unterbrechen im Sprachtest bzw. am Telefon",
            BereitschaftsStatus.NichtPraktischGetestet, "Phase 3, F4, P2"),
        new BereitschaftsPunkt("Gespräch", "Mehrere Anliegen und Zusagenregeln am echten Telefon",
            BereitschaftsStatus.NichtPraktischGetestet, "P5"),
        new BereitschaftsPunkt("Telefonie", "Echter Anruf bei ausgeschaltetem Assistenten und außerhalb der Öffnungszeiten",
            BereitschaftsStatus.NichtPraktischGetestet, "Phase 4"),
        new BereitschaftsPunkt("Telefonie", "Ansage bei „nur Testbetrieb“ mit echtem Anruf",
            BereitschaftsStatus.NichtPraktischGetestet, "Phase 3, F4"),
        new BereitschaftsPunkt("Telefonie", "Herkunft der 403-Ablehnung unsignierter Anfragen",
            BereitschaftsStatus.NichtPraktischGetestet, "Phase 1c, Schritt 9"),
        new BereitschaftsPunkt("Telefonie", "Notfall-Weiterleitung an die Notdienstnummer",
            BereitschaftsStatus.NichtPraktischGetestet, "Pilot"),
        new BereitschaftsPunkt("Datenschutz", "Gesprochener Datenschutzhinweis am echten Telefon",
            BereitschaftsStatus.NichtPraktischGetestet, "Pilot"),
        new BereitschaftsPunkt("Weiterverarbeitung", "Übertragung eines freigegebenen Vorgangs ins CRM",
            BereitschaftsStatus.NichtPraktischGetestet, "Phase 1c, Schritt 9"),
    ];
}
