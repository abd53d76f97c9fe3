using System.ComponentModel;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Hält den Tunnel, über den Twilio den eigenen Webserver erreicht: startet das
/// Verbindungsprogramm des gewählten Anbieters, wertet seine Ausgabe aus und meldet den
/// Zustand für die Seite „Anrufe“.
///
/// <para>Im Abnahme- und Integrationstest ist die Verbindung abgeschaltet: die Testphase hat
/// eine feste öffentliche Adresse, es wird nichts gestartet.</para>
/// </summary>
public sealed class TunnelVerbindung : IHostedService
{
    /// <summary>Der Dateiname des Dev-Tunnel-Programms.</summary>
    private const string DevTunnelProgramm = "devtunnel.exe";

    private static readonly Regex NamensFormat = new(@"\A[a-z0-9-]+(\.[a-z0-9]+)?\z",
        RegexOptions.CultureInvariant);

    private readonly bool _aktiv;
    private readonly ITunnelAnbieter _anbieter;
    private readonly Func<string?> _hinweis;
    private readonly Func<CancellationToken, Task<string?>> _verifiziere;
    private readonly ITunnelProzessStarter _starter;
    private readonly ILogger<TunnelVerbindung> _logger;
    private readonly Func<string?>? _oeffentlicheUrl;
    private readonly Lock _sperre = new();
    private ITunnelProzess? _prozess;

    /// <param name="aktiv">Falsch im Abnahme- und Integrationstest: dann bleibt der Tunnel aus.</param>
    /// <param name="hinweis">Was der Telefonie noch fehlt; null, wenn sie eingerichtet ist.</param>
    /// <param name="verifiziere">Prüft die Erreichbarkeit von außen; null heißt erreichbar.</param>
    /// <param name="oeffentlicheUrl">Die öffentliche Adresse des Webservers (Twilio:OeffentlicheUrl).</param>
    public TunnelVerbindung(bool aktiv, ITunnelAnbieter anbieter, Func<string?> hinweis,
        Func<CancellationToken, Task<string?>> verifiziere, ITunnelProzessStarter starter,
        ILogger<TunnelVerbindung> logger, Func<string?>? oeffentlicheUrl = null)
    {
        _aktiv = aktiv;
        _anbieter = anbieter;
        _hinweis = hinweis;
        _verifiziere = verifiziere;
        _starter = starter;
        _logger = logger;
        _oeffentlicheUrl = oeffentlicheUrl;
        if (aktiv)
            Zustand = TunnelZustand.Gestoppt;
        else
            Meldung = "Im Abnahme- und Testbetrieb wird kein Tunnel aufgebaut; die Testphase hat " +
                      "eine feste öffentliche Adresse.";
    }

    /// <summary>Meldet jede Änderung von Zustand, Meldung oder Erreichbarkeit.</summary>
    public event Action? Geaendert;

    public TunnelZustand Zustand { get; private set; }

    /// <summary>Das Ergebnis der letzten Erreichbarkeitsprüfung; null, solange seit der
    /// letzten Zustandsänderung keine lief.</summary>
    public bool? Erreichbar { get; private set; }

    public string Bezeichnung => _anbieter.Bezeichnung;

    /// <summary>Erklärung oder Abhilfe zum Zustand.</summary>
    public string? Meldung { get; private set; }

    /// <summary>Die Adresse, die in Twilio für eingehende Anrufe einzutragen ist; null ohne
    /// öffentliche Adresse.</summary>
    public string? WebhookAdresse
        => _oeffentlicheUrl?.Invoke() is { } url && !string.IsNullOrWhiteSpace(url)
            ? url + TwilioTelefonie.AnrufPfad
            : null;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        Verbinden();
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        if (!_aktiv) return Task.CompletedTask;
        lock (_sperre)
        {
            ProzessAbbauen();
            Setzen(TunnelZustand.Gestoppt, null);
        }
        Geaendert?.Invoke();
        return Task.CompletedTask;
    }

    /// <summary>Beendet ein laufendes Verbindungsprogramm und baut den Tunnel neu auf.</summary>
    public void NeuVerbinden() => Verbinden();

    /// <summary>Prüft, ob der Webserver über die öffentliche Adresse erreichbar ist.</summary>
    public async Task ErreichbarkeitPruefenAsync()
    {
        var fehler = await _verifiziere(CancellationToken.None);
        lock (_sperre)
        {
            Erreichbar = fehler is null;
            Meldung = fehler ?? "Der Webserver ist über die öffentliche Adresse erreichbar.";
        }
        Geaendert?.Invoke();
    }

    /// <summary>Wählt den Anbieter aus den Einstellungen: ein eingetragenes Cloudflare-Token
    /// geht vor, sonst ein Dev-Tunnel-Name; ist nichts eingetragen, zählt ein eingerichteter
    /// cloudflared-Dienst.</summary>
    public static ITunnelAnbieter AnbieterWaehlen(TunnelOptionen tunnel, CloudflareOptionen cloudflare,
        Func<bool> dienstEingerichtet, Func<string?> devtunnelProgramm, Func<string?> cloudflaredProgramm,
        Func<bool> cloudflareDienstLaeuft)
    {
        var cloudflareGewaehlt = !string.IsNullOrWhiteSpace(cloudflare.TunnelToken)
            || string.IsNullOrWhiteSpace(tunnel.Name) && dienstEingerichtet();
        return cloudflareGewaehlt
            ? new CloudflareAnbieter(cloudflare.TunnelToken, cloudflaredProgramm, cloudflareDienstLaeuft,
                cloudflare.ParallelZumDienst)
            : new DevTunnelAnbieter(tunnel.Name, devtunnelProgramm);
    }

    /// <summary>Wo devtunnel.exe zu finden ist: ein eingetragener Pfad wird nur geprüft, nicht
    /// durch Suchen ersetzt; sonst werden die Ordner aus PATH und im lokalen Programmdatenordner
    /// der Ordner der winget-Verknüpfungen durchsucht.</summary>
    public static string? ProgrammFinden(string? eingetragen, string? path, string lokal,
        Func<string, bool> existiert)
    {
        if (!string.IsNullOrWhiteSpace(eingetragen))
        {
            var pfad = eingetragen.Trim().Trim('"');
            return Path.IsPathFullyQualified(pfad)
                && string.Equals(Path.GetFileName(pfad), DevTunnelProgramm, StringComparison.OrdinalIgnoreCase)
                && existiert(pfad)
                ? pfad
                : null;
        }
        var bekannt = (path ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Append(Path.Combine(lokal, "Microsoft", "WinGet", "Links"));
        foreach (var ordner in bekannt)
        {
            if (!Path.IsPathFullyQualified(ordner)) continue;
            var datei = Path.Combine(ordner, DevTunnelProgramm);
            if (existiert(datei)) return datei;
        }
        return null;
    }

    /// <summary>Ob ein Dev-Tunnel-Name gültig ist: Kleinbuchstaben, Ziffern und Bindestrich,
    /// ggf. gefolgt von „.region“.</summary>
    public static bool NameGueltig(string name) => NamensFormat.IsMatch(name);

    private void Verbinden()
    {
        if (!_aktiv) return;
        lock (_sperre)
        {
            ProzessAbbauen();
            ProzessStarten();
        }
        Geaendert?.Invoke();
    }

    /// <summary>Prüft der Reihe nach, was einem eigenen Verbindungsprogramm im Weg steht, und
    /// startet es sonst. Nur unter der Sperre.</summary>
    private void ProzessStarten()
    {
        if (_anbieter.ExternerBetrieb() is { } erklaerung)
        {
            Setzen(TunnelZustand.ExternVerbunden, erklaerung);
            return;
        }
        if (_anbieter.Konfigurationsfehler is { } fehler)
        {
            Setzen(fehler.Zustand, fehler.Aktion);
            return;
        }
        if (_hinweis() is { } hinweis)
        {
            Setzen(TunnelZustand.TelefonieUnvollstaendig, hinweis);
            return;
        }
        var programm = _anbieter.ProgrammSuchen();
        if (programm is null)
        {
            Setzen(TunnelZustand.ProgrammFehlt, _anbieter.ProgrammFehltText);
            return;
        }

        Setzen(TunnelZustand.Verbindet, Path.GetFileName(programm) + " wurde gestartet und verbindet …");
        ITunnelProzess prozess;
        try
        {
            prozess = _starter.Starten(programm, _anbieter.Argumente, _anbieter.Umgebung);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            _logger.LogWarning(ex, "Tunnel: {Programm} ließ sich nicht starten", programm);
            Setzen(TunnelZustand.Getrennt, $"{Path.GetFileName(programm)} ließ sich nicht starten ({ex.Message}).");
            return;
        }
        _prozess = prozess;
        prozess.Zeile += zeile => ZeileAuswerten(prozess, zeile);
        _ = prozess.Beendet.ContinueWith(_ => ProzessEndet(prozess), TaskScheduler.Default);
    }

    private void ZeileAuswerten(ITunnelProzess prozess, string zeile)
    {
        _logger.LogDebug("Tunnel: {Zeile}", zeile);
        lock (_sperre)
        {
            if (prozess != _prozess) return;
            if (_anbieter.IstBereit(zeile))
                Setzen(TunnelZustand.Verbunden, "Der Tunnel steht.");
            else if (_anbieter.AnmeldungFehlt(zeile))
                Setzen(TunnelZustand.NichtAngemeldet, _anbieter.AnmeldungFehltText);
            else
                return;
        }
        Geaendert?.Invoke();
    }

    private void ProzessEndet(ITunnelProzess prozess)
    {
        lock (_sperre)
        {
            if (prozess != _prozess) return;
            ProzessAbbauen();
            // Die abgelehnte Anmeldung ist der Grund des Endes; ihr Text bleibt stehen.
            if (Zustand != TunnelZustand.NichtAngemeldet)
                Setzen(TunnelZustand.Getrennt, "Das Verbindungsprogramm hat sich beendet; Twilio erreicht " +
                    "Einsatzklar nicht. „Neu verbinden“ startet es erneut.");
        }
        Geaendert?.Invoke();
    }

    /// <summary>Beendet das eigene Verbindungsprogramm, falls eines läuft. Nur unter der Sperre.</summary>
    private void ProzessAbbauen()
    {
        var prozess = _prozess;
        _prozess = null;
        if (prozess is null) return;
        prozess.Beenden();
        prozess.Dispose();
    }

    /// <summary>Nur unter der Sperre; Geaendert meldet der Aufrufer danach.</summary>
    private void Setzen(TunnelZustand zustand, string? meldung)
    {
        Zustand = zustand;
        Meldung = meldung;
        Erreichbar = null;
        _logger.LogInformation("Tunnel {Bezeichnung}: {Zustand} {Meldung}", Bezeichnung, zustand, meldung);
    }
}
