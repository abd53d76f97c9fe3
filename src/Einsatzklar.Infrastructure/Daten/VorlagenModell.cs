/*
 * Maps the domain types for Branchen to database tables through EF Core: each Branche owns its
 * Aufgaben, and each Aufgabe owns its FeldDefinitionen, each in its own table. Every owned row's
 * key starts with the keys of its owners, which are held in shadow columns. Konfigurieren is meant
 * to be called with the context's ModelBuilder. It also maps VorgangFeld rows, which belong to a
 * Vorgang.
 */
using System.Text.Json;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Einsatzklar.Infrastructure.Daten;

internal static class VorlagenModell
{
    public const string Branchen = "Branchen";
    public const string Aufgaben = "Aufgaben";
    public const string FeldDefinitionen = "FeldDefinitionen";
    public const string VorgangFelder = "VorgangFelder";
    public const string Gewaehlt = "Gewaehlt";
    public const string BrancheSchluessel = "BrancheSchluessel";
    public const string AufgabeSchluessel = "AufgabeSchluessel";

    /// <summary>
    /// Compares Auswahlwerte lists element by element in order, treating a null list as empty. The
    /// snapshot is a copy made with ToList, so adding or removing a value in place is seen as a
    /// change.
    /// </summary>
    private static readonly ValueComparer<List<string>> ListenVergleich = new(
        (a, b) => (a ?? new List<string>()).SequenceEqual(b ?? new List<string>()),
        l => l.Aggregate(0, (h, s) => HashCode.Combine(h, s.GetHashCode())),
        l => l.ToList());

    public static void Konfigurieren(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Branche>(b =>
        {
            b.ToTable(Branchen);
            b.HasKey(x => x.Schluessel);
            b.Property(x => x.Name).IsRequired();
            b.Property(x => x.Vorlage);
            b.Property(x => x.InhaltOffen).IsRequired();
            b.Property(x => x.NurTestbetrieb).IsRequired();
            // Shadow property with no member on Branche, so it is read and written only through EF
            // Core's change tracker.
            b.Property<bool>(Gewaehlt).IsRequired();
            b.OwnsMany(x => x.Aufgaben, aufgabe =>
            {
                aufgabe.ToTable(Aufgaben);
                aufgabe.WithOwner().HasForeignKey(BrancheSchluessel);
                // The composite key lets two Branchen use the same Aufgabe Schluessel, while a
                // duplicate within one Branche is a key conflict.
                aufgabe.HasKey(BrancheSchluessel, nameof(Aufgabe.Schluessel));
                aufgabe.Property(a => a.Name).IsRequired();
                aufgabe.Property(a => a.Ziel).IsRequired();
                aufgabe.Property(a => a.Aktiv).IsRequired();
                aufgabe.Property(a => a.IstAuffangaufgabe).IsRequired();
                aufgabe.Property(a => a.Anweisungen).IsRequired();
                aufgabe.Property(a => a.Reihenfolge).IsRequired();
                aufgabe.Property(a => a.Leitfaden);
                // Weiterverarbeitung itself is not mapped. Its stored form goes through
                // GespeicherteWeiterverarbeitung into the column "Weiterverarbeitung" as the enum
                // member's name, or null.
                aufgabe.Ignore(a => a.Weiterverarbeitung);
                aufgabe.Property<Weiterverarbeitung?>(a => a.GespeicherteWeiterverarbeitung)
                    .HasColumnName("Weiterverarbeitung")
                    .HasConversion<string>();
                aufgabe.OwnsMany(a => a.Felder, feld =>
                {
                    feld.ToTable(FeldDefinitionen);
                    feld.WithOwner().HasForeignKey(BrancheSchluessel, AufgabeSchluessel);
                    // Three-part key: a FeldDefinition Schluessel only has to be unique within its
                    // Branche and Aufgabe.
                    feld.HasKey(BrancheSchluessel, AufgabeSchluessel, nameof(FeldDefinition.Schluessel));
                    feld.Property(f => f.Bezeichnung).IsRequired();
                    feld.Property(f => f.Typ).HasConversion<string>().IsRequired();
                    feld.Property(f => f.Pflicht).IsRequired();
                    feld.Property(f => f.Reihenfolge).IsRequired();
                    // Stored as JSON text with default options, so a list of "ja" and "nein"
                    // becomes ["ja","nein"]. If the stored text is JSON null, it is read back as
                    // an empty list.
                    feld.Property(f => f.Auswahlwerte).HasConversion<string>(
                        l => JsonSerializer.Serialize(l, (JsonSerializerOptions?)null),
                        s => JsonSerializer.Deserialize<List<string>>(s, (JsonSerializerOptions?)null) ?? new List<string>(),
                        ListenVergleich)
                        .IsRequired();
                });
            });
        });

        modelBuilder.Entity<VorgangFeld>(f =>
        {
            f.ToTable(VorgangFelder);
            f.HasKey(nameof(VorgangFeld.VorgangId), nameof(VorgangFeld.Schluessel));
            // No navigation on either side. Deleting a Vorgang also deletes its VorgangFeld rows.
            f.HasOne<Vorgang>().WithMany().HasForeignKey(x => x.VorgangId).IsRequired().OnDelete(DeleteBehavior.Cascade);
            f.Property(x => x.Bezeichnung).IsRequired();
            f.Property(x => x.Typ).HasConversion<string>().IsRequired();
            f.Property(x => x.Wert);
            f.Property(x => x.Reihenfolge).IsRequired();
        });
    }
}
