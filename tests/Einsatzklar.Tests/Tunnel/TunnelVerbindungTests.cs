/*
 * Tests TunnelVerbindung. It chooses a Cloudflare or DevTunnel provider from options, starts the
 * provider's program through an ITunnelProzessStarter and derives its state from the program's
 * output lines and exit. A fake starter records each start and returns a fake process whose lines
 * and end the test triggers by hand, so no real program runs. Further tests cover the obstacles
 * that prevent a start, reconnecting, reachability checks, the disabled switch and locating the
 * devtunnel executable.
 */
using Einsatzklar.Infrastructure.Telefonie;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Tests.Tunnel;

public class TunnelVerbindungTests
{
    /// <summary>
    /// The path every program locator delegate returns. Url is the base from which the webhook
    /// address is built.
    /// </summary>
    private const string Programm = "/opt/tunnel/devtunnel.exe";
    private const string Url = "https://localhost:5001";

    /// <summary>Ein lesbares Cloudflare-Token (base64-JSON mit a, s, t).</summary>
    private static readonly string Token = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(
        $"{{\"a\":\"konto\",\"s\":\"geheim\",\"t\":\"{Guid.NewGuid()}\"}}"));

    /// <summary>
    /// A token always selects Cloudflare, even with a name. Without a token, a name selects
    /// DevTunnel even when the first delegate returns true. With neither, that delegate decides:
    /// true gives Cloudflare, false gives DevTunnel.
    /// </summary>
    [Theory]
    [InlineData("token", "mein-tunnel", false, "Cloudflare")]
    [InlineData(null, "mein-tunnel", true, "DevTunnel")]
    [InlineData(null, null, true, "Cloudflare")]
    [InlineData(null, null, false, "DevTunnel")]
    public void Anbieter_folgt_den_Einstellungen(string? token, string? name, bool dienst, string erwartet)
    {
        var anbieter = TunnelVerbindung.AnbieterWaehlen(
            new TunnelOptionen { Name = name }, new CloudflareOptionen { TunnelToken = token },
            () => dienst, () => null, () => null, () => false);

        Assert.Equal(erwartet, anbieter is CloudflareAnbieter ? "Cloudflare" : "DevTunnel");
        // The DevTunnel provider carries the configured name unchanged.
        if (anbieter is DevTunnelAnbieter dev) Assert.Equal(name, dev.Name);
    }

    [Fact]
    public async Task Was_dem_Start_im_Weg_steht_bestimmt_den_Zustand_und_startet_nichts()
    {
        // Builds and starts a connection, asserts that nothing was launched and that a message
        // explains why, and returns the resulting state.
        async Task<TunnelZustand> Zustand(ITunnelAnbieter anbieter, string? hinweis = null)
        {
            var starter = new StarterAttrappe();
            var verbindung = Neu(anbieter, starter, hinweis);
            await verbindung.StartAsync(CancellationToken.None);
            Assert.Empty(starter.Gestartet);
            Assert.False(string.IsNullOrEmpty(verbindung.Meldung));
            return verbindung.Zustand;
        }

        // Cases in order: no program found; no name; the name Mein_Tunnel refused; a valid name
        // with a dotted suffix but a telephony hint present; Cloudflare without a token whose
        // third delegate returns true.
        Assert.Equal(TunnelZustand.ProgrammFehlt, await Zustand(new DevTunnelAnbieter("mein-tunnel", () => null)));
        Assert.Equal(TunnelZustand.NichtEingerichtet, await Zustand(new DevTunnelAnbieter(null, () => Programm)));
        Assert.Equal(TunnelZustand.Ungueltig, await Zustand(new DevTunnelAnbieter("Mein_Tunnel", () => Programm)));
        Assert.Equal(TunnelZustand.TelefonieUnvollstaendig,
            await Zustand(new DevTunnelAnbieter("mein-tunnel.euw", () => Programm), "Twilio:AccountSid fehlt"));
        Assert.Equal(TunnelZustand.ExternVerbunden,
            await Zustand(new CloudflareAnbieter(null, () => Programm, () => true)));
    }

    /// <summary>
    /// A recognised ready line gives Verbunden, which becomes Getrennt on exit. A login error gives
    /// NichtAngemeldet, which survives the exit.
    /// </summary>
    [Theory]
    [InlineData(false, "Ready to accept connections for tunnel: mein-tunnel", TunnelZustand.Verbunden, TunnelZustand.Getrennt)]
    [InlineData(false, "Error: not logged in", TunnelZustand.NichtAngemeldet, TunnelZustand.NichtAngemeldet)]
    [InlineData(true, "INF Registered tunnel connection connIndex=0", TunnelZustand.Verbunden, TunnelZustand.Getrennt)]
    [InlineData(true, "ERR Unauthorized: invalid token", TunnelZustand.NichtAngemeldet, TunnelZustand.NichtAngemeldet)]
    public async Task Ausgabe_und_Ende_des_Programms_bestimmen_den_Zustand(
        bool cloudflare, string zeile, TunnelZustand nachZeile, TunnelZustand nachEnde)
    {
        // The Cloudflare provider gets a token and a false third delegate, so it actually launches
        // its program.
        ITunnelAnbieter anbieter = cloudflare
            ? new CloudflareAnbieter(Token, () => Programm, () => false)
            : new DevTunnelAnbieter("mein-tunnel", () => Programm);
        var starter = new StarterAttrappe();
        var verbindung = Neu(anbieter, starter);

        await verbindung.StartAsync(CancellationToken.None);
        // StartAsync returns in Verbindet, before any output has arrived.
        Assert.Equal(TunnelZustand.Verbindet, verbindung.Zustand);
        // Exactly one start. The provider's arguments and environment are passed through
        // unchanged.
        var (programm, argumente, umgebung, prozess) = Assert.Single(starter.Gestartet);
        Assert.Equal(Programm, programm);
        Assert.Equal(anbieter.Argumente, argumente);
        Assert.Equal(anbieter.Umgebung, umgebung);

        // Unrecognised lines leave the state as it is.
        prozess.Schreiben("irgendeine andere Zeile");
        Assert.Equal(TunnelZustand.Verbindet, verbindung.Zustand);
        prozess.Schreiben(zeile);
        Assert.Equal(nachZeile, verbindung.Zustand);
        // The webhook address is the URL delegate's value plus the call path.
        Assert.Equal(Url + "/twilio/anruf", verbindung.WebhookAdresse);

        // Subscribed before the process ends, because the exit is handled asynchronously and the
        // test waits on the event rather than polling.
        var geaendert = Geaendert(verbindung);
        prozess.Enden();
        await geaendert.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(nachEnde, verbindung.Zustand);
    }

    [Fact]
    public async Task Neu_verbinden_ersetzt_das_Programm_und_Erreichbarkeit_wird_geprueft()
    {
        // The verification delegate reads this captured variable on each call. Setting it to null
        // makes the next check succeed.
        string? fehler = "nicht erreichbar";
        var starter = new StarterAttrappe();
        var verbindung = Neu(new DevTunnelAnbieter("mein-tunnel", () => Programm), starter,
            verifiziere: _ => Task.FromResult(fehler));
        await verbindung.StartAsync(CancellationToken.None);
        var erster = starter.Gestartet[0].Prozess;
        erster.Schreiben("Ready to accept connections");

        await verbindung.ErreichbarkeitPruefenAsync();
        Assert.Equal((false, "nicht erreichbar"), (verbindung.Erreichbar, verbindung.Meldung));
        fehler = null;
        await verbindung.ErreichbarkeitPruefenAsync();
        Assert.True(verbindung.Erreichbar);

        // NeuVerbinden ends the first process synchronously, starts a second one, returns to
        // Verbindet and resets Erreichbar to unknown.
        verbindung.NeuVerbinden();
        Assert.True(erster.Beendet.IsCompleted);
        Assert.Equal(2, starter.Gestartet.Count);
        Assert.Equal(TunnelZustand.Verbindet, verbindung.Zustand);
        Assert.Null(verbindung.Erreichbar);
        // Output from the replaced process no longer changes the state.
        erster.Schreiben("Ready to accept connections");
        Assert.Equal(TunnelZustand.Verbindet, verbindung.Zustand);

        // Stopping ends the current process and leaves the state at Gestoppt.
        await verbindung.StopAsync(CancellationToken.None);
        Assert.True(starter.Gestartet[1].Prozess.Beendet.IsCompleted);
        Assert.Equal(TunnelZustand.Gestoppt, verbindung.Zustand);
    }

    [Fact]
    public async Task Abgeschaltete_Verbindung_startet_nichts()
    {
        var starter = new StarterAttrappe();
        // The leading false disables the connection. No URL delegate is passed here.
        var verbindung = new TunnelVerbindung(false, new DevTunnelAnbieter("mein-tunnel", () => Programm),
            () => null, _ => Task.FromResult<string?>(null), starter, NullLogger<TunnelVerbindung>.Instance);

        await verbindung.StartAsync(CancellationToken.None);
        verbindung.NeuVerbinden();

        Assert.Empty(starter.Gestartet);
        // Neither StartAsync nor NeuVerbinden launches anything, and no webhook address is
        // exposed.
        Assert.Equal(TunnelZustand.Gesperrt, verbindung.Zustand);
        Assert.Null(verbindung.WebhookAdresse);
    }

    [Fact]
    public void Devtunnel_wird_am_eingetragenen_Pfad_im_PATH_oder_bei_winget_gefunden()
    {
        // None of these files needs to exist: existence is decided only by the vorhanden.Contains
        // delegate.
        var lokal = Path.Combine(Path.GetTempPath(), "lokal");
        var winget = Path.Combine(lokal, "Microsoft", "WinGet", "Links", "devtunnel.exe");
        var imPfad = Path.Combine(Path.GetTempPath(), "bin", "devtunnel.exe");
        var vorhanden = new HashSet<string> { winget, imPfad };

        // With no configured path, PATH is split on the platform separator. The first entry holds
        // no match, so the second entry's devtunnel.exe is found.
        Assert.Equal(imPfad, TunnelVerbindung.ProgrammFinden(null, "relativ" + Path.PathSeparator + Path.GetDirectoryName(imPfad), lokal, vorhanden.Contains));
        // A blank configured path counts as unset. With PATH null, the WinGet Links folder under
        // the local folder is used.
        Assert.Equal(winget, TunnelVerbindung.ProgrammFinden(" ", null, lokal, vorhanden.Contains));
        // Ein eingetragener Pfad wird nur geprüft, nicht durch Suchen ersetzt.
        Assert.Null(TunnelVerbindung.ProgrammFinden(Path.Combine(Path.GetTempPath(), "devtunnel.exe"), null, lokal, vorhanden.Contains));
        // A configured file that is not named devtunnel.exe is refused even though the existence
        // check accepts every path.
        Assert.Null(TunnelVerbindung.ProgrammFinden(Path.Combine(Path.GetTempPath(), "bin", "anderes.exe"), null, lokal, _ => true));
        // Quotes around a configured path are removed before it is checked.
        Assert.Equal(imPfad, TunnelVerbindung.ProgrammFinden($"\"{imPfad}\"", null, lokal, vorhanden.Contains));
    }

    /// <summary>
    /// Builds an enabled connection. By default the hint is null and verification reports success.
    /// </summary>
    private static TunnelVerbindung Neu(ITunnelAnbieter anbieter, StarterAttrappe starter, string? hinweis = null,
        Func<CancellationToken, Task<string?>>? verifiziere = null)
        => new(true, anbieter, () => hinweis, verifiziere ?? (_ => Task.FromResult<string?>(null)), starter,
            NullLogger<TunnelVerbindung>.Instance, () => Url);

    private static Task Geaendert(TunnelVerbindung verbindung)
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult because Geaendert may fire more than once while the test waits.
        verbindung.Geaendert += () => signal.TrySetResult();
        return signal.Task;
    }

    /// <summary>Steht für das Verbindungsprogramm: merkt sich jeden Start und liefert einen
    /// Prozess, dessen Zeilen und Ende der Test auslöst.</summary>
    private sealed class StarterAttrappe : ITunnelProzessStarter
    {
        /// <summary>
        /// Records every start in order, together with the fake process it returned.
        /// </summary>
        public List<(string Programm, IReadOnlyList<string> Argumente, IReadOnlyDictionary<string, string> Umgebung,
            ProzessAttrappe Prozess)> Gestartet { get; } = [];

        public ITunnelProzess Starten(string programm, IReadOnlyList<string> argumente,
            IReadOnlyDictionary<string, string> umgebung)
        {
            var prozess = new ProzessAttrappe();
            Gestartet.Add((programm, argumente, umgebung, prozess));
            return prozess;
        }
    }

    private sealed class ProzessAttrappe : ITunnelProzess
    {
        /// <summary>
        /// Waiters on Beendet continue asynchronously instead of running inside Enden.
        /// </summary>
        private readonly TaskCompletionSource _ende = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public event Action<string>? Zeile;
        public Task Beendet => _ende.Task;
        /// <summary>
        /// Raises Zeile synchronously on the caller's thread, so the state can be asserted right
        /// after the call.
        /// </summary>
        public void Schreiben(string zeile) => Zeile?.Invoke(zeile);
        public void Enden() => _ende.TrySetResult();
        /// <summary>
        /// Completes the same task as Enden, so Beendet is already complete when NeuVerbinden or
        /// StopAsync returns.
        /// </summary>
        public void Beenden() => Enden();
        public void Dispose() { }
    }
}
