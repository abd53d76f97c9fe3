using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Das abgeschlossene Schemaziel gegen einen bestehenden SQLite-Katalog.
/// Die Sollwerte sind explizit festgeschrieben; ein nachträglich hinzugefügtes
/// Objekt verletzt die Prüfung als „unerwartetes Objekt" statt stillschweigend
/// durchzurutschen.
///
/// Phase 2 hängt die Vorlagen an (Vorlagentext und Aufgabenkatalog).
/// Phase 3 und 4 bringen nur den Spaltenausbau der Aufgabe mit — die
/// Tabellensollliste ist die der Vorphase unverändert.
/// </summary>
public static class Sollschema
{
    /// <summary>Migration der Gespräche und Vorgänge.</summary>
    public const string GespraecheUndVorgaengeMigration = "20261011000657_Gespraeche_und_Vorgaenge";

    /// <summary>Phase-2-Fortschreibung — ergänzt <c>Branchen.Vorlage</c>
    /// und die Tabelle <c>Aufgaben</c>.</summary>
    public const string Phase2Migration = "20261014075422_Phase2_Vorlagen";

    /// <summary>Phase-3-Fortschreibung — ausschließlich Spaltenausbau;
    /// keine neue Tabelle, keine Umbenennung.</summary>
    public const string Phase3Migration = "20261014095547_Phase3_Leitfaden";

    /// <summary>Phase-4-Fortschreibung — ausschließlich Spaltenausbau;
    /// keine neue Tabelle, keine Umbenennung.</summary>
    public const string Phase4Migration = "20261014133343_Phase4_Weiterverarbeitung_Wissen";

    private const string Verlaufstabelle = "__EFMigrationsHistory";
    private const string Sperrtabelle = "__EFMigrationsLock";
    /// <summary>
    /// Stands in for the name of any primary-key index: SQLite names those sqlite_autoindex_…,
    /// which the object filter drops, so origin "pk" is mapped to this label on both sides.
    /// </summary>
    private const string PrimaerschluesselIndex = "(Primärschlüssel)";

    /// <summary>Der angewendete Migrationsstand eines gesunden Altgeräts.</summary>
    public static IReadOnlyList<string> Migrationsstand { get; } =
    [
        "20261010160434_Baseline",
        GespraecheUndVorgaengeMigration,
        Phase2Migration,
        Phase3Migration,
        Phase4Migration
    ];

    /// <summary>
    /// The target per table: columns with declared type, NOT NULL and primary-key position, plus
    /// indexes and foreign keys as preformatted strings that must match the rendering in
    /// TabelleAbweichungen character for character. Auftraege maps every column from the S4 list to
    /// TEXT, with position 1 for key columns and 0 otherwise.
    /// </summary>
    private static readonly Tabelle[] Tabellen =
    [
        new("Auftraege",
            AltschemaStaende.Spalten(Schemastand.S4)
                .Select(s => new Spalte(s.Name, "TEXT", s.NichtNull, s.Schluessel ? 1 : 0)).ToList(),
            [Index("(Primärschlüssel)", "pk", true, "Id"),
                Index("IX_Auftraege_Status", "c", false, "Status")],
            []),
        new("Gespraeche",
            [Id("Id"), T("Kanal", true), T("Beginn"), T("ErfasstAm", true), T("KontaktName", true),
                T("KontaktTelefon"), T("KontaktEmail"), T("KontaktAdresse"), T("KontaktCrmId"),
                T("Verlauf"), T("VerlaufGeloeschtAm")],
            [Index("(Primärschlüssel)", "pk", true, "Id")],
            []),
        new("Vorgaenge",
            [Id("Id"), T("GespraechId", true), I("Reihenfolge", true), T("Aufgabe"), T("Anliegen", true),
                T("Gewerk"), T("Einsatzadresse"), T("Rueckrufwunsch"), T("Dringlichkeit", true),
                T("Zusammenfassung", true), T("Status", true), T("ErstelltAm", true), T("FreigegebenAm"),
                T("ErledigtAm"), T("CrmUebertragenAm"), T("CrmFehler"), T("EmailGesendetAm"), T("EmailFehler"),
                T("NotfallmailGesendetAm"), T("NotfallmailFingerabdruck"), I("Unvollstaendig")],
            [Index("(Primärschlüssel)", "pk", true, "Id"),
                Index("IX_Vorgaenge_GespraechId", "c", false, "GespraechId"),
                Index("IX_Vorgaenge_Status", "c", false, "Status")],
            ["GespraechId → Gespraeche(Id), ON DELETE CASCADE, ON UPDATE NO ACTION, MATCH NONE"]),
        new("Branchen",
            [Id("Schluessel"), T("Name", true), T("Vorlage"), I("InhaltOffen", true),
                I("NurTestbetrieb", true), I("Gewaehlt", true)],
            [Index("(Primärschlüssel)", "pk", true, "Schluessel")],
            []),
        new("Aufgaben",
            [new Spalte("Schluessel", "TEXT", true, 2), new Spalte("BrancheSchluessel", "TEXT", true, 1),
                T("Name", true), T("Ziel", true), I("Aktiv", true), I("IstAuffangaufgabe", true),
                T("Anweisungen", true), I("Reihenfolge", true), T("Leitfaden"), T("Weiterverarbeitung")],
            [Index("(Primärschlüssel)", "pk", true, "BrancheSchluessel", "Schluessel")],
            ["BrancheSchluessel → Branchen(Schluessel), ON DELETE CASCADE, ON UPDATE NO ACTION, MATCH NONE"]),
        new("FeldDefinitionen",
            [new Spalte("Schluessel", "TEXT", true, 3), new Spalte("BrancheSchluessel", "TEXT", true, 1),
                new Spalte("AufgabeSchluessel", "TEXT", true, 2), T("Bezeichnung", true), T("Typ", true),
                I("Pflicht", true), T("Auswahlwerte", true), I("Reihenfolge", true)],
            [Index("(Primärschlüssel)", "pk", true, "BrancheSchluessel", "AufgabeSchluessel", "Schluessel")],
            ["BrancheSchluessel → Aufgaben(BrancheSchluessel), ON DELETE CASCADE, ON UPDATE NO ACTION, MATCH NONE",
                "AufgabeSchluessel → Aufgaben(Schluessel), ON DELETE CASCADE, ON UPDATE NO ACTION, MATCH NONE"]),
        new("VorgangFelder",
            [new Spalte("VorgangId", "TEXT", true, 1), new Spalte("Schluessel", "TEXT", true, 2),
                T("Bezeichnung", true), T("Typ", true), T("Wert"), I("Reihenfolge", true)],
            [Index("(Primärschlüssel)", "pk", true, "VorgangId", "Schluessel")],
            ["VorgangId → Vorgaenge(Id), ON DELETE CASCADE, ON UPDATE NO ACTION, MATCH NONE"]),
        new("Wissenseintraege",
            [Id("Id"), T("Art", true), T("Titel", true), T("Inhalt", true), I("Reihenfolge", true)],
            [Index("(Primärschlüssel)", "pk", true, "Id")],
            []),
        new("Oeffnungszeiten",
            [new Spalte("Wochentag", "INTEGER", true, 1), new Spalte("Nummer", "INTEGER", true, 2),
                T("Beginn", true), T("Ende", true)],
            [Index("(Primärschlüssel)", "pk", true, "Wochentag", "Nummer")],
            []),
        new("Schliesszeiten",
            [Id("Id"), T("Von", true), T("Bis", true), T("Bezeichnung", true)],
            [Index("(Primärschlüssel)", "pk", true, "Id")],
            []),
        new("__EFMigrationsHistory",
            [Id("MigrationId"), T("ProductVersion", true)],
            [Index("(Primärschlüssel)", "pk", true, "MigrationId")], [])
    ];

    /// <summary>
    /// Expected only when the database already contains the lock table (see Abweichungen), so its
    /// absence is never reported.
    /// </summary>
    private static readonly Tabelle Sperre = new(Sperrtabelle,
        [new Spalte("Id", "INTEGER", true, 1), T("Timestamp", true)], [], []);

    private static Spalte T(string name, bool nichtNull = false) => new(name, "TEXT", nichtNull);
    private static Spalte I(string name, bool nichtNull = false) => new(name, "INTEGER", nichtNull);
    private static Spalte Id(string name) => new(name, "TEXT", true, 1);

    /// <summary>
    /// Builds the expected index text, e.g. Index("IX_Vorgaenge_Status", "c", false, "Status")
    /// gives "IX_Vorgaenge_Status [c, eindeutig 0, partiell 0] (Status)". Partial indexes are never
    /// expected.
    /// </summary>
    private static string Index(string name, string herkunft, bool eindeutig, params string[] spalten) =>
        $"{name} [{herkunft}, eindeutig {(eindeutig ? 1 : 0)}, partiell 0] ({string.Join(", ", spalten)})";

    /// <summary>
    /// Alle Abweichungen des Kataloges vom Sollschema: fehlende und unerwartete
    /// Objekte (ohne SQLite-interne), jede Tabellenart außer normaler Tabelle
    /// (virtuell, ohne Rowid, strikt), Spaltenart (Name, Typ, NOT NULL,
    /// Standardwert, Primärschlüssel, verborgen), Fremdschlüssel (Aktionen,
    /// Ziel, Match), Indizes (Name, Eindeutigkeit, Ordnung, Sortierfolge) und —
    /// sobald die Tabelle existiert — der angewendete Migrationsstand.
    /// </summary>
    public static IReadOnlyList<string> Abweichungen(SqliteConnection verbindung)
    {
        // Each row is [type, name, tbl_name]. Names starting with sqlite_ (in any case) are
        // dropped, so internal tables and automatic indexes are neither missing nor unexpected.
        var objekte = Zeilen(verbindung,
            "SELECT type, name, tbl_name FROM sqlite_master ORDER BY type, name")
            .Where(o => !o[1]!.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)).ToList();
        var mitSperre = objekte.Any(o => o[0] == "table" && o[1] == Sperrtabelle);
        // Copies the target list so that appending the lock table never changes the static array.
        var sollTabellen = mitSperre ? Tabellen.Append(Sperre).ToList() : Tabellen.ToList();
        // The index name is the text before the first space of the formatted string; primary-key
        // entries are skipped here because their real names were filtered out above, and they are
        // checked per table instead.
        var sollIndizes = sollTabellen.SelectMany(t => t.Indizes
            .Select(i => (Tabelle: t.Name, Name: i[..i.IndexOf(' ')])))
            .Where(i => i.Name != PrimaerschluesselIndex)
            .ToList();
        List<string> abweichungen = [];

        foreach (var soll in sollTabellen.Where(t => !Existiert("table", t.Name)))
        {
            abweichungen.Add("Tabelle " + soll.Name + " fehlt.");
        }

        // Matches by name only; an index with the target name on the wrong table is not reported
        // here but shows up as unexpected below.
        foreach (var soll in sollIndizes.Where(i => !Existiert("index", i.Name)))
        {
            abweichungen.Add($"Index {soll.Name} (Tabelle {soll.Tabelle}) fehlt.");
        }

        // Every remaining object counts as unexpected, including views, triggers and indexes whose
        // name is expected but whose tbl_name differs.
        foreach (var objekt in objekte.Where(o => !(o[0] == "table" && sollTabellen.Any(t => t.Name == o[1]))
            && !(o[0] == "index" && sollIndizes.Any(i => i.Name == o[1] && i.Tabelle == o[2]))))
        {
            abweichungen.Add($"Unerwartetes Objekt: {objekt[0]} {objekt[1]} (Tabelle {objekt[2]}).");
        }

        // Tables that are missing were already reported, so only existing ones get the detail
        // check.
        foreach (var soll in sollTabellen.Where(t => Existiert("table", t.Name)))
        {
            abweichungen.AddRange(TabelleAbweichungen(verbindung, soll));
        }

        // The history is queried only if its table exists and no message so far mentions it, so a
        // malformed or foreign history table does not make the SELECT fail; even an unexpected
        // index on it skips this check.
        if (Existiert("table", Verlaufstabelle)
            && !abweichungen.Any(a => a.Contains(Verlaufstabelle, StringComparison.Ordinal)))
        {
            // Ordering by MigrationId is enough because the target IDs start with ascending
            // timestamps; a NULL ID is shown as the text NULL.
            var stand = Zeilen(verbindung, "SELECT MigrationId FROM \"__EFMigrationsHistory\" ORDER BY MigrationId")
                .Select(z => z[0] ?? "NULL").ToList();
            // Any extra, missing or reordered entry fails the ordinal sequence comparison.
            if (!stand.SequenceEqual(Migrationsstand, StringComparer.Ordinal))
            {
                abweichungen.Add($"Migrationsverlauf ist [{string.Join(", ", stand)}], " +
                    $"erwartet [{string.Join(", ", Migrationsstand)}].");
            }
        }

        return abweichungen;

        // Type and name must match exactly and case-sensitively, unlike the sqlite_ filter.
        bool Existiert(string typ, string name) => objekte.Any(o => o[0] == typ && o[1] == name);
    }

    /// <summary>
    /// A lazy iterator whose queries run only while the caller enumerates it; AddRange in
    /// Abweichungen does that once, while the connection is open.
    /// </summary>
    private static IEnumerable<string> TabelleAbweichungen(SqliteConnection verbindung, Tabelle soll)
    {
        var art = Zeilen(verbindung,
            "SELECT type, wr, strict FROM pragma_table_list($t) WHERE schema = 'main'", soll.Name)
            .SingleOrDefault();
        if (art == null || art.Length != 3 || art[0] != "table" || art[1] != "0" || art[2] != "0")
        {
            yield return $"Tabelle {soll.Name}: unerwartete Tabellenart ({string.Join(", ", art ?? ["?"])}).";
        }

        // table_xinfo also lists hidden and generated columns, so they cannot slip past unnoticed;
        // the dictionary is keyed by exact column name.
        var ist = Zeilen(verbindung,
            "SELECT name, type, \"notnull\", dflt_value, pk, hidden FROM pragma_table_xinfo($t)", soll.Name)
            .ToDictionary(s => s[0]!, StringComparer.Ordinal);

        foreach (var spalte in soll.Spalten)
        {
            if (!ist.TryGetValue(spalte.Name, out var s))
            {
                yield return $"Tabelle {soll.Name}: Spalte {spalte.Name} fehlt.";
                continue;
            }

            // The declared type must match as a whole, ignoring case only, so VARCHAR, TEXT(10) or
            // an empty type all differ from TEXT.
            if (!string.Equals(s[1], spalte.Typ, StringComparison.OrdinalIgnoreCase))
            {
                yield return $"Tabelle {soll.Name}: Spalte {spalte.Name} hat den Typ {s[1]}, erwartet {spalte.Typ}.";
            }

            if (s[2] != (spalte.NichtNull ? "1" : "0"))
            {
                yield return $"Tabelle {soll.Name}: Spalte {spalte.Name} ist " +
                    $"{(s[2] == "1" ? "NOT NULL" : "nullable")}, erwartet {(spalte.NichtNull ? "NOT NULL" : "nullable")}.";
            }

            // Any default value counts as a deviation, whatever its content.
            if (s[3] != null)
            {
                yield return $"Tabelle {soll.Name}: Spalte {spalte.Name} hat einen unerwarteten Standardwert.";
            }

            // pk is the 1-based position within the primary key, or 0. For Aufgaben,
            // BrancheSchluessel must be 1 and Schluessel must be 2, matching the column order of
            // its primary-key index.
            if (s[4] != spalte.Pk.ToString(CultureInfo.InvariantCulture))
            {
                yield return $"Tabelle {soll.Name}: Spalte {spalte.Name} hat Primärschlüssel-Position " +
                    $"{s[4]}, erwartet {spalte.Pk}.";
            }

            // Any nonzero value marks a column as hidden or generated.
            if (s[5] != "0")
            {
                yield return $"Tabelle {soll.Name}: Spalte {spalte.Name} ist versteckt oder berechnet.";
            }
        }

        // Extra columns are sorted ordinally so the messages come out in a stable order.
        foreach (var spalte in ist.Keys.Except(soll.Spalten.Select(s => s.Name), StringComparer.Ordinal)
            .Order(StringComparer.Ordinal))
        {
            yield return $"Tabelle {soll.Name}: unerwartete Spalte {spalte}.";
        }

        var fremd = Zeilen(verbindung, "SELECT \"from\", \"table\", \"to\", on_delete, on_update, \"match\" " +
            "FROM pragma_foreign_key_list($t) ORDER BY id, seq", soll.Name)
            .Select(f => $"{f[0]} → {f[1]}({f[2]}), ON DELETE {f[3]}, ON UPDATE {f[4]}, MATCH {f[5]}")
            .ToList();
        // Except works on sets, so duplicates collapse and order does not matter; an entry that
        // differs only in its actions is reported once as missing and once as unexpected.
        foreach (var fehlt in soll.Fremdschluessel.Except(fremd, StringComparer.Ordinal))
        {
            yield return $"Tabelle {soll.Name}: Fremdschlüssel {fehlt} fehlt oder weicht ab.";
        }

        foreach (var unerwartet in fremd.Except(soll.Fremdschluessel, StringComparer.Ordinal))
        {
            yield return $"Tabelle {soll.Name}: unerwarteter Fremdschlüssel {unerwartet}.";
        }

        // Zeilen has already read all index rows into memory before IndexSpalten opens its own
        // reader. Primary-key indexes are renamed so that, for example, "(Primärschlüssel) [pk,
        // eindeutig 1, partiell 0] (BrancheSchluessel, Schluessel)" matches regardless of the
        // autoindex name.
        List<string> indizes = [.. Zeilen(verbindung, "SELECT name, origin, \"unique\", partial " +
            "FROM pragma_index_list($t)", soll.Name)
            .Select(i => $"{(i[1] == "pk" ? PrimaerschluesselIndex : i[0])} [{i[1]}, eindeutig {i[2]}, partiell {i[3]}] " +
                $"({string.Join(", ", IndexSpalten(verbindung, i[0]))})")];
        foreach (var fehlt in soll.Indizes.Except(indizes, StringComparer.Ordinal))
        {
            yield return $"Tabelle {soll.Name}: Index {fehlt} fehlt oder weicht ab.";
        }

        foreach (var unerwartet in indizes.Except(soll.Indizes, StringComparer.Ordinal))
        {
            yield return $"Tabelle {soll.Name}: unerwarteter Index {unerwartet}.";
        }
    }

    /// <summary>
    /// key = 1 keeps only key columns, without the trailing rowid entries, in index order. An
    /// ascending column with BINARY collation appears as its bare name; anything else appears as
    /// name/desc/collation, for example Status/1/NOCASE. Expression columns have no name and are
    /// shown as (Ausdruck).
    /// </summary>
    private static IEnumerable<string> IndexSpalten(SqliteConnection verbindung, string? index) =>
        Zeilen(verbindung, "SELECT name, desc, coll FROM pragma_index_xinfo($t) WHERE key = 1 ORDER BY seqno", index)
            .Select(s => s[1] == "0" && string.Equals(s[2], "BINARY", StringComparison.OrdinalIgnoreCase)
                ? s[0] ?? "(Ausdruck)"
                : $"{s[0] ?? "(Ausdruck)"}/{s[1]}/{s[2]}");

    /// <summary>
    /// Runs a query with the optional parameter $t and reads every row into a list before
    /// returning. Reading everything first closes the reader before a caller starts the next query.
    /// NULL becomes null, and all other values are converted with the invariant culture, so integer
    /// flags arrive as "0" or "1".
    /// </summary>
    private static List<string?[]> Zeilen(SqliteConnection verbindung, string sql, string? name = null)
    {
        using var kommando = verbindung.CreateCommand();
        kommando.CommandText = sql;
        if (name != null)
        {
            kommando.Parameters.AddWithValue("$t", name);
        }

        using var leser = kommando.ExecuteReader();
        List<string?[]> zeilen = [];
        while (leser.Read())
        {
            zeilen.Add([.. Enumerable.Range(0, leser.FieldCount)
                .Select(i => leser.IsDBNull(i) ? null :
                    Convert.ToString(leser.GetValue(i), CultureInfo.InvariantCulture))]);
        }

        return zeilen;
    }

    /// <summary>
    /// Pk is the column's 1-based position in the primary key, or 0 if it is not part of it.
    /// </summary>
    private sealed record Spalte(string Name, string Typ, bool NichtNull, int Pk = 0);

    /// <summary>
    /// Indexes and foreign keys are kept as ready-formatted strings because they are compared only
    /// as whole texts.
    /// </summary>
    private sealed record Tabelle(string Name, IReadOnlyList<Spalte> Spalten,
        IReadOnlyList<string> Indizes, IReadOnlyList<string> Fremdschluessel);
}
