using Einsatzklar.Core.Auftraege;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Daten;

/// <summary>
/// Löscht im Normalbetrieb die Gesprächsverläufe nach Ablauf der Aufbewahrungsfrist
/// (Datenschutz): einmal beim Start und danach täglich. Die Regel selbst liegt in
/// <see cref="AuftragsVerwaltung.VerlaeufeBereinigenAsync"/>. Ein Fehler wird nur
/// protokolliert; der nächste Lauf versucht es erneut.
/// </summary>
public sealed class VerlaeufeBereinigen : BackgroundService
{
    /// <summary>Abstand zwischen zwei Bereinigungen.</summary>
    private static readonly TimeSpan Abstand = TimeSpan.FromDays(1);

    private readonly AuftragsVerwaltung _verwaltung;
    private readonly ILogger _logger;

    public VerlaeufeBereinigen(AuftragsVerwaltung verwaltung, ILogger<VerlaeufeBereinigen> logger)
    {
        _verwaltung = verwaltung;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var takt = new PeriodicTimer(Abstand);
        // The do/while runs the first cleanup at start-up instead of a day later. The loop ends
        // when WaitForNextTickAsync returns false or throws on shutdown.
        do
        {
            // Failures are only swallowed while the service is running. Once stopping is
            // requested, the exception propagates and ends ExecuteAsync.
            try
            {
                await _verwaltung.VerlaeufeBereinigenAsync(stoppingToken);
            }
            catch (Exception ausnahme) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError("Bereinigung der Gesprächsverläufe fehlgeschlagen ({Fehlertyp}); nächster Versuch in {Abstand}",
                    ausnahme.GetType().Name, Abstand);
            }
        }
        while (await takt.WaitForNextTickAsync(stoppingToken));
    }
}
