using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;

namespace Einsatzklar.Core.Vorlagen;

/// <summary>
/// Die vom Gerät mitgebrachten Starter-Vorlagen (Architektur §11.5).
///
/// Standardvorlage ist das Handwerk — die Kernbranche; Phase 1 folgt dem SHK-Pilot
/// (Einsatzklar_Design_v1.md §6.12). Die SHK-Feldnamen stehen hier verbindlich.
/// </summary>
public static class Standardvorlagen
{
    /// <summary>
    /// These keys serve as both Schluessel and Vorlage of the built-in branches. Finden compares
    /// against them with case-sensitive string equality.
    /// </summary>
    public const string Handwerk = "handwerk";
    public const string Immobilienverwaltung = "immobilienverwaltung";
    public const string Arztpraxis = "arztpraxis";
    public const string Dienstleistungen = "dienstleistungen";

    /// <summary>Die KI-Auffangaufgabe (Architektur §10.5): fängt alles ab, was keine Aufgabe deckt.</summary>
    public const string Auffangaufgabe = "allgemeine_anfrage";

    /// <summary>
    /// Alle Branchen. Die Arztpraxis ist nur für den Testbetrieb vorgesehen und
    /// nicht die Standardvorlage; ihre Inhalte sind, wie bei den übrigen leeren
    /// Branchen, noch offen.
    /// </summary>
    public static IReadOnlyList<Branche> Alle() => new[]
    {
        HandwerkVorlage(),
        Leer(Immobilienverwaltung, "Immobilienverwaltung", nurTest: false),
        Leer(Arztpraxis, "Arztpraxis", nurTest: true),
        Leer(Dienstleistungen, "Allgemeine Dienstleistungen", nurTest: false),
    };

    /// <summary>Die Betriebsarten, die im Setup angeboten werden: alle außer denen in
    /// <see cref="NichtAngeboten"/>, derzeit die Arztpraxis.</summary>
    public static IReadOnlyList<Branche> Angeboten() =>
        Alle().Where(b => !NichtAngeboten.Contains(b.Schluessel)).ToList();

    /// <summary>
    /// Keys listed here are left out of Angeboten only. Alle and Finden still return these
    /// branches.
    /// </summary>
    public static IReadOnlyList<string> NichtAngeboten { get; } = new[] { Arztpraxis };

    /// <summary>
    /// All templates are rebuilt on every call. An unknown key yields null.
    /// </summary>
    public static Branche? Finden(string schluessel) =>
        Alle().FirstOrDefault(b => b.Schluessel == schluessel);

    /// <summary>
    /// Returns a fresh instance on every call, so callers may modify it without affecting other
    /// callers.
    /// </summary>
    public static Branche Standard() => HandwerkVorlage();

    // ---- SHK/Handwerk ----

    private static Branche HandwerkVorlage()
    {
        var branche = new Branche
        {
            Schluessel = Handwerk,
            Name = "Handwerk",
            Vorlage = Handwerk,
        };

        // The list order sets the numbering: the specific task gets Reihenfolge 1, the fallback
        // task 2.
        branche.Aufgaben = new List<Aufgabe>
        {
            new()
            {
                Schluessel = "shk_auftrag",
                Name = "Anfrage/Auftrag",
                Ziel = "Anliegen eines Kunden für den Handwerksbetrieb aufnehmen (z. B. Störung, Reparatur, Wartung, Angebot) und die Dringlichkeit einschätzen. Keine Termine und keine Preise zusagen.",
                Felder = new List<FeldDefinition>
                {
                    Feld(ShkFelder.Name, "Name", FeldTyp.Text, pflicht: true),
                    Feld(ShkFelder.Telefon, "Rückrufnummer", FeldTyp.Telefonnummer, pflicht: true),
                    Feld(ShkFelder.Adresse, "Adresse", FeldTyp.Adresse, pflicht: true),
                    Feld(ShkFelder.Anliegen, "Anliegen", FeldTyp.Text, pflicht: true),
                    Feld(ShkFelder.Dringlichkeit, "Dringlichkeit", FeldTyp.Auswahl, pflicht: true,
                         auswahl: ["Normal", "Dringend", "Notfall"]),
                    Feld(ShkFelder.Gewerk, "Gewerk", FeldTyp.Text, pflicht: false),
                    Feld(ShkFelder.Wunschtermin, "Wunschtermin", FeldTyp.Datum, pflicht: false),
                },
            },
            AuffangaufgabeNeu(),
        };

        // Must run after Aufgaben is assigned, because it numbers whatever list is present.
        return Nummerieren(branche);
    }

    private static Branche Leer(string schluessel, string name, bool nurTest)
    {
        var branche = new Branche
        {
            Schluessel = schluessel,
            Name = name,
            Vorlage = schluessel,
            InhaltOffen = true,
            NurTestbetrieb = nurTest,
        };
        // Empty branches hold only the fallback task, so every built-in branch has at least one
        // task.
        branche.Aufgaben = new List<Aufgabe> { AuffangaufgabeNeu() };
        return Nummerieren(branche);
    }

    /// <summary>
    /// Die KI-Auffangaufgabe ist Pflicht (Architektur §10.5: „kann nicht gelöscht werden").
    /// Sie liegt im Fachkern, damit ein überschreibender Import und eine neue Betriebsart
    /// sie ohne Rückgriff auf eine Vorlage wieder anlegen können.
    /// </summary>
    public static Aufgabe AuffangaufgabeNeu() => new()
    {
        Schluessel = Auffangaufgabe,
        Name = "Allgemeine Anfrage / Rückrufbitte",
        Ziel = "Anliegen aufnehmen, die keiner anderen aktiven Aufgabe zugeordnet werden können, und um einen Rückruf bitten.",
        IstAuffangaufgabe = true,
        Felder = new List<FeldDefinition>
        {
            Feld(ShkFelder.Name, "Name", FeldTyp.Text, pflicht: true),
            Feld(ShkFelder.Telefon, "Rückrufnummer", FeldTyp.Telefonnummer, pflicht: true),
            Feld(ShkFelder.Anliegen, "Anliegen", FeldTyp.Text, pflicht: true),
        },
    };

    /// <summary>
    /// Eine Betriebsart, die das Studio selbst beginnt (§11.5): leer, nur mit der
    /// Auffangaufgabe, die immer da ist.
    /// </summary>
    public static Branche EigeneBranche(string schluessel, string name)
    {
        // Unlike Leer, this leaves Vorlage, InhaltOffen and NurTestbetrieb at the defaults of
        // Branche.
        var branche = new Branche { Schluessel = schluessel, Name = name };
        branche.Aufgaben = new List<Aufgabe> { AuffangaufgabeNeu() };
        return Nummerieren(branche);
    }

    /// <summary>
    /// Die Werte einer Erfassung unter den Feldnamen des SHK-Pilots.
    /// Die Feldnamen stehen hier — in der Vorlage, nicht im Geräteprofil.
    /// </summary>
    public static IReadOnlyDictionary<string, string?> ShkWerte(Erfassung erfassung) => new Dictionary<string, string?>
    {
        [ShkFelder.Name] = erfassung.Name,
        [ShkFelder.Telefon] = erfassung.Telefon,
        [ShkFelder.Adresse] = erfassung.Adresse,
        [ShkFelder.Anliegen] = erfassung.Anliegen,
        [ShkFelder.Dringlichkeit] = erfassung.Dringlichkeit?.ToString(),
        [ShkFelder.Gewerk] = erfassung.Gewerk,
        [ShkFelder.Wunschtermin] = erfassung.Wunschtermin,
    };

    /// <summary>Der verbindliche SHK-Feldsatz für den KI-Auftrag.</summary>
    public static class ShkFelder
    {
        /// <summary>
        /// These keys are shared by the field definitions and by ShkWerte, so renaming one changes
        /// both.
        /// </summary>
        public const string Name = "name";
        public const string Telefon = "telefon";
        public const string Adresse = "adresse";
        public const string Anliegen = "anliegen";
        public const string Dringlichkeit = "dringlichkeit";
        public const string Gewerk = "gewerk";
        public const string Wunschtermin = "wunschtermin";
    }

    /// <summary>
    /// Without auswahl, Auswahlwerte becomes an empty list, so it is never null.
    /// </summary>
    private static FeldDefinition Feld(string schluessel, string bezeichnung, FeldTyp typ,
        bool pflicht, List<string>? auswahl = null) => new()
    {
        Schluessel = schluessel,
        Bezeichnung = bezeichnung,
        Typ = typ,
        Pflicht = pflicht,
        Auswahlwerte = auswahl ?? new List<string>(),
    };

    /// <summary>
    /// Numbering starts at 1 and restarts in each task. For example, the third field of the second
    /// task gets Reihenfolge 3 while its task gets 2.
    /// </summary>
    private static Branche Nummerieren(Branche branche)
    {
        for (var a = 0; a < branche.Aufgaben.Count; a++)
        {
            branche.Aufgaben[a].Reihenfolge = a + 1;
            for (var f = 0; f < branche.Aufgaben[a].Felder.Count; f++)
            {
                branche.Aufgaben[a].Felder[f].Reihenfolge = f + 1;
            }
        }
        return branche;
    }
}
