/*
 * Maps three entities to relational tables for EF Core. The static Konfigurieren puts Auftrag in
 * its own table, with the customer data embedded as columns of the same row. The two
 * IEntityTypeConfiguration classes describe Gespraech and Vorgang, which are linked one-to-many by
 * a required foreign key. Enum properties are stored as their names rather than their numbers, and
 * Auftrag and Vorgang each get an index on Status.
 */
using Einsatzklar.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Einsatzklar.Infrastructure.Daten
{
    /// <summary>Tabelle <c>Auftraege</c>: Kundendaten eingebettet (Spec Ausschnitt B).</summary>
    internal static class AuftragModell
    {
        public const string Tabelle = "Auftraege";

        public static void Konfigurieren(ModelBuilder modelBuilder)
        {
            var b = modelBuilder.Entity<Auftrag>();

            b.ToTable(Tabelle);
            b.HasKey(a => a.Id);

            // Enumerationen als Text (robust gegen Umsortierung der Definition)
            b.Property(a => a.Status).HasConversion<string>();
            b.Property(a => a.Dringlichkeit).HasConversion<string>();
            b.Property(a => a.Kanal).HasConversion<string>();

            // Kundendaten eingebettet in die Zeile (ein Aggregat, eine Tabelle).
            b.OwnsOne(a => a.Kunde, kunde =>
            {
                // The embedded customer gets no Id column of its own; as an owned type in the
                // Auftrag row, it is keyed by the Auftrag's Id.
                kunde.Ignore(k => k.Id);
                // Each customer column gets a Kunde prefix, so it stays distinct in the row it
                // shares with the Auftrag's own columns.
                kunde.Property(k => k.Name).HasColumnName("KundeName");
                kunde.Property(k => k.Telefonnummer).HasColumnName("KundeTelefon");
                kunde.Property(k => k.Email).HasColumnName("KundeEmail");
                kunde.Property(k => k.Adresse).HasColumnName("KundeAdresse");
                kunde.Property(k => k.CrmId).HasColumnName("KundeCrmId");
            });
            // Marking Kunde as required makes EF create a Kunde instance for every loaded Auftrag,
            // even when all of the customer columns are null.
            b.Navigation(a => a.Kunde).IsRequired();

            b.HasIndex(a => a.Status);

            // These properties get no column, so whatever they hold on an Auftrag is neither
            // written nor read back.
            b.Ignore(a => a.IstTest);
            b.Ignore(a => a.GespraechId);
            b.Ignore(a => a.Reihenfolge);
            b.Ignore(a => a.Aufgabe);
            b.Ignore(a => a.Unvollstaendig);
            b.Ignore(a => a.Felder);
        }
    }

    /// <summary>Mapping für <see cref="Gespraech"/>. Die Felder auffindbar über die Normnamen.</summary>
    internal sealed class GespraechKonfiguration : IEntityTypeConfiguration<Gespraech>
    {
        public const string Tabelle = "Gespraeche";

        public void Configure(EntityTypeBuilder<Gespraech> gespraech)
        {
            gespraech.ToTable(Tabelle);
            gespraech.HasKey(g => g.Id);
            // Kanal is stored as its name and must be present; IstTest, on the next line, has no
            // column.
            gespraech.Property(g => g.Kanal).HasConversion<string>().IsRequired();
            gespraech.Ignore(g => g.IstTest);
            // Properties listed without further calls are mapped with EF's default conventions for
            // type and nullability.
            gespraech.Property(g => g.Beginn);
            gespraech.Property(g => g.ErfasstAm).IsRequired();
            gespraech.Property(g => g.KontaktName).IsRequired();
            gespraech.Property(g => g.KontaktTelefon);
            gespraech.Property(g => g.KontaktEmail);
            gespraech.Property(g => g.KontaktAdresse);
            gespraech.Property(g => g.KontaktCrmId);
            gespraech.Property(g => g.Verlauf);
            gespraech.Property(g => g.VerlaufGeloeschtAm);
        }
    }

    /// <summary>Mapping für <see cref="Vorgang"/>. Die Felder auffindbar über die Normnamen.</summary>
    internal sealed class VorgangKonfiguration : IEntityTypeConfiguration<Vorgang>
    {
        public const string Tabelle = "Vorgaenge";

        public void Configure(EntityTypeBuilder<Vorgang> vorgang)
        {
            vorgang.ToTable(Tabelle);
            vorgang.HasKey(v => v.Id);
            // Each Vorgang belongs to exactly one Gespraech through GespraechId, and deleting a
            // Gespraech deletes its Vorgaenge too.
            vorgang.HasOne(v => v.Gespraech).WithMany(g => g.Vorgaenge).HasForeignKey(v => v.GespraechId).IsRequired().OnDelete(DeleteBehavior.Cascade);
            vorgang.Property(v => v.Reihenfolge).IsRequired();
            vorgang.Property(v => v.Aufgabe);
            vorgang.Property(v => v.Anliegen).IsRequired();
            vorgang.Property(v => v.Dringlichkeit).HasConversion<string>().IsRequired();
            vorgang.Property(v => v.Zusammenfassung).IsRequired();
            vorgang.Property(v => v.Status).HasConversion<string>().IsRequired();
            vorgang.Property(v => v.ErstelltAm).IsRequired();
            // Unvollstaendig is explicitly optional, so its column accepts null.
            vorgang.Property(v => v.Unvollstaendig).IsRequired(false);
            vorgang.HasIndex(v => v.Status);
            // The index on the foreign key supports fetching the Vorgaenge of a single Gespraech.
            vorgang.HasIndex(v => v.GespraechId);
        }
    }
}
