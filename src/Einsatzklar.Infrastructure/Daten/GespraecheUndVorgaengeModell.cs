using Einsatzklar.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Einsatzklar.Infrastructure.Daten
{
    /// <summary>
    /// Modell der Gespräche und Vorgänge: <c>Gespraech</c> und <c>Vorgang</c> als echte Tabellen —
    /// der bisherige <c>Auftrag</c>-Bestand (Spec Ausschnitt B) liegt danach als
    /// Altbestand unberührt.
    /// </summary>
    internal static class GespraecheUndVorgaengeModell
    {
        /// <summary>Die zwei neuen Tabellen mit ihren Fremdschlüsseln.</summary>
        public static void NeueTabellen(ModelBuilder modelBuilder)
        {
            modelBuilder.ApplyConfiguration(new GespraechKonfiguration());
            modelBuilder.ApplyConfiguration(new VorgangKonfiguration());
        }

        /// <summary>
        /// Die Tabelle <c>Auftraege</c> ist Altbestand: sie bleibt im
        /// Schema, damit nachgerüstete Datenbestände verstehbar bleiben, bekommt aber keine
        /// Migration mehr.
        /// </summary>
        public static void AltbestandAusschliessen(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Auftrag>().ToTable(AuftragModell.Tabelle, t => t.ExcludeFromMigrations());
        }

        /// <summary>Alle Modellteile in einem Aufruf.</summary>
        public static void Konfigurieren(ModelBuilder modelBuilder)
        {
            AuftragModell.Konfigurieren(modelBuilder);
            AltbestandAusschliessen(modelBuilder);
            NeueTabellen(modelBuilder);
        }
    }
}
