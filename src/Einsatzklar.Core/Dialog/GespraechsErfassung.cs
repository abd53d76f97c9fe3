using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;

namespace Einsatzklar.Core.Dialog;

/// <summary>
/// Ein Anliegen des Anrufs, wie die Anwendung es erfasst.
/// </summary>
public sealed class Anliegen
{
    internal Dictionary<string, string> Werte { get; } = new(StringComparer.Ordinal);

    internal Anliegen(int nummer, Aufgabe aufgabe, string beschreibung)
    {
        Nummer = nummer;
        Aufgabe = aufgabe;
        Beschreibung = beschreibung;
    }

    /// <summary>Die Reihenfolge, in der die Anwendung die Anliegen des Anrufs aufgenommen hat.</summary>
    public int Nummer { get; }

    /// <summary>Die aktive Aufgabe, unter der das Anliegen erfasst ist.</summary>
    public Aufgabe Aufgabe { get; internal set; }

    /// <summary>Die festgehaltene Beschreibung des Anliegens.</summary>
    public string Beschreibung { get; internal set; }

    /// <summary>
    /// Null means not yet classified. A missing justification only counts once a level has been
    /// set.
    /// </summary>
    public Dringlichkeit? Dringlichkeit { get; internal set; }

    /// <summary>Die festgehaltene Begründung der Dringlichkeit (Kernfall 17).</summary>
    public string? DringlichkeitBegruendung { get; internal set; }

    /// <summary>Die Zusammenfassung des Anliegens.</summary>
    public string? Zusammenfassung { get; internal set; }
}

/// <summary>
/// Was die Anwendung aus dem Anruf erfasst: die Anliegen, den Kontakt und die Weiterleitung.
/// </summary>
public sealed class GespraechsErfassung
{
    /// <summary>
    /// Der Feldschlüssel der Begründung der Dringlichkeit (Kernfall 17).
    /// </summary>
    public const string BegruendungSchluessel = "dringlichkeit_begruendung";

    public const string BegruendungBezeichnung = "Begründung der Dringlichkeit";

    private readonly List<Anliegen> _anliegen = new();
    /// <summary>
    /// Contact values are shared by all concerns of the call, so a name given once fills the name
    /// field of every concern.
    /// </summary>
    private readonly Dictionary<Kontaktrolle, string> _kontakt = new();

    public GespraechsErfassung(Branche branche)
    {
        Branche = branche;
        // This is a copy made at construction, so later changes to the sector's tasks are not
        // reflected. It throws if no active fallback task exists. If there are several, the first
        // one is used.
        AktiveAufgaben = branche.Aufgaben.Where(a => a.Aktiv).ToList();
        Auffangaufgabe = AktiveAufgaben.FirstOrDefault(a => a.IstAuffangaufgabe)
            ?? throw new ArgumentException("Die Branche hat keine aktive Auffangaufgabe.", nameof(branche));
    }

    public Branche Branche { get; }
    public IReadOnlyList<Aufgabe> AktiveAufgaben { get; }
    public Aufgabe Auffangaufgabe { get; }

    /// <summary>Die Anliegen des Anrufs, in der Reihenfolge, in der sie genannt wurden.</summary>
    public IReadOnlyList<Anliegen> Anliegen => _anliegen;

    public string? Name => _kontakt.GetValueOrDefault(Kontaktrolle.Name);

    /// <summary>Die festgehaltene Rückrufnummer.</summary>
    public string? Telefon => _kontakt.GetValueOrDefault(Kontaktrolle.Rueckrufnummer);

    /// <summary>
    /// Eine von der Anwendung gemerkte Rufnummer, die noch kein Kontaktwert ist.
    /// </summary>
    public string? TelefonKandidat { get; internal set; }

    public string? Email => _kontakt.GetValueOrDefault(Kontaktrolle.Email);

    /// <summary>Die Begründung der Weiterleitung, wenn die Anwendung den Anruf an die zuständige Person übergibt.</summary>
    public string? WeiterleitungGrund { get; internal set; }

    /// <summary>
    /// Any non-null reason counts as forwarded, even an empty one.
    /// </summary>
    public bool IstWeitergeleitet => WeiterleitungGrund is not null;

    /// <summary>Ob eines der aufgenommenen Anliegen als Notfall einzuordnen ist (Kernfall 14).</summary>
    public bool IstNotfall => _anliegen.Any(a => a.Dringlichkeit == Domain.Dringlichkeit.Notfall);

    /// <summary>Die Aufgabe sieht eine Rückrufnummer vor.</summary>
    public static bool SiehtRueckrufVor(Aufgabe aufgabe)
        => aufgabe.Felder.Any(f => f.Typ == FeldTyp.Telefonnummer);

    /// <summary>Die Aufgabe enthält das Feld Dringlichkeit (Kernfall 17).</summary>
    public static bool HatDringlichkeit(Aufgabe aufgabe)
        => aufgabe.Felder.Any(f => f.Schluessel == "dringlichkeit");

    /// <summary>
    /// Die Begründung fehlt noch: die Aufgabe führt Dringlichkeit, die Einstufung ist gesetzt,
    /// die Begründung nicht.
    /// </summary>
    public bool BegruendungFehlt(Anliegen anliegen)
        => HatDringlichkeit(anliegen.Aufgabe)
            && anliegen.Dringlichkeit.HasValue
            && string.IsNullOrWhiteSpace(anliegen.DringlichkeitBegruendung);

    /// <summary>
    /// Vollständig ist die Erfassung, wenn es Anliegen gibt und jedes alle Pflichtfelder seiner
    /// Aufgabe und - wo die Aufgabe Dringlichkeit führt - seine Begründung trägt.
    /// </summary>
    public bool IstVollstaendig
        => _anliegen.Count > 0 && _anliegen.All(a => FehlendePflichtfelder(a).Count == 0 && !BegruendungFehlt(a));

    /// <summary>
    /// Die Kontaktrolle des Feldes: der Name nach Schlüssel oder Bezeichnung, die Rückrufnummer und
    /// die E‑Mail-Adresse als jeweils erstes Feld ihres Typs in der Aufgabe.
    /// </summary>
    public static Kontaktrolle? Rolle(Aufgabe aufgabe, FeldDefinition feld)
    {
        // The name check comes before the type checks, so a field named "Name" is always a contact
        // name, whatever its type.
        if (feld.Schluessel == "name" || string.Equals(feld.Bezeichnung.Trim(), "Name", StringComparison.OrdinalIgnoreCase))
        {
            return Kontaktrolle.Name;
        }

        // Only the task's first telephone field is the callback number. Any further telephone
        // fields are stored per concern.
        if (feld.Typ == FeldTyp.Telefonnummer && aufgabe.Felder.FirstOrDefault(f => f.Typ == FeldTyp.Telefonnummer) == feld)
        {
            return Kontaktrolle.Rueckrufnummer;
        }

        if (feld.Typ == FeldTyp.Email && aufgabe.Felder.FirstOrDefault(f => f.Typ == FeldTyp.Email) == feld)
        {
            return Kontaktrolle.Email;
        }

        return null;
    }

    public string? Kontakt(Kontaktrolle rolle) => _kontakt.GetValueOrDefault(rolle);

    /// <summary>Der festgehaltene Wert eines Feldes, aus dem Anliegenspeicher oder - je Rolle - aus dem Kontaktspeicher.</summary>
    public string? Wert(Anliegen anliegen, FeldDefinition feld)
        => Rolle(anliegen.Aufgabe, feld) is { } rolle
            ? _kontakt.GetValueOrDefault(rolle)
            : anliegen.Werte.GetValueOrDefault(feld.Schluessel);

    /// <summary>Alle Werte des Anliegens, je Schlüssel; fehlende Felder stehen mit null darin.</summary>
    public IReadOnlyDictionary<string, string> Werte(Anliegen anliegen)
        => anliegen.Aufgabe.Felder.ToDictionary(f => f.Schluessel, f => Wert(anliegen, f), StringComparer.Ordinal);

    /// <summary>
    /// Die noch fehlenden Pflichtfelder einer Aufgabe, in der festgelegten Reihenfolge.
    /// </summary>
    public IReadOnlyList<FeldDefinition> FehlendePflichtfelder(Anliegen anliegen)
        => anliegen.Aufgabe.Felder.Where(f => f.Pflicht && string.IsNullOrWhiteSpace(Wert(anliegen, f))).ToList();

    /// <summary>
    /// Nimmt ein weiteres Anliegen auf oder liefert das bekannte, wenn Aufgabe und Beschreibung
    /// (nur Buchstaben und Ziffern, ohne Groß- und Kleinschreibung) übereinstimmen.
    /// </summary>
    internal (Anliegen Anliegen, bool Neu) AnliegenAufnehmen(Aufgabe aufgabe, string beschreibung)
    {
        // Example: "Heizung defekt!" and "heizung, defekt" both become "heizungdefekt" and count
        // as the same concern of the same task.
        var schluessel = Vergleichstext(beschreibung);
        var bekannt = _anliegen.FirstOrDefault(
            a => a.Aufgabe.Schluessel == aufgabe.Schluessel && Vergleichstext(a.Beschreibung) == schluessel);
        if (bekannt is not null)
        {
            return (bekannt, Neu: false);
        }

        // Numbers start at 1 and follow the order in which the concerns were recorded.
        var neu = new Anliegen(_anliegen.Count + 1, aufgabe, beschreibung);
        _anliegen.Add(neu);
        return (neu, Neu: true);
    }

    /// <summary>
    /// Overwrites any earlier value for the role.
    /// </summary>
    internal void KontaktSetzen(Kontaktrolle rolle, string wert) => _kontakt[rolle] = wert;

    /// <summary>Setzt die Rückrufnummer zurück oder neu und merkt den Kandidaten.</summary>
    internal void TelefonZuruecksetzen(string? telefon, string kandidat)
    {
        // Null removes the callback number entirely. The candidate is replaced in both cases.
        if (telefon is null)
        {
            _kontakt.Remove(Kontaktrolle.Rueckrufnummer);
        }
        else
        {
            _kontakt[Kontaktrolle.Rueckrufnummer] = telefon;
        }

        TelefonKandidat = kandidat;
    }

    /// <summary>
    /// IsLetterOrDigit keeps umlauts and ß, so they still count toward the comparison.
    /// </summary>
    private static string Vergleichstext(string text)
        => new(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
