/*
 * Stores Auftrag objects as Vorgang rows under a shared Gespraech row, with ordered VorgangFeld
 * rows, and opens a fresh context from the factory for every operation. Reads load the Vorgang and
 * its Gespraech without tracking, fetch the fields in a second query and map both through
 * AuftragAbbildung. Saves and deletes run in a transaction that also updates the "Auftraege"
 * legacy table through raw SQL, matching ids as uppercase text. The cleanup pass picks
 * conversations due under R1 and rechecks each one in its own transaction. It then backfills the
 * legacy copies that are still missing and counts the unresolved ones.
 */
using Microsoft.EntityFrameworkCore;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
namespace Einsatzklar.Infrastructure.Daten;
public sealed class EfAuftragRepository : IAuftragRepository
{
    private readonly IDbContextFactory<EinsatzklarDbContext> _kontexte;
    /// <summary>
    /// Runs on the open context just before each raw statement on "Auftraege", inside that
    /// operation's transaction. Only the internal constructor can set it; through the public
    /// constructor it is null and is skipped.
    /// </summary>
    private readonly Action<EinsatzklarDbContext>? _vorAltbestand;
    public EfAuftragRepository(IDbContextFactory<EinsatzklarDbContext> kontexte) : this(kontexte, null) { }
    internal EfAuftragRepository(IDbContextFactory<EinsatzklarDbContext> kontexte,
        Action<EinsatzklarDbContext>? vorAltbestand)
    { _kontexte = kontexte; _vorAltbestand = vorAltbestand; }
    /// <summary>
    /// Includes Gespraech because the mapping reads conversation data. Fields are not included and
    /// are loaded by FelderAsync.
    /// </summary>
    private static IQueryable<Vorgang> Vorgaenge(EinsatzklarDbContext db) =>
        db.Set<Vorgang>().AsNoTracking().Include(v => v.Gespraech);
    public async Task<Auftrag?> LadenAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _kontexte.CreateDbContextAsync(cancellationToken);
        var vorgang = await Vorgaenge(db).FirstOrDefaultAsync(v => v.Id == id, cancellationToken);
        if (vorgang is null) return null;
        // A Vorgang without fields has no dictionary entry, so GetValueOrDefault passes null to
        // the mapping.
        var felder = await FelderAsync(db, new[] { vorgang.Id }, cancellationToken);
        return AuftragAbbildung.AlsAuftrag(vorgang, felder.GetValueOrDefault(vorgang.Id));
    }
    public async Task<IReadOnlyList<Auftrag>> ListeAsync(AuftragStatus? status = null,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _kontexte.CreateDbContextAsync(cancellationToken);
        var abfrage = Vorgaenge(db);
        // The filter runs in the database; a null status returns every Vorgang.
        if (status is not null) abfrage = abfrage.Where(v => v.Status == status);
        var vorgaenge = await abfrage.ToListAsync(cancellationToken);
        var felder = await FelderAsync(db, vorgaenge.Select(v => v.Id).ToList(), cancellationToken);
        // Sorting happens in memory after mapping: newest ErstelltAm first, and equal times
        // ordered by ascending Reihenfolge, so 1 comes before 2.
        return vorgaenge
            .Select(v => AuftragAbbildung.AlsAuftrag(v, felder.GetValueOrDefault(v.Id)))
            .OrderByDescending(a => a.ErstelltAm).ThenBy(a => a.Reihenfolge)
            .ToList();
    }
    private static async Task<Dictionary<Guid, IReadOnlyList<VorgangFeld>>> FelderAsync(
        EinsatzklarDbContext db, IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken)
    {
        // An empty id list returns an empty dictionary without querying.
        if (ids.Count == 0) return new();
        // Groups fields per Vorgang and sorts each group by Reihenfolge; fields of A with 3 and 1
        // become [1, 3].
        return (await db.Set<VorgangFeld>().AsNoTracking().Where(f => ids.Contains(f.VorgangId)).ToListAsync(cancellationToken))
            .GroupBy(f => f.VorgangId).ToDictionary(g => g.Key, g => (IReadOnlyList<VorgangFeld>)g.OrderBy(f => f.Reihenfolge).ToList());
    }
    public async Task SpeichernAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        await using var db = await _kontexte.CreateDbContextAsync(cancellationToken);
        // The entity save and the legacy clearing commit together. An exception disposes the
        // transaction without a commit.
        await using var transaktion = await db.Database.BeginTransactionAsync(cancellationToken);
        {
            // Loaded with tracking this time so that the changes made by Uebernehmen are written
            // by SaveChangesAsync.
            var vorhanden = await db.Set<Vorgang>().Include(v => v.Gespraech)
                .SingleOrDefaultAsync(v => v.Id == auftrag.Id, cancellationToken);
            var verlaufJetztGeloescht = false;
            if (vorhanden is null)
            {
                // A new Vorgang joins an existing Gespraech with the same id. A channel mismatch
                // throws before anything is saved.
                var gespraech = await db.Set<Gespraech>().SingleOrDefaultAsync(g => g.Id == auftrag.GespraechId, cancellationToken);
                if (gespraech is null)
                {
                    // Only channel, time and name are set here; Uebernehmen fills in the other
                    // contact fields.
                    gespraech = new Gespraech { Id = auftrag.GespraechId, Kanal = auftrag.Kanal, ErfasstAm = auftrag.ErstelltAm, KontaktName = auftrag.Kunde.Name };
                    db.Add(gespraech);
                }
                else if (gespraech.Kanal != auftrag.Kanal)
                    throw new InvalidOperationException("Ein Vorgang muss denselben Kanal haben wie sein Gespräch.");
                vorhanden = new Vorgang
                {
                    Id = auftrag.Id, GespraechId = gespraech.Id, Gespraech = gespraech,
                    Reihenfolge = auftrag.Reihenfolge,
                    Aufgabe = auftrag.Aufgabe ?? "shk_auftrag",
                    Unvollstaendig = auftrag.Unvollstaendig,
                    Anliegen = auftrag.Anliegen, ErstelltAm = auftrag.ErstelltAm
                };
                Uebernehmen(auftrag, vorhanden);
                db.Add(vorhanden);
                // Fields are written only when a Vorgang is inserted. For an existing Vorgang this
                // method leaves the stored fields unchanged.
                foreach (var feld in auftrag.Felder)
                    db.Add(new VorgangFeld
                    {
                        VorgangId = vorhanden.Id, Schluessel = feld.Schluessel, Bezeichnung = feld.Bezeichnung,
                        Typ = feld.Typ, Wert = feld.Wert, Reihenfolge = feld.Reihenfolge
                    });
            }
            else
            {
                // Captured before Uebernehmen, which may replace the conversation's deletion time.
                var alterVerlauf = vorhanden.Gespraech.VerlaufGeloeschtAm;
                Uebernehmen(auftrag, vorhanden);
                // True only when the Auftrag has no transcript and carries a deletion time that
                // differs from the stored one. Stored null and incoming T gives true; saving T
                // again gives false, so the SQL does not run again. The insert path never sets it.
                verlaufJetztGeloescht = auftrag.Gespraechsverlauf is null
                    && auftrag.VerlaufGeloeschtAm is { } geloeschtAm
                    && geloeschtAm != alterVerlauf;
            }
            // Saved first, so that the subquery in AltkopienLeerenAsync reads the new deletion
            // time within this transaction.
            await db.SaveChangesAsync(cancellationToken);
            if (verlaufJetztGeloescht)
            {
                _vorAltbestand?.Invoke(db);
                await AltkopienLeerenAsync(db, vorhanden.GespraechId, cancellationToken);
            }
            await transaktion.CommitAsync(cancellationToken);
        }
    }
    /// <summary>
    /// Nulls the legacy transcript of every "Auftraege" row that belongs to any Vorgang of the
    /// conversation and copies the conversation's deletion time into it. Both sides are compared in
    /// uppercase, and the interpolated values are sent as parameters. Callers ignore the returned
    /// row count.
    /// </summary>
    private static Task<int> AltkopienLeerenAsync(EinsatzklarDbContext db, Guid gespraechId, CancellationToken cancellationToken) =>
        db.Database.ExecuteSqlInterpolatedAsync($"""
            UPDATE "Auftraege"
            SET "Gespraechsverlauf" = NULL,
                "VerlaufGeloeschtAm" = (SELECT g."VerlaufGeloeschtAm" FROM "Gespraeche" AS g WHERE upper(g."Id") = {Text(gespraechId)})
            WHERE "Gespraechsverlauf" IS NOT NULL
              AND upper("Id") IN (SELECT upper(v."Id") FROM "Vorgaenge" AS v WHERE upper(v."GespraechId") = {Text(gespraechId)})
            """, cancellationToken);
    // R1: ein Gespräch, in dem sich nie etwas tat, ist nie fällig.
    internal static bool NachR1Faellig(IReadOnlyCollection<(AuftragStatus Status, DateTimeOffset? ErledigtAm)> vorgaenge, DateTimeOffset grenze) =>
        vorgaenge.Count > 0
        && vorgaenge.All(v => v.Status == AuftragStatus.Erledigt && v.ErledigtAm is not null)
        && vorgaenge.Max(v => v.ErledigtAm!.Value) <= grenze;
    public async Task<VerlaufBereinigung> VerlaeufeBereinigenAsync(DateTimeOffset jetzt, DateTimeOffset grenze,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _kontexte.CreateDbContextAsync(cancellationToken);
        // Only conversations that still have a transcript are read, each reduced to the status and
        // ErledigtAm of its Vorgaenge.
        var kandidaten = await db.Set<Gespraech>().AsNoTracking()
            .Where(g => g.Verlauf != null)
            .Select(g => new { g.Id, Vorgaenge = g.Vorgaenge.Select(v => new { v.Status, v.ErledigtAm }).ToList() })
            .ToListAsync(cancellationToken);
        // Due means at least one Vorgang, all of them Erledigt with an ErledigtAm, and the latest
        // ErledigtAm on or before grenze. Finish dates of the 1st and the 10th with a grenze of
        // the 5th are not due.
        var faellig = kandidaten
            .Where(k => NachR1Faellig(k.Vorgaenge.Select(v => (v.Status, v.ErledigtAm)).ToList(), grenze))
            .Select(k => k.Id).ToList();
        var bereinigt = 0;
        // Each conversation uses its own context and transaction, and only successful cleanups are
        // counted. An exception stops the loop, and conversations already committed stay cleaned.
        foreach (var gespraechId in faellig)
            if (await GespraechBereinigenAsync(gespraechId, jetzt, grenze, cancellationToken)) bereinigt++;
        // Runs even when nothing was cleaned, so legacy copies left behind by earlier runs are
        // still caught.
        var (nachgeholt, ungeklaert) = await AltkopienNachholenAsync(cancellationToken);
        return new VerlaufBereinigung(bereinigt, nachgeholt, ungeklaert);
    }
    // Erneut prüfen: in der Zwischenzeit kann ein neuer Vorgang entstanden sein.
    // Das Löschen steht in derselben Transaktion wie die Prüfung.
    private async Task<bool> GespraechBereinigenAsync(Guid gespraechId, DateTimeOffset jetzt,
        DateTimeOffset grenze, CancellationToken cancellationToken)
    {
        await using var db = await _kontexte.CreateDbContextAsync(cancellationToken);
        await using var transaktion = await db.Database.BeginTransactionAsync(cancellationToken);
        var gespraech = await db.Set<Gespraech>().Include(g => g.Vorgaenge)
            .SingleOrDefaultAsync(g => g.Id == gespraechId, cancellationToken);
        // The conversation may be gone or already cleaned since the candidate query. The method
        // then returns without committing.
        if (gespraech?.Verlauf is null) return false;
        if (!NachR1Faellig(gespraech.Vorgaenge.Select(v => (v.Status, v.ErledigtAm)).ToList(), grenze))
            return false;
        gespraech.VerlaufLoeschen(jetzt);
        // Saved before the legacy update so that its subquery sees the deletion time in this
        // transaction.
        await db.SaveChangesAsync(cancellationToken);
        _vorAltbestand?.Invoke(db);
        await AltkopienLeerenAsync(db, gespraechId, cancellationToken);
        await transaktion.CommitAsync(cancellationToken);
        return true;
    }
    // Nachholen zählt nur, was fehlte.
    // Ungeklärte behalten ihren Altbestandsverlauf.
    private async Task<(int Nachgeholt, int Ungeklaert)> AltkopienNachholenAsync(CancellationToken cancellationToken)
    {
        await using var db = await _kontexte.CreateDbContextAsync(cancellationToken);
        await using var transaktion = await db.Database.BeginTransactionAsync(cancellationToken);
        // Touches only rows that still have a transcript, so repeated runs count only what was
        // missing. The conversation must have no transcript and a deletion time. The legacy row
        // must have no time yet or the same one; rows with a different time stay as they are.
        var nachgeholt = await db.Database.ExecuteSqlRawAsync("""
            UPDATE "Auftraege"
            SET "Gespraechsverlauf" = NULL,
                "VerlaufGeloeschtAm" = (SELECT g."VerlaufGeloeschtAm" FROM "Vorgaenge" AS v JOIN "Gespraeche" AS g ON g."Id" = v."GespraechId"
                                        WHERE upper(v."Id") = upper("Auftraege"."Id"))
            WHERE "Gespraechsverlauf" IS NOT NULL
              AND EXISTS (SELECT 1 FROM "Vorgaenge" AS v JOIN "Gespraeche" AS g ON g."Id" = v."GespraechId"
                          WHERE upper(v."Id") = upper("Auftraege"."Id")
                            AND g."Verlauf" IS NULL AND g."VerlaufGeloeschtAm" IS NOT NULL
                            AND ("Auftraege"."VerlaufGeloeschtAm" IS NULL OR "Auftraege"."VerlaufGeloeschtAm" = g."VerlaufGeloeschtAm"))
            """, cancellationToken);
        // Counts legacy rows that still have a transcript and no Vorgang whose conversation still
        // has one. This includes rows with no matching Vorgang at all. The "Value" alias is the
        // column name EF Core expects for a scalar SqlQueryRaw.
        var ungeklaert = await db.Database.SqlQueryRaw<int>("""
            SELECT count(*) AS "Value" FROM "Auftraege" AS a
            WHERE a."Gespraechsverlauf" IS NOT NULL
              AND NOT EXISTS (SELECT 1 FROM "Vorgaenge" AS v JOIN "Gespraeche" AS g ON g."Id" = v."GespraechId"
                              WHERE upper(v."Id") = upper(a."Id") AND g."Verlauf" IS NOT NULL)
            """).SingleAsync(cancellationToken);
        // Committed after both statements, so the count reflects the update.
        await transaktion.CommitAsync(cancellationToken);
        return (nachgeholt, ungeklaert);
    }
    // Einheitliches Textformat, damit Datenbankabfragen vergleichen und löschen können.
    private static string Text(Guid id) => id.ToString().ToUpperInvariant();
    /// <summary>
    /// Shared by both save paths: contact data goes to the conversation, and status and delivery
    /// state go to the Vorgang.
    /// </summary>
    private static void Uebernehmen(Auftrag auftrag, Vorgang v)
    {
        var g = v.Gespraech;
        g.KontaktName = auftrag.Kunde.Name; g.KontaktTelefon = auftrag.Kunde.Telefonnummer;
        g.KontaktEmail = auftrag.Kunde.Email; g.KontaktAdresse = auftrag.Kunde.Adresse; g.KontaktCrmId = auftrag.Kunde.CrmId;
        // Applies an incoming deletion time only when it differs from the stored one, so saving an
        // unchanged time again does nothing.
        if (auftrag.VerlaufGeloeschtAm is { } geloeschtAm && g.VerlaufGeloeschtAm != geloeschtAm) g.VerlaufLoeschen(geloeschtAm);
        // Ein gelöschter Verlauf bleibt gelöscht, auch wenn eine ältere Fassung gespeichert wird.
        if (g.VerlaufGeloeschtAm is null) g.Verlauf = auftrag.Gespraechsverlauf;
        v.Anliegen = auftrag.Anliegen; v.Gewerk = auftrag.Gewerk;
        v.Einsatzadresse = auftrag.Einsatzadresse; v.Rueckrufwunsch = auftrag.Rueckrufwunsch;
        v.Dringlichkeit = auftrag.Dringlichkeit; v.Zusammenfassung = auftrag.Zusammenfassung;
        v.Status = auftrag.Status; v.FreigegebenAm = auftrag.FreigegebenAm; v.ErledigtAm = auftrag.ErledigtAm;
        v.CrmUebertragenAm = auftrag.CrmUebertragenAm; v.CrmFehler = auftrag.CrmFehler;
        v.EmailGesendetAm = auftrag.EmailGesendetAm; v.EmailFehler = auftrag.EmailFehler;
        v.NotfallmailGesendetAm = auftrag.NotfallmailGesendetAm; v.NotfallmailFingerabdruck = auftrag.NotfallmailFingerabdruck;
    }
    public async Task LoeschenAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _kontexte.CreateDbContextAsync(cancellationToken);
        await using var transaktion = await db.Database.BeginTransactionAsync(cancellationToken);
        // Ist der letzte Vorgang eines Gesprächs weg, ist auch das Gespräch überflüssig.
        var gespraechId = await db.Set<Vorgang>().Where(v => v.Id == id).Select(v => (Guid?)v.GespraechId).SingleOrDefaultAsync(cancellationToken);
        if (gespraechId is { } gid)
        {
            // ExecuteDeleteAsync deletes directly in the database and bypasses change tracking.
            // That is why the remaining-Vorgang check queries the database again.
            await db.Set<Vorgang>().Where(v => v.Id == id).ExecuteDeleteAsync(cancellationToken);
            if (!await db.Set<Vorgang>().AnyAsync(v => v.GespraechId == gid, cancellationToken))
                await db.Set<Gespraech>().Where(g => g.Id == gid).ExecuteDeleteAsync(cancellationToken);
        }
        // Runs even when no Vorgang matched, so a row that exists only in the legacy table is
        // still removed.
        _vorAltbestand?.Invoke(db);
        // Text produces the uppercase form that upper("Id") is compared against.
        await db.Database.ExecuteSqlInterpolatedAsync($"""DELETE FROM "Auftraege" WHERE upper("Id") = {Text(id)}""", cancellationToken);
        await transaktion.CommitAsync(cancellationToken);
    }
}
