using Einsatzklar.Core.Wissen;
using Microsoft.EntityFrameworkCore;

namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Das Betriebswissen in der Datenbank (§7.4.1): die FAQ-Karte in <c>Wissenseintraege</c>,
/// die Öffnungszeiten in <c>Oeffnungszeiten</c> und <c>Schliesszeiten</c>. Speichern ersetzt
/// jeweils den ganzen gespeicherten Stand.
/// </summary>
public sealed class EfWissensAblage : IWissensAblage
{
    private readonly IDbContextFactory<EinsatzklarDbContext> kontexte;

    public EfWissensAblage(IDbContextFactory<EinsatzklarDbContext> kontexte)
    {
        this.kontexte = kontexte;
    }

    public async Task<Betriebswissen> LadenAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await kontexte.CreateDbContextAsync(cancellationToken);
        return new Betriebswissen
        {
            Eintraege = await db.Set<Wissenseintrag>().AsNoTracking()
                .OrderBy(e => e.Reihenfolge)
                .ToListAsync(cancellationToken),
            Oeffnungszeiten = new Oeffnungszeiten
            {
                Fenster = await db.Set<Oeffnungsfenster>().AsNoTracking()
                    .OrderBy(f => f.Wochentag).ThenBy(f => f.Nummer)
                    .ToListAsync(cancellationToken),
                Schliesszeiten = await db.Set<Schliesszeit>().AsNoTracking()
                    .OrderBy(s => s.Von)
                    .ToListAsync(cancellationToken),
            },
        };
    }

    public async Task EintraegeSpeichernAsync(IReadOnlyList<Wissenseintrag> eintraege, CancellationToken cancellationToken = default)
    {
        await using var db = await kontexte.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        await db.Set<Wissenseintrag>().ExecuteDeleteAsync(cancellationToken);
        db.Set<Wissenseintrag>().AddRange(eintraege);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    public async Task OeffnungszeitenSpeichernAsync(Oeffnungszeiten oeffnungszeiten, CancellationToken cancellationToken = default)
    {
        await using var db = await kontexte.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        await db.Set<Oeffnungsfenster>().ExecuteDeleteAsync(cancellationToken);
        await db.Set<Schliesszeit>().ExecuteDeleteAsync(cancellationToken);
        db.Set<Oeffnungsfenster>().AddRange(oeffnungszeiten.Fenster);
        db.Set<Schliesszeit>().AddRange(oeffnungszeiten.Schliesszeiten);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }
}
