using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Fährt den Host bei Programmende kontrolliert herunter und gibt ihn frei, mit einer begrenzten Wartezeit.
/// </summary>
public static class HostBeenden
{
    /// <summary>
    /// Extra margin on top of the stop deadline, so that releasing the host after a cancelled
    /// StopAsync still has time; with a deadline of 5 s the caller waits at most 7 s.
    /// </summary>
    private static readonly TimeSpan Nachlauf = TimeSpan.FromSeconds(2);

    /// <param name="frist">Wartezeit für <c>StopAsync</c>; zusätzlich wird ein kurzer Nachlauf abgewartet.</param>
    /// <returns>
    /// <c>true</c>, wenn das Beenden innerhalb der Zeit abgeschlossen wurde oder mit einem protokollierten
    /// Fehler endete; <c>false</c>, wenn es noch läuft.
    /// </returns>
    public static bool Beenden(IHost host, TimeSpan frist, ILogger logger)
    {
        // Runs on the thread pool with ConfigureAwait(false), so the blocking Wait below does not
        // wait on continuations queued back to the caller's thread.
        var aufraeumen = Task.Run(async () =>
        {
            using var abbruch = new CancellationTokenSource(frist);
            try
            {
                await host.StopAsync(abbruch.Token).ConfigureAwait(false);
            }
            finally
            {
                // Release happens in finally, so the host is disposed even when StopAsync throws
                // or is cancelled by the deadline; DisposeAsync is preferred where the host offers
                // it.
                if (host is IAsyncDisposable asyncRessource)
                    await asyncRessource.DisposeAsync().ConfigureAwait(false);
                else
                    host.Dispose();
            }
        });

        try
        {
            // On timeout the task keeps running in the background; only the waiting ends here.
            if (aufraeumen.Wait(frist + Nachlauf))
                return true;
        }
        catch (AggregateException ex)
        {
            // An exception from stopping or disposing arrives wrapped in an AggregateException;
            // the inner one is logged because it names the actual cause.
            logger.LogError(ex.InnerException ?? ex, "Fehler beim Beenden der Dienste");
            // A failure still counts as finished, because nothing is left running.
            return true;
        }

        // Logs the total wait, e.g. deadline 5 s plus 2 s margin gives "7 s".
        logger.LogWarning("Dienste nach {Sekunden} s noch nicht beendet", (frist + Nachlauf).TotalSeconds);
        return false;
    }
}
