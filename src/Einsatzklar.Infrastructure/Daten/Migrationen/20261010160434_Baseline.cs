/*
 * Creates the single Auftraege table that stores orders, with the customer's contact data
 * flattened into KundeName, KundeTelefon, KundeEmail, KundeAdresse and KundeCrmId. It also adds a
 * lookup index on Status. Up builds the table and index, and Down removes the table again.
 * BuildTargetModel records the model that EF Core compares against when the next migration is
 * scaffolded. In that model the owned Kunde value shares the Auftrag row and key, so the table
 * holds one row per order and there is no separate customer table.
 */
using System;
using Einsatzklar.Infrastructure.Daten;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace Einsatzklar.Infrastructure.Daten.Migrationen
{
    /// <inheritdoc />
    [DbContext(typeof(EinsatzklarDbContext))]
    [Migration("20261010160434_Baseline")]
    public class Baseline : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Guids, timestamps and strings are all stored as TEXT columns. Only KundeName, Kanal,
            // Anliegen, Dringlichkeit, Zusammenfassung, Status, ErstelltAm and Id are
            // non-nullable, so a row can be inserted with every other timestamp and error column
            // left empty.
            migrationBuilder.CreateTable(
                name: "Auftraege",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    KundeName = table.Column<string>(type: "TEXT", nullable: false),
                    KundeTelefon = table.Column<string>(type: "TEXT", nullable: true),
                    KundeEmail = table.Column<string>(type: "TEXT", nullable: true),
                    KundeAdresse = table.Column<string>(type: "TEXT", nullable: true),
                    KundeCrmId = table.Column<string>(type: "TEXT", nullable: true),
                    Kanal = table.Column<string>(type: "TEXT", nullable: false),
                    Gewerk = table.Column<string>(type: "TEXT", nullable: true),
                    Einsatzadresse = table.Column<string>(type: "TEXT", nullable: true),
                    Rueckrufwunsch = table.Column<string>(type: "TEXT", nullable: true),
                    Anliegen = table.Column<string>(type: "TEXT", nullable: false),
                    Dringlichkeit = table.Column<string>(type: "TEXT", nullable: false),
                    Zusammenfassung = table.Column<string>(type: "TEXT", nullable: false),
                    Gespraechsverlauf = table.Column<string>(type: "TEXT", nullable: true),
                    VerlaufGeloeschtAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", nullable: false),
                    ErstelltAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    FreigegebenAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    ErledigtAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CrmUebertragenAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    CrmFehler = table.Column<string>(type: "TEXT", nullable: true),
                    EmailGesendetAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    EmailFehler = table.Column<string>(type: "TEXT", nullable: true),
                    NotfallmailGesendetAm = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    NotfallmailFingerabdruck = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Id is the only key column; the owned Kunde's key AuftragId maps onto this
                    // same column, which is what lets both live in one row.
                    table.PrimaryKey("PK_Auftraege", x => x.Id);
                });

            // The index is not unique, so many orders may share a status; it speeds lookups that
            // filter or sort on Status.
            migrationBuilder.CreateIndex(
                name: "IX_Auftraege_Status",
                table: "Auftraege",
                column: "Status");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its primary key and the Status index, so no separate
            // DropIndex is needed; any stored orders are lost.
            migrationBuilder.DropTable(
                name: "Auftraege");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation only records the tooling version that produced the snapshot and has
            // no effect on the schema.
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.12");

            // These are the Auftrag entity's scalar properties as the model stood for this
            // migration. Editing them by hand changes what EF Core generates for later migrations.
            modelBuilder.Entity("Einsatzklar.Core.Domain.Auftrag", b =>
                {
                    // ValueGeneratedOnAdd lets EF Core assign a new Guid on the client when an
                    // Auftrag is added without an Id; the column itself has no database default.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // IsRequired here corresponds to nullable: false in Up; the same pairing holds
                    // for Dringlichkeit, Kanal, Status and Zusammenfassung.
                    b.Property<string>("Anliegen")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CrmFehler")
                        .HasColumnType("TEXT");

                    // Nullable DateTimeOffset properties map to the nullable TEXT timestamp
                    // columns; ErstelltAm is the only non-nullable timestamp.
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

                    b.HasIndex("Status");

                    // Passing null as the schema keeps the table in the provider's default schema.
                    b.ToTable("Auftraege", (string)null);
                });

            // This second Entity call configures the same Auftrag type again, this time adding its
            // owned navigation; it does not declare a new entity.
            modelBuilder.Entity("Einsatzklar.Core.Domain.Auftrag", b =>
                {
                    // Kunde has no table of its own: the property mappings below rename its
                    // members to the Kunde-prefixed columns of Auftraege, e.g. Telefonnummer
                    // becomes KundeTelefon.
                    b.OwnsOne("Einsatzklar.Core.Domain.Kunde", "Kunde", b1 =>
                        {
                            // AuftragId has no column-name override. Because the owned type shares
                            // Auftraege, it maps onto the owner's Id column, which is why Up
                            // creates no AuftragId column.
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

                            // Name is the only required customer field, matching KundeName being
                            // the only non-nullable Kunde column.
                            b1.Property<string>("Name")
                                .IsRequired()
                                .HasColumnType("TEXT")
                                .HasColumnName("KundeName");

                            b1.Property<string>("Telefonnummer")
                                .HasColumnType("TEXT")
                                .HasColumnName("KundeTelefon");

                            b1.HasKey("AuftragId");

                            b1.ToTable("Auftraege");

                            // The foreign key back to Auftrag is the same AuftragId that serves as
                            // Kunde's key, so each order owns at most one Kunde and the two share
                            // identity.
                            b1.WithOwner()
                                .HasForeignKey("AuftragId");
                        });

                    // Marking the navigation required lets KundeName stay non-nullable in the
                    // shared table. With an optional navigation, all Kunde columns would have to
                    // be nullable so that a row could exist without a customer.
                    b.Navigation("Kunde")
                        .IsRequired();
                });
#pragma warning restore 612, 618
        }
    }
}
