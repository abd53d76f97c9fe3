using Einsatzklar.Infrastructure.Daten;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Die Reihenfolge beim Programmstart.
/// </summary>
/// <remarks>
/// Die Datenbank wird vor dem Host vorbereitet. So muss sich niemand darauf verlassen,
/// dass eine <c>HostedService.StartAsync</c>-Überschreibung als erste ausgeführt wird;
/// das ist weder zwischen Microsoft.Extensions.Hosting-Versionen noch zwischen mehreren
/// Hintergrunddiensten derselben Reihenfolge gesichert.
/// </remarks>
public static class StartAblauf
{
    /// <summary>Der Dateipfad, den der Host für die Datenbank liest, aus derselben Konfiguration und mit denselben Vorgaben.</summary>
    public static string DatenbankDatei(IConfiguration konfiguration)
        => (konfiguration.GetSection("Datenbank").Get<DatenbankOptionen>() ?? new DatenbankOptionen()).DateiPfad;

    /// <summary>Die Vorbereitung, die das Programm beim gewöhnlichen Start verwendet.</summary>
    public static DatenbankVorbereitung StandardVorbereitung(ILoggerFactory? protokoll = null) =>
        new(new DatenbankSicherung(logger: protokoll?.CreateLogger<DatenbankSicherung>()),
            logger: protokoll?.CreateLogger<DatenbankVorbereitung>());

    /// <summary>
    /// Die Vorbereitung einer Umstellung; alte Sicherungen bleiben dabei erhalten.
    /// </summary>
    public static DatenbankVorbereitung UmstellungsVorbereitung(ILoggerFactory? protokoll = null) =>
        new(new DatenbankSicherung(logger: protokoll?.CreateLogger<DatenbankSicherung>()),
            logger: protokoll?.CreateLogger<DatenbankVorbereitung>())
        {
            // This is the only difference from StandardVorbereitung.
            AlteSicherungenBehalten = true
        };

    /// <summary>
    /// Bereitet die Datenbank für den Programmstart vor und startet danach den Host.
    /// Schlägt der Start des Hosts fehl, wird er wieder freigegeben.
    /// </summary>
    public static async Task<GestarteterHost> DatenbankVorbereitenUndHostStartenAsync(
        Func<VorbereitungsErgebnis> datenbankVorbereiten,
        Func<IHost> hostBauen,
        CancellationToken cancellationToken = default)
    {
        // Preparation finishes before the host is even built. If it throws, no host exists and
        // nothing needs releasing. The token only prevents the delegate from starting; it does not
        // stop it once it runs.
        var ergebnis = await Task.Run(datenbankVorbereiten, cancellationToken).ConfigureAwait(false);

        // Building also runs on the thread pool, so a calling UI thread is not blocked by service
        // registration.
        var host = await Task.Run(hostBauen, cancellationToken).ConfigureAwait(false);
        try
        {
            await host.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Asynchronous disposal is preferred when available, so services with asynchronous
            // cleanup complete it before the exception leaves.
            if (host is IAsyncDisposable asynchron)
                await asynchron.DisposeAsync().ConfigureAwait(false);
            else
                host.Dispose();
            // The original exception is rethrown unchanged. The caller gets no host and owns
            // nothing to dispose.
            throw;
        }

        // From here the caller owns the host and must stop and dispose it.
        return new GestarteterHost(host, ergebnis);
    }
}

/// <summary>
/// Der gestartete Host mit dem Ergebnis der Datenbankvorbereitung.
/// </summary>
/// <param name="Host">Der laufende Hintergrund-Host.</param>
/// <param name="Datenbank">Wie die Datenbankvorbereitung ausgegangen ist.</param>
public sealed record GestarteterHost(IHost Host, VorbereitungsErgebnis Datenbank)
{
}
