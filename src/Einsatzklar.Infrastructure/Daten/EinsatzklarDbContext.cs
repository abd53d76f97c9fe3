/*
 * Defines the EF Core context, whose model is assembled from three static configurators, together
 * with a design-time factory for tooling. Setup for Auftrag, Gespraech and Vorgang comes from
 * GespraecheUndVorgaengeModell, which also excludes the Auftraege table from migrations.
 */
using Einsatzklar.Core.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace Einsatzklar.Infrastructure.Daten
{
    public sealed class EinsatzklarDbContext : DbContext
    {
        public EinsatzklarDbContext(DbContextOptions<EinsatzklarDbContext> optionen) : base(optionen) { }

        /// <summary>
        /// Returns Set&lt;Auftrag&gt;() on each access; no other entity has a DbSet property here.
        /// </summary>
        public DbSet<Auftrag> Auftraege => Set<Auftrag>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Gespraech, Vorgang, die bedingten Kundenfelder
            GespraecheUndVorgaengeModell.Konfigurieren(modelBuilder);
            VorlagenModell.Konfigurieren(modelBuilder);
            WissenModell.Konfigurieren(modelBuilder);
        }
    }

    /// <summary>Entwurfszeit-Werkzeuge (nicht Teil der Anwendung).</summary>
    public sealed class EinsatzklarDbContextFabrik : IDesignTimeDbContextFactory<EinsatzklarDbContext>
    {
        /// <summary>
        /// An in-memory SQLite database exists only while its connection is open, so design-time
        /// contexts never touch stored data.
        /// </summary>
        public const string Verbindung = "Data Source=:memory:";

        public EinsatzklarDbContext CreateDbContext(string[] args)
        {
            var optionen = new DbContextOptionsBuilder<EinsatzklarDbContext>()
                .UseSqlite(Verbindung)
                .Options;
            return new EinsatzklarDbContext(optionen);
        }
    }
}
