/*
 * Builds a domain Auftrag from a loaded Vorgang and its Gespraech. The customer contact details,
 * channel, transcript and transcript deletion time come from the conversation, and everything else
 * comes from the Vorgang.
 */
using Einsatzklar.Core.Domain;

namespace Einsatzklar.Infrastructure.Daten;

/// Bildet einen Vorgang samt seinem Gespräch auf einen Auftrag ab.
internal static class AuftragAbbildung
{
    public static Auftrag AlsAuftrag(
        Vorgang vorgang,
        IReadOnlyList<VorgangFeld>? felder = null)
    {
        // The caller must have loaded the Gespraech navigation. Without it the customer and
        // channel data are unavailable, so the mapping throws instead of building an empty
        // customer.
        var gespraech = vorgang.Gespraech
                        ?? throw new InvalidOperationException(
                            "Der Vorgang wurde ohne sein Gespräch geladen.");
        // A null field list becomes an empty one, so Wiederherstellen never receives null for the
        // fields.
        return Auftrag.Wiederherstellen(
            vorgang.Id,
            new Kunde
            {
                Name = gespraech.KontaktName,
                Telefonnummer = gespraech.KontaktTelefon,
                Email = gespraech.KontaktEmail,
                Adresse = gespraech.KontaktAdresse,
                CrmId = gespraech.KontaktCrmId
            },
            vorgang.Anliegen,
            vorgang.Gewerk,
            vorgang.Einsatzadresse,
            vorgang.Rueckrufwunsch,
            vorgang.Dringlichkeit,
            gespraech.Kanal,
            vorgang.Zusammenfassung,
            gespraech.Verlauf,
            gespraech.VerlaufGeloeschtAm,
            vorgang.Status,
            vorgang.ErstelltAm,
            vorgang.FreigegebenAm,
            vorgang.ErledigtAm,
            vorgang.CrmUebertragenAm,
            vorgang.CrmFehler,
            vorgang.EmailGesendetAm,
            vorgang.EmailFehler,
            vorgang.NotfallmailGesendetAm,
            vorgang.NotfallmailFingerabdruck,
            vorgang.GespraechId,
            vorgang.Reihenfolge,
            vorgang.Aufgabe,
            vorgang.Unvollstaendig,
            felder ?? []);
    }
}
