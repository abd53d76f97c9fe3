/*
 * Splits each row of the existing Auftraege table into one Gespraeche row (contact and
 * conversation data) and one Vorgaenge row (the work item), both keeping the Auftrag's Id, with
 * the Vorgang linked to its Gespraech through GespraechId. The two column maps drive both the
 * INSERT ... SELECT statements in Up and the comparison SQL in the checks, so one list defines
 * both the copy and its verification. After copying, Up inserts every check result into a
 * temporary table whose CHECK constraints reject any nonzero count, so the migration fails instead
 * of leaving mismatched data. Down drops the two new tables.
 */
using System;
using System.Linq;
using Einsatzklar.Infrastructure.Daten;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Einsatzklar.Infrastructure.Daten.Migrationen
{
    public partial class Gespraeche_und_Vorgaenge : Migration
    {
        /// <summary>
        /// Ehemalige Auftragsdaten haben bisher noch keine Aufgabe. Statt NULL tragen sie
        /// diese erkennbare Markierung.
        /// </summary>
        private const string AufgabeAltbestand = "shk_auftrag_legacy";

        // Spaltenzuordnungen Auftrag → Gespraech/Vorgang (alte Spalte, neue Spalte).
        private static readonly (string Alt, string Neu)[] GespraechSpalten =
        {
            ("Id", "Id"),
            ("Kanal", "Kanal"),
            ("ErstelltAm", "ErfasstAm"),
            ("KundeName", "KontaktName"),
            ("KundeTelefon", "KontaktTelefon"),
            ("KundeEmail", "KontaktEmail"),
            ("KundeAdresse", "KontaktAdresse"),
            ("KundeCrmId", "KontaktCrmId"),
            ("Gespraechsverlauf", "Verlauf"),
            ("VerlaufGeloeschtAm", "VerlaufGeloeschtAm"),
        };

        /// <summary>
        /// Every Vorgang column keeps its name here, but the list still fixes which columns the
        /// insert copies and which ones the cell comparison covers. Pruefungen is built from this
        /// array and GespraechSpalten during static initialization, which runs in declaration
        /// order. Both arrays must therefore stay declared above Pruefungen, or Abweichend would
        /// receive null.
        /// </summary>
        private static readonly (string Alt, string Neu)[] VorgangSpalten =
        {
            ("Id", "Id"),
            ("Anliegen", "Anliegen"),
            ("Gewerk", "Gewerk"),
            ("Einsatzadresse", "Einsatzadresse"),
            ("Rueckrufwunsch", "Rueckrufwunsch"),
            ("Dringlichkeit", "Dringlichkeit"),
            ("Zusammenfassung", "Zusammenfassung"),
            ("Status", "Status"),
            ("ErstelltAm", "ErstelltAm"),
            ("FreigegebenAm", "FreigegebenAm"),
            ("ErledigtAm", "ErledigtAm"),
            ("CrmUebertragenAm", "CrmUebertragenAm"),
            ("CrmFehler", "CrmFehler"),
            ("EmailGesendetAm", "EmailGesendetAm"),
            ("EmailFehler", "EmailFehler"),
            ("NotfallmailGesendetAm", "NotfallmailGesendetAm"),
            ("NotfallmailFingerabdruck", "NotfallmailFingerabdruck"),
        };

        // Abbruchbedingungen, je als Abfrage: 0 heißt zulässig.
        private static readonly (string Titel, string Abfrage)[] Pruefungen =
        {
            ("Anzahl Gespraeche ungleich Auftraege",
                """abs((SELECT count(*) FROM "Gespraeche") - (SELECT count(*) FROM "Auftraege"))"""),
            ("Anzahl Vorgaenge ungleich Auftraege",
                """abs((SELECT count(*) FROM "Vorgaenge") - (SELECT count(*) FROM "Auftraege"))"""),
            ("Auftrag ohne Gespraech oder Vorgang mit gleicher Id",
                """
                SELECT count(*) FROM "Auftraege" a
                WHERE NOT EXISTS (SELECT 1 FROM "Gespraeche" g WHERE g."Id" = a."Id")
                   OR NOT EXISTS (SELECT 1 FROM "Vorgaenge" v WHERE v."Id" = a."Id")
                """),
            ("Zellen Gespraeche weichen ab",
                $"""
                SELECT count(*) FROM "Auftraege" a
                JOIN "Gespraeche" g ON g."Id" = a."Id"
                WHERE {Abweichend("g", GespraechSpalten)}
                """),
            ("Zellen Vorgaenge weichen ab",
                $"""
                SELECT count(*) FROM "Auftraege" a
                JOIN "Vorgaenge" v ON v."Id" = a."Id"
                WHERE {Abweichend("v", VorgangSpalten)}
                """),
            ("Vorgang nicht dem Gespraech mit gleicher Id zugeordnet",
                """
                SELECT count(*) FROM "Vorgaenge" v
                WHERE v."GespraechId" IS NOT v."Id"
                   OR NOT EXISTS (SELECT 1 FROM "Gespraeche" g WHERE g."Id" = v."GespraechId")
                """),
            ("Gespraech nicht mit genau einem Vorgang",
                """
                SELECT count(*) FROM "Gespraeche" g
                WHERE (SELECT count(*) FROM "Vorgaenge" v WHERE v."GespraechId" = g."Id") <> 1
                """),
            ("Festwerte der Vorgaenge (Aufgabe, Reihenfolge, Unvollstaendig)",
                $"""
                SELECT count(*) FROM "Vorgaenge"
                WHERE "Aufgabe" IS NOT '{AufgabeAltbestand}' OR typeof("Aufgabe") <> 'text'
                   OR "Reihenfolge" IS NOT 1 OR typeof("Reihenfolge") <> 'integer'
                   OR "Unvollstaendig" IS NOT NULL
                """),
            ("Beginn der Gespraeche nicht NULL",
                """SELECT count(*) FROM "Gespraeche" WHERE "Beginn" IS NOT NULL"""),
        };

        /// <summary>
        /// Turns names into a quoted SQL column list: Id and Kanal become "Id", "Kanal". Each
        /// insert uses the same array for its target list and its source list, so position i of the
        /// new names lines up with position i of the old ones.
        /// </summary>
        private static string Liste(System.Collections.Generic.IEnumerable<string> spalten) =>
            string.Join(", ", System.Linq.Enumerable.Select(spalten, s => "\"" + s + "\""));

        // Abweichung je Spaltenpaar: anderer Wert (NULL-sicher) oder anderer Typ.
        private static string Abweichend(string alias, System.Collections.Generic.IEnumerable<(string Alt, string Neu)> spalten) =>
            string.Join(" OR ", System.Linq.Enumerable.Select(spalten, s =>
                $"""
                a."{s.Alt}" IS NOT {alias}."{s.Neu}" OR typeof(a."{s.Alt}") <> typeof({alias}."{s.Neu}")
                """));

        /// <summary>
        /// Runs in a fixed order: create both tables and their indexes, copy into Gespraeche before
        /// Vorgaenge, then verify. Gespraeche must be filled first because each Vorgang's
        /// GespraechId references a Gespraech row through the foreign key. For the cell checks,
        /// Abweichend turns the pair (ErstelltAm, ErfasstAm) with alias g into a."ErstelltAm" IS
        /// NOT g."ErfasstAm" OR typeof(a."ErstelltAm") &lt;&gt; typeof(g."ErfasstAm"). A NULL on
        /// only one side, or a value whose storage class changed during the copy, therefore counts
        /// as a differing row.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Beginn is the only column here with no source in Auftraege. It is nullable because
            // the copy writes NULL into it, and the last check requires it to still be NULL. Guid
            // and DateTimeOffset values are stored as TEXT.
            migrationBuilder.CreateTable(
                name: "Gespraeche",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kanal = table.Column<string>(type: "TEXT", nullable: false),
                    Beginn = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ErfasstAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    KontaktName = table.Column<string>(type: "TEXT", nullable: false),
                    KontaktTelefon = table.Column<string>(type: "TEXT", nullable: true),
                    KontaktEmail = table.Column<string>(type: "TEXT", nullable: true),
                    KontaktAdresse = table.Column<string>(type: "TEXT", nullable: true),
                    KontaktCrmId = table.Column<string>(type: "TEXT", nullable: true),
                    Verlauf = table.Column<string>(type: "TEXT", nullable: true),
                    VerlaufGeloeschtAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The copied Auftrag Ids become this key, so a duplicate Id in the source
                    // would make the insert fail on this constraint.
                    table.PrimaryKey("PK_Gespraeche", x => x.Id);
                });

            // GespraechId ist Pflicht: kein Vorgang ohne Gespraech.
            migrationBuilder.CreateTable(
                name: "Vorgaenge",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    GespraechId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Reihenfolge = table.Column<int>(type: "INTEGER", nullable: false),
                    Aufgabe = table.Column<string>(type: "TEXT", nullable: true),
                    Anliegen = table.Column<string>(type: "TEXT", nullable: false),
                    Gewerk = table.Column<string>(type: "TEXT", nullable: true),
                    Einsatzadresse = table.Column<string>(type: "TEXT", nullable: true),
                    Rueckrufwunsch = table.Column<string>(type: "TEXT", nullable: true),
                    Dringlichkeit = table.Column<string>(type: "TEXT", nullable: false),
                    Zusammenfassung = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    FreigegebenAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ErledigtAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CrmUebertragenAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CrmFehler = table.Column<string>(type: "TEXT", nullable: true),
                    EmailGesendetAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    EmailFehler = table.Column<string>(type: "TEXT", nullable: true),
                    NotfallmailGesendetAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    NotfallmailFingerabdruck = table.Column<string>(type: "TEXT", nullable: true),
                    Unvollstaendig = table.Column<bool>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    // For migrated rows this key holds the same values as PK_Gespraeche, since
                    // both inserts copy the same Auftrag Id.
                    table.PrimaryKey("PK_Vorgaenge", x => x.Id);
                    // Cascade delete: removing a Gespraech also removes its Vorgaenge.
                    table.ForeignKey(
                        name: "FK_Vorgaenge_Gespraeche_GespraechId",
                        column: x => x.GespraechId,
                        principalTable: "Gespraeche",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Supports looking up a Gespraech's Vorgaenge, as in the check that counts Vorgaenge
            // per Gespraech; the index already exists when that check runs.
            migrationBuilder.CreateIndex(
                name: "IX_Vorgaenge_GespraechId",
                table: "Vorgaenge",
                column: "GespraechId");

            // Lets queries filter Vorgaenge by Status without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Vorgaenge_Status",
                table: "Vorgaenge",
                column: "Status");

            // Gespraeche-Zeilen aus den Auftraegen. Beginn bleibt leer.
            migrationBuilder.Sql(
                $"""
                INSERT INTO "Gespraeche" ({Liste(GespraechSpalten.Select(s => s.Neu))}, "Beginn")
                SELECT {Liste(GespraechSpalten.Select(s => s.Alt))}, NULL FROM "Auftraege";
                """);

            // Vorgaenge-Zeilen: dieselbe Id wie das Gespraech, Reihenfolge 1
            // (genau ein Vorgang je bisherigem Auftrag),
            // Aufgabe die feste Altbestand-Kennung.
            migrationBuilder.Sql(
                $"""
                INSERT INTO "Vorgaenge" ({Liste(VorgangSpalten.Select(s => s.Neu))}, "GespraechId",
                                         "Reihenfolge", "Aufgabe", "Unvollstaendig")
                SELECT {Liste(VorgangSpalten.Select(s => s.Alt))}, "Id", 1, '{AufgabeAltbestand}', NULL FROM "Auftraege";
                """);

            // Selbstprüfung: jede Abbruchbedingung landet in einer Spalte einer
            // temporären Tabelle, deren CHECK-Constraint den Titel der Prüfung
            // trägt. Ein Ergebnis ungleich 0 lässt das Einfügen scheitern und
            // bricht die Migration ab.
            var alle = Pruefungen
                .Select((p, i) => $"\"P{i}\" INTEGER NOT NULL CONSTRAINT \"Phase 1c Datenuebernahme: {p.Titel}\" CHECK (\"P{i}\" = 0)");
            // Creates columns P0 through P8, one per check. Each constraint name carries the
            // check's title, so the database error for a failing row names the broken condition.
            migrationBuilder.Sql(
                "CREATE TEMP TABLE \"Phase1cPruefung\" (" + string.Join(", ", alle) + ");");
            // Inserts a single row whose values are the check queries run as scalar subqueries, in
            // the same order as the columns. If two Auftraege lacked a matching Vorgang, the third
            // subquery yields 2, the CHECK on P2 fails and the statement errors. The first two
            // checks wrap their difference in abs, so 3 Gespraeche against 5 Auftraege and the
            // reverse both give 2.
            migrationBuilder.Sql(
                "INSERT INTO temp.\"Phase1cPruefung\" VALUES ("
                + string.Join(", ", Pruefungen.Select(p => "(" + p.Abfrage + ")"))
                + ");");
            // Reached only after the insert succeeded; it removes the temporary table so its name
            // is free again on this connection.
            migrationBuilder.Sql("DROP TABLE temp.\"Phase1cPruefung\";");
        }

        /// <summary>
        /// Removes the two tables together with all rows copied into them. Up only reads Auftraege,
        /// so its rows stay as they were.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Vorgaenge goes first because its foreign key references Gespraeche.
            migrationBuilder.DropTable(
                name: "Vorgaenge");

            // Dropped last, once no Vorgaenge row can refer to it.
            migrationBuilder.DropTable(
                name: "Gespraeche");
        }
    }
}
