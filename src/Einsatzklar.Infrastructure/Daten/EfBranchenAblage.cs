/*
 * Stores branch templates through EF Core, and each call uses its own short-lived context from the
 * factory. Reading returns branches sorted by Name, with their tasks and fields sorted by
 * Reihenfolge. The selected branch is marked by a shadow bool property named in VorlagenModell,
 * not by a field of Branche. Saving replaces a stored branch with the same Schluessel by a fresh
 * copy, inside one transaction.
 */
using Einsatzklar.Core.Vorlagen;
using Microsoft.EntityFrameworkCore;

namespace Einsatzklar.Infrastructure.Daten
{
    /// <summary>
    /// Branchenliste und die <b>gewählte</b> Branche (P11 · Einstellung
    /// „Branche (Gewerk)"): die Branchen aus der Datenbank, eine ohne Kopie wählen, eine pflegbare
    /// immer ersetzen. Die Aufgaben und Felder einer Branche kommen besorgt in Reihenfolge dazu.
    /// </summary>
    public sealed class EfBranchenAblage : IBranchenAblage
    {
        private readonly IDbContextFactory<EinsatzklarDbContext> kontexte;

        public EfBranchenAblage(IDbContextFactory<EinsatzklarDbContext> kontexte)
        {
            this.kontexte = kontexte;
        }

        public async Task<IReadOnlyList<Branche>> ListeAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await kontexte.CreateDbContextAsync(cancellationToken);
            var branchen = await db.Set<Branche>()
                .AsNoTracking()
                .OrderBy(b => b.Name)
                .ToListAsync(cancellationToken);
            foreach (var b in branchen)
            {
                // Child rows arrive in no guaranteed order, so the tasks, and then each task's
                // fields, are re-sorted in memory by Reihenfolge.
                b.Aufgaben = b.Aufgaben.OrderBy(a => a.Reihenfolge).ToList();
                foreach (var a in b.Aufgaben)
                    a.Felder = a.Felder.OrderBy(f => f.Reihenfolge).ToList();
            }
            return branchen;
        }

        public async Task<string> GewaehltAsync(CancellationToken cancellationToken = default)
        {
            await using var db = await kontexte.CreateDbContextAsync(cancellationToken);
            // Filters on the shadow flag and returns the Schluessel of the first marked branch, or
            // an empty string when no branch is marked.
            var wert = await db.Set<Branche>().AsNoTracking().Where(b => EF.Property<bool>(b, VorlagenModell.Gewaehlt)).Select(b => b.Schluessel).FirstOrDefaultAsync(cancellationToken);
            return wert ?? "";
        }

        public async Task SpeichernAsync(Branche branche, bool waehlen, CancellationToken cancellationToken = default)
        {
            // A branch with a blank Name is ignored without error.
            if (string.IsNullOrWhiteSpace(branche.Name)) return;
            await using var db = await kontexte.CreateDbContextAsync(cancellationToken);
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
            // eine gewählte Branche kommt nur einmal vor: Kopie löschen (Felder inklusive)
            var gewaehlt = waehlen;
            if (await db.Set<Branche>().FirstOrDefaultAsync(b => b.Schluessel == branche.Schluessel, cancellationToken) is { } vorhanden)
            {
                // Carries over the old row's selection, so saving with waehlen false over a
                // selected branch leaves it selected.
                gewaehlt |= db.Entry(vorhanden).Property<bool>(VorlagenModell.Gewaehlt).CurrentValue;
                db.Set<Branche>().Remove(vorhanden);
                // Saving the delete first, within the transaction, removes the old row before the
                // copy with the same Schluessel is inserted.
                await db.SaveChangesAsync(cancellationToken);
            }
            // Clears the flag on every remaining branch; for example, saving B with waehlen true
            // while A is selected leaves only B selected.
            if (waehlen)
                foreach (var andere in await db.Set<Branche>().ToListAsync(cancellationToken))
                    db.Entry(andere).Property<bool>(VorlagenModell.Gewaehlt).CurrentValue = false;
            // A copy is added, so the caller's object is never tracked by this context.
            var neu = branche.Kopie();
            db.Set<Branche>().Add(neu);
            db.Entry(neu).Property<bool>(VorlagenModell.Gewaehlt).CurrentValue = gewaehlt;
            await db.SaveChangesAsync(cancellationToken);
            // Without this commit, disposing the transaction rolls back the delete as well.
            await tx.CommitAsync(cancellationToken);
        }
    }
}
