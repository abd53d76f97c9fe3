/*
 * Runs real /bin/sh processes through SystemTunnelProzessStarter. It checks that lines from both
 * stdout and stderr arrive through Zeile, that the passed environment variable reaches the child,
 * and that Beenden ends a long sleep and completes Beendet.
 */
using System.Collections.Concurrent;
using Einsatzklar.Infrastructure.Telefonie;

namespace Einsatzklar.Tests.Tunnel;

public class SystemTunnelProzessStarterTests
{
    [Fact]
    public async Task Startet_ein_Programm_meldet_seine_Zeilen_und_sein_Ende_und_beendet_es()
    {
        var starter = new SystemTunnelProzessStarter();
        var zeilen = new ConcurrentQueue<string>();

        using (var prozess = starter.Starten("/bin/sh", ["-c", "echo a; echo \"$EK_WERT\" 1>&2"],
                   new Dictionary<string, string> { ["EK_WERT"] = "b c" }))
        {
            prozess.Zeile += zeilen.Enqueue;
            await prozess.Beendet.WaitAsync(TimeSpan.FromSeconds(5));
        }
        // Sorted because stdout and stderr lines may arrive in either order.
        Assert.Equal(["a", "b c"], zeilen.Order());

        using var langlaeufer = starter.Starten("/bin/sh", ["-c", "sleep 30"], new Dictionary<string, string>());
        langlaeufer.Beenden();
        await langlaeufer.Beendet.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
