/*
 * Brings the schema to the state where each Aufgabe row can hold a stored Weiterverarbeitung
 * value, and adds three free-standing tables for opening hours, closure periods and knowledge
 * entries. Up makes these four changes and Down undoes them. Both run as part of Entity
 * Framework's migration pipeline. BuildTargetModel describes the entire entity model as it stands
 * once Up has run, including tables this migration does not touch. None of the new tables has a
 * foreign key, so Up and Down do not depend on the order of their steps.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Einsatzklar.Infrastructure.Daten.Migrationen
{
    /// <summary>
    /// The DbContext attribute binds this migration to EinsatzklarDbContext, and the Migration
    /// attribute gives the ID that Entity Framework records in its history table after Up succeeds;
    /// changing that ID makes an already migrated database look as if this step were still pending.
    /// </summary>
    [DbContext(typeof(EinsatzklarDbContext))]
    [Migration("20261014133343_Phase4_Weiterverarbeitung_Wissen")]
    public class Phase4_Weiterverarbeitung_Wissen : Migration
    {
        /// <summary>
        /// Applies one column addition and three table creations; because no new table refers to
        /// another or to an existing one, a failure midway leaves only independent pieces behind.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows already in Aufgaben need no default and simply read back null; the
            // target model maps this column to the Aufgabe property
            // GespeicherteWeiterverarbeitung.
            migrationBuilder.AddColumn<string>(
                name: "Weiterverarbeitung",
                table: "Aufgaben",
                type: "TEXT",
                nullable: true);

            // Beginn and Ende are kept as non-null strings, so the database does no time
            // arithmetic or range check; whatever format the mapped type writes is what is stored.
            migrationBuilder.CreateTable(
                name: "Oeffnungszeiten",
                columns: table => new
                {
                    Wochentag = table.Column<int>(type: "INTEGER", nullable: false),
                    Nummer = table.Column<int>(type: "INTEGER", nullable: false),
                    Beginn = table.Column<string>(type: "TEXT", nullable: false),
                    Ende = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows several windows per weekday, for example Wochentag
                    // 1 with Nummer 1 and Nummer 2, while a second row with the same pair is
                    // rejected by the key.
                    table.PrimaryKey("PK_Oeffnungszeiten", x => new { x.Wochentag, x.Nummer });
                });

            // Von and Bis are plain non-null strings; nothing here enforces that Von comes before
            // Bis or that periods do not overlap.
            migrationBuilder.CreateTable(
                name: "Schliesszeiten",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Von = table.Column<string>(type: "TEXT", nullable: false),
                    Bis = table.Column<string>(type: "TEXT", nullable: false),
                    Bezeichnung = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Schliesszeiten", x => x.Id);
                });

            // Reihenfolge is a non-null integer, so every entry has an explicit position; the key
            // is the Guid alone, so two entries may share the same Reihenfolge or Titel.
            migrationBuilder.CreateTable(
                name: "Wissenseintraege",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Art = table.Column<string>(type: "TEXT", nullable: false),
                    Titel = table.Column<string>(type: "TEXT", nullable: false),
                    Inhalt = table.Column<string>(type: "TEXT", nullable: false),
                    Reihenfolge = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Wissenseintraege", x => x.Id);
                });
        }

        /// <summary>
        /// Reverses Up; dropping the tables and the column discards every row and value they hold,
        /// and a later Up recreates them empty.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "Oeffnungszeiten");

            migrationBuilder.DropTable(
                name: "Schliesszeiten");

            migrationBuilder.DropTable(
                name: "Wissenseintraege");

            // Any Weiterverarbeitung text saved on Aufgaben is lost here, while the rest of each
            // Aufgaben row stays.
            migrationBuilder.DropColumn(
                name: "Weiterverarbeitung",
                table: "Aufgaben");
        }

        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            // Only the scalar columns of Auftrag are declared here; its owned Kunde columns are
            // added in the second Auftrag block further down.
            modelBuilder.Entity("Einsatzklar.Core.Domain.Auftrag", b =>
                {
                    // ValueGeneratedOnAdd on a Guid key lets Entity Framework assign a new Guid
                    // when an entity is added with an empty Id.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Anliegen")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CrmFehler")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("CrmUebertragenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Dringlichkeit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Einsatzadresse")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailFehler")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("EmailGesendetAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ErledigtAm")
                        .HasColumnType("TEXT");

                    // ErstelltAm is the only non-nullable timestamp on Auftrag; the other
                    // DateTimeOffset values may be null and, like it, are stored as TEXT.
                    b.Property<DateTimeOffset>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("FreigegebenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Gespraechsverlauf")
                        .HasColumnType("TEXT");

                    b.Property<string>("Gewerk")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kanal")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("NotfallmailFingerabdruck")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("NotfallmailGesendetAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Rueckrufwunsch")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("VerlaufGeloeschtAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Zusammenfassung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Index on Status speeds up queries that filter Auftraege by state; it
                    // enforces no uniqueness.
                    b.HasIndex("Status");

                    // ExcludeFromMigrations keeps Auftraege in the model for queries while no
                    // migration creates, alters or drops it, which is why Up and Down never touch
                    // this table.
                    b.ToTable("Auftraege", t =>
                        {
                            t.ExcludeFromMigrations();
                        });
                });

            // Gespraech is the parent of Vorgang; its Vorgaenge collection is wired up in the last
            // block of this method.
            modelBuilder.Entity("Einsatzklar.Core.Domain.Gespraech", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("Beginn")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("ErfasstAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kanal")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("KontaktAdresse")
                        .HasColumnType("TEXT");

                    b.Property<string>("KontaktCrmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("KontaktEmail")
                        .HasColumnType("TEXT");

                    b.Property<string>("KontaktName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("KontaktTelefon")
                        .HasColumnType("TEXT");

                    b.Property<string>("Verlauf")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("VerlaufGeloeschtAm")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Gespraeche");
                });

            // Each Vorgang belongs to exactly one Gespraech through GespraechId, and Reihenfolge
            // orders it among its siblings.
            modelBuilder.Entity("Einsatzklar.Core.Domain.Vorgang", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Anliegen")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Aufgabe")
                        .HasColumnType("TEXT");

                    b.Property<string>("CrmFehler")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("CrmUebertragenAm")
                        .HasColumnType("TEXT");

                    b.Property<string>("Dringlichkeit")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Einsatzadresse")
                        .HasColumnType("TEXT");

                    b.Property<string>("EmailFehler")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("EmailGesendetAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("ErledigtAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset>("ErstelltAm")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("FreigegebenAm")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("GespraechId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Gewerk")
                        .HasColumnType("TEXT");

                    b.Property<string>("NotfallmailFingerabdruck")
                        .HasColumnType("TEXT");

                    b.Property<DateTimeOffset?>("NotfallmailGesendetAm")
                        .HasColumnType("TEXT");

                    b.Property<int>("Reihenfolge")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Rueckrufwunsch")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // A nullable bool in an INTEGER column gives three states: true, false and not
                    // set.
                    b.Property<bool?>("Unvollstaendig")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Zusammenfassung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Indexing the foreign key keeps lookups of all Vorgaenge for one Gespraech
                    // and cascade deletes from scanning the whole table.
                    b.HasIndex("GespraechId");

                    b.HasIndex("Status");

                    b.ToTable("Vorgaenge");
                });

            // VorgangFeld has no Id of its own; its identity is the owning Vorgang plus a field
            // key.
            modelBuilder.Entity("Einsatzklar.Core.Domain.VorgangFeld", b =>
                {
                    b.Property<Guid>("VorgangId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Schluessel")
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Reihenfolge")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Typ")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Wert")
                        .HasColumnType("TEXT");

                    // At most one field per Schluessel within a Vorgang, for example one row for
                    // VorgangId X with Schluessel "a"; the same Schluessel may recur under another
                    // Vorgang.
                    b.HasKey("VorgangId", "Schluessel");

                    b.ToTable("VorgangFelder");
                });

            // Branche is keyed by its string Schluessel rather than a generated Guid, so the key
            // must be supplied by the code that creates it.
            modelBuilder.Entity("Einsatzklar.Core.Vorlagen.Branche", b =>
                {
                    b.Property<string>("Schluessel")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Gewaehlt")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("InhaltOffen")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("NurTestbetrieb")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Vorlage")
                        .HasColumnType("TEXT");

                    b.HasKey("Schluessel");

                    b.ToTable("Branchen");
                });

            // Maps to the Oeffnungszeiten table created in Up; column names, nullability and the
            // two-part key here must stay in step with that CreateTable call.
            modelBuilder.Entity("Einsatzklar.Core.Wissen.Oeffnungsfenster", b =>
                {
                    b.Property<int>("Wochentag")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Nummer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Beginn")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Ende")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Wochentag", "Nummer");

                    b.ToTable("Oeffnungszeiten");
                });

            // Maps to Schliesszeiten from Up; its Guid Id is generated on add just as on the other
            // Guid-keyed entities.
            modelBuilder.Entity("Einsatzklar.Core.Wissen.Schliesszeit", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bezeichnung")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Bis")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Von")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Schliesszeiten");
                });

            // Maps to Wissenseintraege from Up, with the same four required value columns and
            // integer order.
            modelBuilder.Entity("Einsatzklar.Core.Wissen.Wissenseintrag", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Art")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Inhalt")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Reihenfolge")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Titel")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Wissenseintraege");
                });

            // A second Entity call for the same type adds to the earlier configuration instead of
            // replacing it; this block adds only the owned Kunde.
            modelBuilder.Entity("Einsatzklar.Core.Domain.Auftrag", b =>
                {
                    // Kunde is stored in the Auftraege row itself, and each property is renamed
                    // with a Kunde prefix so it cannot clash with Auftrag's own columns.
                    b.OwnsOne("Einsatzklar.Core.Domain.Kunde", "Kunde", b1 =>
                        {
                            // AuftragId is a shadow key that holds the same value as the owning
                            // Auftrag's Id; it serves as both key and foreign key for Kunde.
                            b1.Property<Guid>("AuftragId")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Adresse")
                                .HasColumnType("TEXT")
                                .HasColumnName("KundeAdresse");

                            b1.Property<string>("CrmId")
                                .HasColumnType("TEXT")
                                .HasColumnName("KundeCrmId");

                            b1.Property<string>("Email")
                                .HasColumnType("TEXT")
                                .HasColumnName("KundeEmail");

                            b1.Property<string>("Name")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("KundeName");

                            b1.Property<string>("Telefonnummer")
                                .HasColumnType("TEXT")
                                .HasColumnName("KundeTelefon");

                            b1.HasKey("AuftragId");

                            b1.ToTable("Auftraege");

                            b1.WithOwner()
                                .HasForeignKey("AuftragId");
                        });

                    // A required navigation means an Auftrag cannot be saved without a Kunde, and
                    // loading an Auftrag always brings its Kunde along.
                    b.Navigation("Kunde")
                        .IsRequired();
                });

            modelBuilder.Entity("Einsatzklar.Core.Domain.Vorgang", b =>
                {
                    // Deleting a Gespraech also deletes all its Vorgaenge, and a Vorgang cannot
                    // exist without a GespraechId.
                    b.HasOne("Einsatzklar.Core.Domain.Gespraech", "Gespraech")
                        .WithMany("Vorgaenge")
                        .HasForeignKey("GespraechId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Gespraech");
                });

            modelBuilder.Entity("Einsatzklar.Core.Domain.VorgangFeld", b =>
                {
                    // Passing null and a parameterless WithMany means neither side has a
                    // navigation property; VorgangFeld rows are reached only by VorgangId and are
                    // removed by cascade when their Vorgang is deleted.
                    b.HasOne("Einsatzklar.Core.Domain.Vorgang", null)
                        .WithMany()
                        .HasForeignKey("VorgangId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("Einsatzklar.Core.Vorlagen.Branche", b =>
                {
                    // Aufgaben are owned by Branche but live in their own table, so they are
                    // loaded and saved only together with their Branche.
                    b.OwnsMany("Einsatzklar.Core.Vorlagen.Aufgabe", "Aufgaben", b1 =>
                        {
                            b1.Property<string>("BrancheSchluessel")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Schluessel")
                                .HasColumnType("TEXT");

                            b1.Property<bool>("Aktiv")
                                .HasColumnType("INTEGER");

                            b1.Property<string>("Anweisungen")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            // The property and column names differ on purpose in the mapping: the
                            // column that Up adds as Weiterverarbeitung is read and written
                            // through GespeicherteWeiterverarbeitung.
                            b1.Property<string>("GespeicherteWeiterverarbeitung")
                                .HasColumnType("TEXT")
                                .HasColumnName("Weiterverarbeitung");

                            b1.Property<bool>("IstAuffangaufgabe")
                                .HasColumnType("INTEGER");

                            b1.Property<string>("Leitfaden")
                                .HasColumnType("TEXT");

                            b1.Property<string>("Name")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            b1.Property<int>("Reihenfolge")
                                .HasColumnType("INTEGER");

                            b1.Property<string>("Ziel")
                                .IsRequired()
                                .HasColumnType("TEXT");

                            // An Aufgabe Schluessel only has to be unique within its Branche; two
                            // Branchen may each have an Aufgabe with the same key.
                            b1.HasKey("BrancheSchluessel", "Schluessel");

                            b1.ToTable("Aufgaben");

                            b1.WithOwner()
                                .HasForeignKey("BrancheSchluessel");

                            // FeldDefinitionen are owned one level deeper by each Aufgabe, so a
                            // Branche save carries its Aufgaben and their fields together.
                            b1.OwnsMany("Einsatzklar.Core.Vorlagen.FeldDefinition", "Felder", b2 =>
                                {
                                    b2.Property<string>("BrancheSchluessel")
                                        .HasColumnType("TEXT");

                                    b2.Property<string>("AufgabeSchluessel")
                                        .HasColumnType("TEXT");

                                    b2.Property<string>("Schluessel")
                                        .HasColumnType("TEXT");

                                    b2.Property<string>("Auswahlwerte")
                                        .IsRequired()
                                        .HasColumnType("TEXT");

                                    b2.Property<string>("Bezeichnung")
                                        .IsRequired()
                                        .HasColumnType("TEXT");

                                    b2.Property<bool>("Pflicht")
                                        .HasColumnType("INTEGER");

                                    b2.Property<int>("Reihenfolge")
                                        .HasColumnType("INTEGER");

                                    b2.Property<string>("Typ")
                                        .IsRequired()
                                        .HasColumnType("TEXT");

                                    // The three-part key makes a field key unique only within one
                                    // Aufgabe of one Branche.
                                    b2.HasKey("BrancheSchluessel", "AufgabeSchluessel", "Schluessel");

                                    b2.ToTable("FeldDefinitionen");

                                    // The foreign key pair must equal the composite key of Aufgabe
                                    // above, in the same order, for the owner link to resolve.
                                    b2.WithOwner()
                                        .HasForeignKey("BrancheSchluessel", "AufgabeSchluessel");
                                });

                            b1.Navigation("Felder");
                        });

                    b.Navigation("Aufgaben");
                });

            // Declares the Vorgaenge collection on Gespraech as the inverse of the Gespraech
            // reference configured on Vorgang.
            modelBuilder.Entity("Einsatzklar.Core.Domain.Gespraech", b =>
                {
                    b.Navigation("Vorgaenge");
                });
#pragma warning restore 612, 618
        }
    }
}
