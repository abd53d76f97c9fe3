using System.Globalization;
using Microsoft.Data.Sqlite;

namespace Einsatzklar.Infrastructure.Daten;

/// Die Schema-Stände S1–S4 der Auftragstabelle: die Spalten, die jeder Stand hinzugefügt hat, und der
/// Befunder, der den Stand einer vorhandenen Datenbank erkennt.
public static class AltschemaStaende
{
    public const string Tabelle = "Auftraege";
    public const string StatusIndex = "IX_Auftraege_Status";
    public const string BaselineMigration = "20261010160434_Baseline";

    /// Die zu einem Stand gehörenden Spalten — der S1-Stand als Basis plus die S2–S4 bis zum verlangten Stand.
    public static IReadOnlyList<AltSpalte> Spalten(Schemastand stand) =>
        Enum.GetValues<Schemastand>().Where(s => s <= stand).SelectMany(s => Neu[s]).ToList();

    /// Die Spalten, die ein Schema am Stand [stand] den Spalten von S4 nachzutragen hat.
    public static IReadOnlyList<AltSpalte> FehlendBisS4(Schemastand stand) =>
        Enum.GetValues<Schemastand>().Where(s => s > stand).SelectMany(s => Neu[s]).ToList();

    /// <summary>
    /// The checks run in a fixed order and stop at the first failure: the table is present, there
    /// are no foreign objects, the column names match a stand, the column attributes match, and the
    /// indexes match. Each failure returns a null stand with a message but keeps the history.
    /// </summary>
    public static SchemaBefund Untersuchen(SqliteConnection verbindung)
    {
        var objekte = Zeilen(verbindung,
            "SELECT type, name FROM sqlite_master ORDER BY type, name")
            .Where(o => !o[1].StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase)).ToList();

        // Null rather than an empty list means that the history table does not exist at all.
        var verlauf = objekte.Any(o => o[0] == "table" && o[1] == "__EFMigrationsHistory")
            ? Zeilen(verbindung, "SELECT MigrationId FROM \"__EFMigrationsHistory\" ORDER BY MigrationId")
                .Select(z => z[0]).ToList()
            : null;

        // Anything other than the orders table, the two EF tables and the status index counts as
        // foreign, including triggers and views. Because && binds tighter than ||, the first
        // filter keeps every non-table and every table outside that set.
        List<string> unbekannt =
        [
            .. objekte
                .Where(o => o[0] != "table"
                            || o[1] != Tabelle && o[1] is not ("__EFMigrationsHistory" or "__EFMigrationsLock"))
                .Where(o => o[0] != "index" || o[1] != StatusIndex)
                .Select(o => o[0] + " " + o[1]),
        ];

        if (!objekte.Any(o => o[0] == "table" && o[1] == Tabelle))
            return new SchemaBefund(null, verlauf, "Die Tabelle Auftraege fehlt.");
        if (unbekannt.Count > 0)
            return new SchemaBefund(null, verlauf, "Unbekannte Objekte: " + string.Join(", ", unbekannt));

        var spalten = Zeilen(verbindung,
            "SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info('Auftraege')");
        var namen = spalten.Select(s => s[0]).ToHashSet(StringComparer.Ordinal);

        // Casting to nullable makes FirstOrDefault yield null when no stand matches. The name sets
        // must be equal, so one extra or missing column fails: the S1 columns plus EmailGesendetAm
        // and EmailFehler match S2, but adding only EmailGesendetAm matches nothing.
        var stand = Enum.GetValues<Schemastand>().Cast<Schemastand?>()
            .FirstOrDefault(s => Spalten(s!.Value).Select(x => x.Name).ToHashSet(StringComparer.Ordinal)
                .SetEquals(namen));
        if (stand is null)
            return new SchemaBefund(null, verlauf,
                "Die Spalten passen zu keinem bekannten Stand: " +
                string.Join(", ", namen.Order(StringComparer.Ordinal)));

        // Every expected column must be TEXT, carry the expected NOT NULL flag, have no default,
        // and belong to the primary key exactly when it is marked as a key.
        foreach (var soll in Spalten(stand.Value))
        {
            // Single cannot fail here, because the name sets were shown to be equal above.
            var ist = spalten.Single(s => s[0] == soll.Name);
            var soll_not_null = soll.NichtNull ? "1" : "0";
            var typ_ok = string.Equals(ist[1], "TEXT", StringComparison.OrdinalIgnoreCase);
            var notnull_ok = ist[2] == soll_not_null;
            var dflt_ok = ist[3] is null;
            var pk_ok = (ist[4] != "0") == soll.Schluessel;
            if (!typ_ok || !notnull_ok || !dflt_ok || !pk_ok)
                return new SchemaBefund(null, verlauf,
                    $"Spalte {soll.Name} weicht ab (Typ {ist[1]}, notnull {ist[2]}, Default {ist[3] ?? "keiner"}, pk {ist[4]}).");
        }

        var indizes = Zeilen(verbindung,
            "SELECT name, \"unique\", origin, partial FROM pragma_index_list('Auftraege') ORDER BY name");
        string[] sollIndex = ["pk|1|0|Id", "c|0|0|Status|" + StatusIndex];
        // Each index becomes origin|unique|partial|columns. Only indexes made by CREATE INDEX
        // (origin c) get their name appended, because the primary-key index has a generated name.
        // An ascending BINARY status index gives c|0|0|Status|IX_Auftraege_Status.
        var istIndex = indizes
            .Select(i => $"{i[2]}|{i[1]}|{i[3]}|{string.Join(",", IndexSpalten(verbindung, i[0]))}"
                         + (i[2] == "c" ? "|" + i[0] : ""))
            .Order(StringComparer.Ordinal).ToList();
        // Both lists are sorted, so the comparison ignores order but still catches extra, missing
        // or differently shaped indexes.
        if (!istIndex.SequenceEqual(sollIndex.Order(StringComparer.Ordinal)))
            return new SchemaBefund(null, verlauf, "Die Indizes weichen ab: " + string.Join("; ", istIndex));

        return new SchemaBefund(stand, verlauf, null);
    }

    /// Die Schlüsselspalten eines Index samt Sortierreihenfolge und Kollation: eine aufsteigende Spalte mit
    /// BINARY-Kollation steht nur mit ihrem Namen, jede andere als Name/desc/Kollation.
    private static IEnumerable<string> IndexSpalten(SqliteConnection verbindung, string index) =>
        Zeilen(verbindung,
                $"SELECT name, desc, coll FROM pragma_index_xinfo('{index.Replace("'", "''")}') "
                + "WHERE key = 1 ORDER BY seqno")
            .Select(s => s[1] == "0" && string.Equals(s[2], "BINARY", StringComparison.OrdinalIgnoreCase)
                ? s[0]
                : $"{s[0]}/{s[1]}/{s[2]}");

    /// <summary>
    /// Turns every row into a string array, with NULL as null and other values converted with the
    /// invariant culture, so integer flags compare as "0" and "1". The command and reader are
    /// disposed before returning.
    /// </summary>
    private static List<string[]> Zeilen(SqliteConnection verbindung, string sql)
    {
        using var befehl = verbindung.CreateCommand();
        befehl.CommandText = sql;
        using var leser = befehl.ExecuteReader();
        var ergebnis = new List<string[]>();
        while (leser.Read())
            ergebnis.Add(Enumerable.Range(0, leser.FieldCount).Select(i =>
                    leser.IsDBNull(i) ? null : Convert.ToString(leser.GetValue(i), CultureInfo.InvariantCulture))
                .ToArray());
        return ergebnis;
    }

    // Die Spalten des S1-Stands.
    private static readonly AltSpalte[] S1Spalten =
    [
        new("Id", true, true), new("KundeName", true, false), new("KundeTelefon", false, false),
        new("KundeEmail", false, false), new("KundeAdresse", false, false), new("KundeCrmId", false, false),
        new("Anliegen", true, false), new("Gewerk", false, false), new("Einsatzadresse", false, false),
        new("Rueckrufwunsch", false, false), new("Dringlichkeit", true, false), new("Kanal", true, false),
        new("Zusammenfassung", true, false), new("Status", true, false), new("ErstelltAm", true, false),
        new("FreigegebenAm", false, false), new("ErledigtAm", false, false),
        new("CrmUebertragenAm", false, false), new("CrmFehler", false, false),
    ];

    /// <summary>
    /// Holds only the columns each stand adds; Spalten and FehlendBisS4 accumulate them. An enum
    /// value missing here would make those lookups throw.
    /// </summary>
    private static readonly IReadOnlyDictionary<Schemastand, AltSpalte[]> Neu =
        new Dictionary<Schemastand, AltSpalte[]>
        {
            [Schemastand.S1] = S1Spalten,
            [Schemastand.S2] = [new("EmailGesendetAm", false, false), new("EmailFehler", false, false)],
            [Schemastand.S3] =
                [new("NotfallmailGesendetAm", false, false), new("NotfallmailFingerabdruck", false, false)],
            [Schemastand.S4] = [new("Gespraechsverlauf", false, false), new("VerlaufGeloeschtAm", false, false)],
        };
}
