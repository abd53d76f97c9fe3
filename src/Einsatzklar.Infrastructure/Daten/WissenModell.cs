/*
 * Maps knowledge entries, weekly opening windows and closure periods to their own tables. Enums
 * and the time and date values are stored as text, except Wochentag, which is stored as an
 * integer.
 */
using Einsatzklar.Core.Wissen;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Einsatzklar.Infrastructure.Daten;

internal static class WissenModell
{
    public const string Wissenseintraege = "Wissenseintraege";
    public const string Oeffnungszeiten = "Oeffnungszeiten";
    public const string Schliesszeiten = "Schliesszeiten";

    /// <summary>
    /// Stores times as invariant "HH:mm", so seconds are lost: 09:30:45 is saved as "09:30" and
    /// read back as 09:30. A stored value in any other shape makes ParseExact throw.
    /// </summary>
    private static readonly ValueConverter<TimeOnly, string> Uhrzeit = new(
        t => t.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
        s => TimeOnly.ParseExact(s, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None));

    /// <summary>
    /// Stores dates as invariant "yyyy-MM-dd", so text order matches date order.
    /// </summary>
    private static readonly ValueConverter<DateOnly, string> Datum = new(
        d => d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        s => DateOnly.ParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None));

    public static void Konfigurieren(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Wissenseintrag>(e =>
        {
            e.ToTable(Wissenseintraege);
            e.HasKey(x => x.Id);
            e.Property(x => x.Art).HasConversion<string>().IsRequired();
            e.Property(x => x.Titel).IsRequired();
            e.Property(x => x.Inhalt).IsRequired();
            e.Property(x => x.Reihenfolge).IsRequired();
        });

        modelBuilder.Entity<Oeffnungsfenster>(f =>
        {
            f.ToTable(Oeffnungszeiten);
            // Nummer tells apart several windows on the same Wochentag.
            f.HasKey(x => new { x.Wochentag, x.Nummer });
            // Stored as its integer value rather than its name.
            f.Property(x => x.Wochentag).HasConversion<int>();
            f.Property(x => x.Beginn).HasConversion(Uhrzeit).IsRequired();
            f.Property(x => x.Ende).HasConversion(Uhrzeit).IsRequired();
        });

        modelBuilder.Entity<Schliesszeit>(s =>
        {
            s.ToTable(Schliesszeiten);
            s.HasKey(x => x.Id);
            s.Property(x => x.Von).HasConversion(Datum).IsRequired();
            s.Property(x => x.Bis).HasConversion(Datum).IsRequired();
            s.Property(x => x.Bezeichnung).IsRequired();
        });
    }
}
