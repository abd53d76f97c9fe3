using Einsatzklar.Core.Domain;
using System;
using System.Collections.Generic;

namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// Eigene Ablage der Aufträge: Laden, Suchen, Speichern und Löschen.
/// </summary>
public interface IAuftragRepository
{
    Task<Auftrag> LadenAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Die Aufträge; <paramref name="status"/> filtert, falls angegeben.
    /// </summary>
    Task<IReadOnlyList<Auftrag>> ListeAsync(AuftragStatus? status = null, CancellationToken cancellationToken = default);

    /// <summary>Legt den Auftrag neu an oder ersetzt ihn unter seiner Id.</summary>
    Task SpeichernAsync(Auftrag auftrag, CancellationToken cancellationToken = default);

    Task LoeschenAsync(Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Löscht den Gesprächsverlauf erledigter Vorgänge, deren Erledigung nicht
    /// nach der <paramref name="grenze"/> liegt, und vermerkt
    /// <paramref name="jetzt"/> als Löschzeitpunkt.
    /// Gibt die Zahl der bereinigten Vorgänge zurück.
    /// </summary>
    async Task<VerlaufBereinigung> VerlaeufeBereinigenAsync(
        DateTimeOffset jetzt, DateTimeOffset grenze, CancellationToken cancellationToken = default)
    {
        var anzahl = 0;
        // Only completed orders are loaded. One without ErledigtAm is skipped, and the limit is
        // inclusive: erledigtAm equal to grenze is cleared.
        foreach (var auftrag in await ListeAsync(AuftragStatus.Erledigt, cancellationToken))
        {
            if (auftrag.Gespraechsverlauf is not null
                && auftrag.ErledigtAm is { } erledigtAm
                && erledigtAm <= grenze)
            {
                auftrag.VerlaufLoeschen(jetzt);
                // Each order is saved on its own, so a cancellation or failure mid-loop keeps
                // earlier deletions and throws without a count.
                await SpeichernAsync(auftrag, cancellationToken);
                anzahl++;
            }
        }

        // This default never handles old copies, so both of those counts are always zero.
        return new VerlaufBereinigung(anzahl, AltkopienNachgeholt: 0, AltkopienUngeklaert: 0);
    }
}
