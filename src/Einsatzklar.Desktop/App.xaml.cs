/*
 * Decides at startup which of several exclusive runs to perform, based on the command-line
 * arguments: reject a blocked test switch, build an acceptance copy of the database, run a
 * standalone migration of the production database, or build and start the generic host and show
 * the main window, optionally isolated for an acceptance or integration test. All argument checks
 * and the single-instance lock happen before anything is written, and Serilog is configured only
 * after that. In acceptance mode the embedded WebView2 browser is confined and the Blazor page is
 * polled until it reports loaded, failed, or misses a 60 second deadline. The fields _host,
 * _einzelinstanz, _protokollAktiv and _migrationsmodus are set along the way and read by OnExit to
 * choose how to stop and what to log.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Desktop.Audio;
using Einsatzklar.Infrastructure;
using Einsatzklar.Infrastructure.Daten;
using Einsatzklar.Infrastructure.Programm;
using Einsatzklar.Infrastructure.Sicherheit;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Extensions.Logging;
using Serilog.Sinks.File;
using Microsoft.Web.WebView2.Core;

namespace Einsatzklar.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>Chromium-Parameter für den Abnahmemodus: Proxy auf Port 9 ist beabsichtigt unerreichbar (RFC 863), Hintergrundverbindungen aus.</summary>
    internal const string AbnahmeBrowserArgumente = "--proxy-server=http://127.0.0.1:9 --proxy-bypass-list=<-loopback> --disable-background-networking --disable-component-update --disable-sync --no-pings";
    /// <summary>
    /// Prefix checked case-insensitively by the NavigationStarting, NavigationCompleted and
    /// UrlLoading handlers; any address not starting with it is cancelled, while any path below it
    /// passes.
    /// </summary>
    internal const string AbnahmeAppAdresse = "https://0.0.0.1/";
    /// <summary>
    /// The script yields 'fehler' when the blazor-error-ui element exists and is not hidden,
    /// 'geladen' when window.Blazor exists and #app contains an .abnahme-banner element, and
    /// 'ausstehend' otherwise; ExecuteScriptAsync returns it JSON-encoded, hence the quoted
    /// comparisons in the poll timer.
    /// </summary>
    internal const string AbnahmeOberflaechePruefung = """
(function(){var f=document.getElementById('blazor-error-ui');if(f&&getComputedStyle(f).display!=='none')return 'fehler';var a=document.getElementById('app');return (window.Blazor&&a&&a.querySelector('.abnahme-banner'))?'geladen':'ausstehend';})()
""";

    /// <summary>Der gestartete Host; nur bei erfolgreichem Start gesetzt.</summary>
    private IHost? _host;
    /// <summary>
    /// Single-instance lock; each early exit that acquired it disposes it and sets it to null
    /// itself, otherwise OnExit releases it after the host has stopped.
    /// </summary>
    private Einzelinstanz? _einzelinstanz;
    /// <summary>
    /// Set only once Log.Logger is configured; OnExit writes and flushes log entries only when this
    /// is true, so exits before logging start leave no log output.
    /// </summary>
    private bool _protokollAktiv;
    /// <summary>
    /// Non-null only in acceptance or integration-test mode, and assigned only after the instance
    /// lock and the copy branch; it selects file paths, the window title, WebView2 confinement and
    /// the error caption.
    /// </summary>
    private AbnahmeKonfiguration? _abnahme;
    /// <summary>
    /// Assigned from the arguments before the copy branch; when non-null, acceptance mode runs as
    /// an integration test with its own outbound release instead of the full outbound block.
    /// </summary>
    private IntegrationstestKonfiguration? _integrationstest;
    /// <summary>
    /// Only changes the final log line in OnExit for the migration run, which never has a host.
    /// </summary>
    private bool _migrationsmodus;

    /// <summary>Nur Schema und Host einer Adresse für das Protokoll.</summary>
    internal static string NavigationsZiel(string adresse)
    {
        if (!Uri.TryCreate(adresse, UriKind.Absolute, out var ziel))
            return "unlesbar";
        return ziel.Scheme + "://" + ziel.Host;
    }

    /// <summary>
    /// Exit codes follow a pattern: 2 for rejected arguments or conflicting instances before
    /// anything changed, 1 for a failed start, 0 for a finished copy or migration or a hand-over to
    /// a running instance.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // The blocked-switch check runs first, before any migration or acceptance argument is even
        // parsed.
        base.OnStartup(e);

        // Ein Endkundenpaket nimmt keine internen Testschalter entgegen.
        var gesperrt = Endkundenpaket.GesperrterSchalter(e.Args);
        if (gesperrt is not null)
        {
            System.Windows.MessageBox.Show(
                Endkundenpaket.Meldung(gesperrt),
                "Einsatzklar – interner Testmodus gesperrt",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // Der Schalter muss gelesen und abgelehnt werden können, obwohl der Host noch nicht gebaut ist.
        string? migrationsziel;
        try
        {
            // A null result means no migration was requested; later steps branch on that, and a
            // malformed switch throws before the lock is taken.
            migrationsziel = ProduktivMigration.ErwarteterPfad(e.Args);
        }
        catch (ProduktivMigrationException ausnahme)
        {
            System.Windows.MessageBox.Show(ausnahme.Message + "\n\nEinsatzklar wird nicht gestartet. Es wurde nichts verändert.",
                MigrationsTitel, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // Der Abnahmemodus muss gelesen, freigegeben und abgelehnt werden können, obwohl der Host noch nicht gebaut ist.
        AbnahmeKonfiguration? abnahme = null;
        string? browserOrdner = null;
        string? kopieZiel;
        try
        {
            // The tuple carries the acceptance configuration as Item1 and the integration-test
            // settings as Item2; when present, Item1 takes precedence over a plain --abnahme
            // below.
            var integration = Integrationstest.AusArgumenten(e.Args, GeschuetzteOrdner());
            _integrationstest = integration?.Item2;
            // Copy mode and acceptance mode exclude each other, so passing both is rejected here
            // with exit code 2.
            kopieZiel = Abnahmemodus.Wert(e.Args, "--abnahme-kopie");
            if (kopieZiel is not null)
            {
                if (Abnahmemodus.Wert(e.Args, "--abnahme") is not null)
                    throw new AbnahmeKonfigurationException("--abnahme und --abnahme-kopie bitte getrennt aufrufen.");
            }
            else
            {
                abnahme = integration?.Item1
                    ?? Abnahmemodus.AusArgumenten(e.Args, GeschuetzteOrdner());
                // The environment reader and the registry lookup are passed as delegates; any
                // AbnahmeKonfigurationException from these checks ends in the catch below before
                // anything is written.
                if (abnahme is not null)
                    browserOrdner = AbnahmeIsolation.WebViewPruefen(abnahme, Environment.GetEnvironmentVariable,
                        WebViewRichtlinieVorhanden, GeschuetzteOrdner());
            }
        }
        catch (AbnahmeKonfigurationException ausnahme)
        {
            System.Windows.MessageBox.Show(ausnahme.Message + "\n\nEinsatzklar wird nicht gestartet. Es wurde nichts verändert.",
                "Einsatzklar – Abnahmemodus", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        // Eine laufende Abnahme im selben Ordner muss vor jedem Schreiben genannt werden: Port, WebView2 und Logs gehören ihr.
        _einzelinstanz = Einzelinstanz.Anfordern(AbnahmeIsolation.SperrName(abnahme));
        // A second acceptance instance on the same lock is refused outright instead of bringing
        // the other window to the front.
        if (!_einzelinstanz.IstErste && abnahme is not null)
        {
            System.Windows.MessageBox.Show("Im selben Abnahmeordner läuft bereits eine Abnahme. Es wurde nichts verändert.",
                "Einsatzklar – Abnahmemodus", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            _einzelinstanz.Dispose();
            _einzelinstanz = null;
            Shutdown(2);
            return;
        }

        // A second normal instance refuses a migration with exit code 2; otherwise it tries to
        // activate the running window and ends with exit code 0.
        if (!_einzelinstanz.IstErste)
        {
            if (migrationsziel is not null)
            {
                System.Windows.MessageBox.Show(
                    "Einsatzklar läuft bereits. Die produktive Migration wurde nicht ausgeführt; es wurde nichts verändert.",
                    MigrationsTitel, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                _einzelinstanz.Dispose();
                _einzelinstanz = null;
                Shutdown(2);
                return;
            }

            // Findet sich kein sichtbares Fenster der laufenden Instanz, erhält der Anwender einen Hinweis.
            if (!LaufendeInstanzNachVorn())
                System.Windows.MessageBox.Show("Einsatzklar läuft bereits, aber ohne sichtbares Fenster. Bitte im Task-Manager „Einsatzklar.Desktop.exe“ beenden und Einsatzklar neu starten.",
                    "Einsatzklar läuft bereits", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            _einzelinstanz.Dispose();
            _einzelinstanz = null;
            Shutdown();
            return;
        }

        // Der Kopiermodus schreibt ausschließlich in seinen eigenen Ordner und startet weder Host noch Datenbank.
        if (kopieZiel is not null)
        {
            // The copy runs only after the lock is held and before Serilog is configured, so it
            // neither runs alongside an instance on the same lock nor writes log files.
            try { AbnahmeKopieErstellen(kopieZiel); }
            catch (AbnahmeKonfigurationException ausnahme)
            {
                System.Windows.MessageBox.Show(ausnahme.Message + "\n\nEinsatzklar wird nicht gestartet. Es wurde nichts verändert.",
                    "Einsatzklar – Abnahmemodus", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown(2);
                return;
            }
            Shutdown(0);
            return;
        }

        // From here on, _abnahme also drives StartAbbrechen's caption and the acceptance checks
        // after the host start.
        _abnahme = abnahme;
        if (_abnahme is not null)
        {
            // Ersetzt den Standardwert vor dem Initialisieren von Log und Einstellungen.
            LogVerzeichnis = _abnahme.LogVerzeichnis;
            BenutzerEinstellungen.Umleiten(_abnahme.EinstellungsDatei);
            // Die Ausgangssperre muss vor jeder Telefoninfrastruktur greifen, auch in einem Integrationstest.
            if (_integrationstest is not null)
                Ausgangsfreigabe.Aktivieren(_integrationstest);
            else
                Abnahmemodus.AusgehendeVerbindungenSperren();
            // WebView2 takes its data folder from this environment variable; reading it back and
            // comparing it with the expected folder catches a value that did not take effect, and
            // ends with exit code 2.
            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", browserOrdner);
            if (!AbnahmeIsolation.WebViewOrdnerBestaetigt(browserOrdner,
                    Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
            {
                System.Windows.MessageBox.Show(
                    "Der WebView2-Datenordner des Abnahmemodus konnte nicht gesetzt werden.\n\nEinsatzklar wird nicht gestartet. Es wurde nichts verändert.",
                    "Einsatzklar – Abnahmemodus", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                Shutdown(2);
                return;
            }
        }

        // First write to disk on the normal and acceptance paths; in acceptance mode
        // LogVerzeichnis already points into the acceptance folder.
        Directory.CreateDirectory(LogVerzeichnis);

        // Eigener Reserveweg für kaputte Protokollziele. Serilog verschluckt Sink-Fehler sonst vollständig.
        SelfLog.Enable(TextWriter.Synchronized(new StreamWriter(new FileStream(Path.Combine(LogVerzeichnis, "serilog-fehler.txt"),
            FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true }));

        // Information and above are logged, Microsoft categories from Warning only; files roll
        // daily with the date inserted after the hyphen, each capped at 1,073,741,824 bytes (1
        // GiB), and 14 files are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .Enrich.FromLogContext()
            .WriteTo.File(Path.Combine(LogVerzeichnis, "einsatzklar-.log"),
                fileSizeLimitBytes: 1_073_741_824,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 14,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                // Reihenschreiben, nicht Exklusivzugriff: eine zweite Einsatzklar-Instanz schreibt mit.
                shared: true)
            .CreateLogger();
        // Only from now on will OnExit log and flush, including on the migration and abort paths.
        _protokollAktiv = true;

        // UI-Thread-Ausnahmen werden protokolliert.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error(args.Exception, "Unbehandelte Ausnahme im UI-Thread");
        };

        // During startup the start hint window may open and close; with OnExplicitShutdown,
        // closing it does not end the application, and OnLastWindowClose is set only once the main
        // window is assigned.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The migration branch returns before any host builder exists, so _host stays null and
        // OnExit takes the no-host path.
        if (migrationsziel is not null)
        {
            _migrationsmodus = true;
            await ProduktivMigrationAusfuehren(migrationsziel, e.Args);
            return;
        }

        // ContentRootPath is the executable folder, so appsettings files resolve next to the
        // program regardless of the working directory.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = e.Args, ContentRootPath = AppContext.BaseDirectory });
        GeschuetzteZugaenge zugaenge;
        int ersteZugaenge = 0;
        // In normal mode, user-secret values are first copied into the protected store; if that
        // store exists, only the entries OhneZugaenge lets through go into configuration,
        // otherwise every non-null secret is used directly.
        if (_abnahme is null)
        {
            zugaenge = new GeschuetzteZugaenge(GeschuetzteZugaenge.StandardPfad);
            // Vorhandene Werte aus den User Secrets werden in den geschützten Speicher übernommen.
            var userSecrets = new ConfigurationBuilder()
                .AddUserSecrets<App>(optional: true)
                .Build();
            ersteZugaenge = ZugaengeUebernehmen(zugaenge, userSecrets);
            // Existiert der geschützte Speicher, kommen die Zugänge nur noch aus ihm.
            builder.Configuration.AddInMemoryCollection(zugaenge.Existiert
                ? GeschuetzteZugaenge.OhneZugaenge(userSecrets)
                : userSecrets.AsEnumerable().Where(e => e.Value is not null));
        }
        else
        {
            // Die Abnahme verwendet einen eigenen geschützten Speicher.
            zugaenge = new GeschuetzteZugaenge(_abnahme.ZugaengeDatei);
        }
        // Later sources override earlier ones: the protected store, then the user settings file
        // (reloaded on change), then in acceptance mode a forced Datenbank:Pfad pointing at the
        // acceptance database.
        builder.Configuration.AddGeschuetzteZugaenge(zugaenge);
        builder.Configuration.AddJsonFile(BenutzerEinstellungen.Pfad, optional: true, reloadOnChange: true);
        if (_abnahme is not null)
            builder.Configuration.AddInMemoryCollection(
                [new KeyValuePair<string, string?>("Datenbank:Pfad", _abnahme.DatenbankDatei)]);
        builder.Services.AddSingleton(zugaenge);
        builder.Services.AddSerilog();
        builder.Services.AddWpfBlazorWebView();
        // The mode is Normal without acceptance, Integrationstest when both configurations exist,
        // and Abnahme otherwise.
        builder.Services.AddEinsatzklarInfrastructure(builder.Configuration,
            _abnahme is null ? new Betriebsmodus(Betriebsart.Normal)
                : _integrationstest is not null ? new Betriebsmodus(Betriebsart.Integrationstest, _abnahme, _integrationstest)
                : new Betriebsmodus(Betriebsart.Abnahme, _abnahme));
        // Both instances are built from the configuration at registration time, so a later reload
        // of the settings file does not change these singletons.
        builder.Services.AddSingleton(BetriebAus(builder.Configuration));
        builder.Services.AddSingleton(AnnahmeAus(builder.Configuration));
        builder.Services.AddSingleton<Einsatzklar.Core.Abstractions.IAudioAusgabe, NAudioLautsprecher>();
        // The factory runs on first resolution, which is the explicit GetRequiredService at
        // startup; the call settings are read from configuration at that moment.
        builder.Services.AddSingleton(sp => new AnrufVerwaltung(
            sp.GetRequiredService<Einsatzklar.Core.Abstractions.ITelephony>(),
            sp.GetRequiredService<Einsatzklar.Core.Abstractions.ILlmClient>(),
            sp.GetRequiredService<Einsatzklar.Core.Abstractions.ISpeechToText>(),
            sp.GetRequiredService<Einsatzklar.Core.Abstractions.ITextToSpeech>(),
            sp.GetRequiredService<Einsatzklar.Core.Domain.Betrieb>(),
            AnrufEinstellungenAus(builder.Configuration),
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>(),
            null,
            sp.GetRequiredService<Einsatzklar.Core.Auftraege.AuftragsVerwaltung>(),
            sp.GetRequiredService<Einsatzklar.Core.Vorlagen.BranchenVerwaltung>(),
            sp.GetRequiredService<AnnahmeEinstellungen>(),
            sp.GetRequiredService<Einsatzklar.Core.Wissen.WissensVerwaltung>()));
        builder.Services.AddSingleton<HilfeUndInfo>();
        builder.Services.AddSingleton<MainWindow>();

        // The path is resolved here because it must be compared in acceptance mode before any
        // database work starts.
        var datenbankDatei = StartAblauf.DatenbankDatei(builder.Configuration);
        if (_abnahme is not null)
        {
            // Warnstufe: eine kontrollierte Abnahme muss als Sicherheitsbetrieb im Protokoll erkennbar sein.
            if (_integrationstest is not null)
                Log.Warning("INTEGRATIONSTEST: Testordner {Ordner}; Port {Port}; CRM, E-Mail, Weiterleitung und ausgehende Testanrufe gesperrt", _abnahme.Ordner, 5181);
            else
                Log.Warning("ABNAHMEMODUS: Abnahmeordner {Ordner}; Telefonie und externe Dienste gesperrt", _abnahme.Ordner);
            // A mismatch between the configured database file and the acceptance database aborts
            // with exit code 1 before the database is prepared.
            if (!string.Equals(Path.GetFullPath(datenbankDatei), _abnahme.DatenbankDatei,
                    StringComparison.OrdinalIgnoreCase))
            { StartAbbrechen(new AbnahmeKonfigurationException(
                "Im Abnahmemodus zeigt der Datenbankpfad nicht auf die Abnahmedatenbank.")); return; }
        }
        // The preparation gets a logger factory over the already configured Serilog logger, since
        // the host and its logging are not built yet.
        var vorbereitung = StartAblauf.StandardVorbereitung(new SerilogLoggerFactory(Log.Logger));

        // Der Starthinweis erscheint nur, wenn der Start länger als 400 ms dauert.
        StartHinweis? hinweis = null;
        GestarteterHost gestartet;
        try
        {
            // Database preparation and builder.Build run inside one task; WhenAny never throws, so
            // a failure only surfaces at the await below. A start that completes in 250 ms shows
            // no hint, one still running at 400 ms does.
            var hostTask = StartAblauf.DatenbankVorbereitenUndHostStartenAsync(
                () => vorbereitung.Vorbereiten(datenbankDatei), builder.Build);
            if (!ReferenceEquals(await Task.WhenAny(hostTask, Task.Delay(400)), hostTask))
            {
                hinweis = new StartHinweis(_abnahme is not null);
                hinweis.Show();
            }
            gestartet = await hostTask;
        }
        catch (Exception ausnahme)
        {
            // The hint is closed before the error dialog so it does not stay visible behind it.
            hinweis?.Close();
            StartAbbrechen(ausnahme);
            return;
        }
        hinweis?.Close();

        // _host is set only after a successful start; OnExit uses it to stop the services.
        IHost host = gestartet.Host; _host = host;
        Log.Information("Datenbank vorbereitet: {Fall}", gestartet.Datenbank.Fall);
        var sicherung = gestartet.Datenbank.Sicherung;
        if (sicherung is not null)
            Log.Information("Sicherung vor der Änderung: {Pfad}", sicherung.Pfad);

        // Resolving it here constructs the call management and its dependencies at startup instead
        // of on first use.
        host.Services.GetRequiredService<AnrufVerwaltung>();

        Log.Information("Einsatzklar gestartet, Version {Version}, Logs in {Verzeichnis}",
            typeof(App).Assembly.GetName().Version, LogVerzeichnis);

        if (ersteZugaenge > 0)
            Log.Information("{Anzahl} Zugänge aus den User Secrets in den geschützten Speicher übernommen", ersteZugaenge);

        // Acceptance and integration-test runs extend the title so the restricted mode stays
        // visible in the window itself.
        var fenster = host.Services.GetRequiredService<MainWindow>();
        if (_abnahme is not null)
        {
            fenster.Title += " – ABNAHMEMODUS – keine Telefonie, keine externen Dienste";
            // The title is built in two steps: the acceptance suffix is appended first, then its
            // text is swapped for the integration-test wording.
            if (_integrationstest is not null)
                fenster.Title = fenster.Title.Replace(
                    "ABNAHMEMODUS – keine Telefonie, keine externen Dienste",
                    "INTEGRATIONSTEST – nur Testrufnummer, nur zugelassene Anrufer; CRM, E-Mail und Weiterleitung gesperrt", StringComparison.Ordinal);

            // The window content must be a Panel with a BlazorWebView child; if none is found, the
            // acceptance start aborts instead of running an unconfined browser.
            if (fenster.Content is not System.Windows.Controls.Panel gitter
                || gitter.Children.OfType<BlazorWebView>().SingleOrDefault() is not { } webView)
            { StartAbbrechen(new AbnahmeKonfigurationException(
                "Im Abnahmemodus ist die WebView2-Kontrolle nicht auffindbar.")); return; }
            // These locals are shared by the timers and WebView2 handlers below; all of them run
            // on the UI thread, so plain fields need no locking.
            var erwartet = browserOrdner;
            var webViewBereit = false;
            var oberflaecheGeladen = false;
            CoreWebView2? abnahmeKern = null;
            var pruefungLaeuft = false;
            // Polls the page every 250 ms; it is started only by a successful navigation to the
            // app address and stopped on a result or by the deadline.
            var oberflaechePruefung = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            oberflaechePruefung.Tick += async (_, _) =>
            {
                // A tick can fire while the previous script call is still awaited; pruefungLaeuft
                // skips such overlapping ticks, and nothing runs before the core is available.
                if (pruefungLaeuft || oberflaecheGeladen || abnahmeKern is null) return;
                pruefungLaeuft = true;
                try
                {
                    var zustand = await abnahmeKern.ExecuteScriptAsync(AbnahmeOberflaechePruefung);
                    if (zustand == "\"geladen\"")
                    {
                        oberflaechePruefung.Stop();
                        oberflaecheGeladen = true;
                        Log.Information("ABNAHMEMODUS: Oberfläche geladen; Prozess {Prozess}", Environment.ProcessId);
                        return;
                    }
                    if (zustand == "\"fehler\"")
                    {
                        oberflaechePruefung.Stop();
                        // A visible Blazor error ends the acceptance run at once instead of
                        // waiting for the deadline.
                        AbnahmeAbbrechen("Die Oberfläche meldet einen Fehler");
                    }
                }
                catch (Exception ausnahme)
                {
                    // Failed script calls are only logged with their type; the next tick retries,
                    // and the 60 second deadline ends endless failures.
                    Log.Warning("ABNAHMEMODUS: Prüfung der Oberfläche fehlgeschlagen ({Fehler})", ausnahme.GetType().Name);
                }
                finally
                {
                    pruefungLaeuft = false;
                }
            };
            // Browser arguments must be set in Initializing, because the WebView2 environment is
            // created from these options before Initialized fires.
            webView.BlazorWebViewInitializing = (_, args) =>
                args.EnvironmentOptions = new CoreWebView2EnvironmentOptions(AbnahmeBrowserArgumente);
            webView.BlazorWebViewInitialized = (_, args) =>
            {
                var ordner = args.WebView.CoreWebView2?.Environment?.UserDataFolder;
                // The folder actually used by the created environment is compared with the one set
                // before startup; a mismatch aborts before any handler is attached.
                if (!AbnahmeIsolation.WebViewOrdnerBestaetigt(erwartet, ordner))
                { AbnahmeAbbrechen("WebView2 verwendet nicht den Datenordner des Abnahmeordners"); return; }
                try
                {
                    var kern = args.WebView.CoreWebView2;
                    // Reputation checking is switched off, new windows are swallowed and downloads
                    // cancelled; the read-back check further down confirms the setting took
                    // effect.
                    kern.Settings.IsReputationCheckingRequired = false;
                    kern.NewWindowRequested += (_, e) => e.Handled = true;
                    kern.DownloadStarting += (_, e) => e.Cancel = true;
                    // Nur Navigationen zur App-Adresse sind erlaubt.
                    kern.NavigationStarting += (_, e) =>
                    {
                        // Every navigation is logged with scheme and host only, through
                        // NavigationsZiel, whether allowed or cancelled.
                        var erlaubt = e.Uri.StartsWith(AbnahmeAppAdresse, StringComparison.OrdinalIgnoreCase);
                        if (!erlaubt) e.Cancel = true;
                        Log.Information("ABNAHMEMODUS: Navigation zu {Ziel} {Ergebnis}",
                            NavigationsZiel(e.Uri), erlaubt ? "erlaubt" : "abgebrochen");
                    };
                    // Erst die abgeschlossene App-Navigation startet die Prüfung der Oberfläche.
                    kern.NavigationCompleted += (_, e) =>
                    {
                        if (!e.IsSuccess)
                        {
                            Log.Warning("ABNAHMEMODUS: Navigation nicht abgeschlossen ({Kategorie})",
                                e.WebErrorStatus);
                            return;
                        }
                        // Only a successful navigation whose source is the app address starts the
                        // poll; failed navigations are logged by error status.
                        if (kern.Source.StartsWith(AbnahmeAppAdresse, StringComparison.OrdinalIgnoreCase))
                            oberflaechePruefung.Start();
                    };
                    // The core becomes visible to the poll timer only after all handlers are
                    // attached.
                    abnahmeKern = kern;
                    if (kern.Settings.IsReputationCheckingRequired)
                        throw new InvalidOperationException("SmartScreen ließ sich nicht abschalten");
                }
                catch (Exception ausnahme)
                { AbnahmeAbbrechen("Die Browser-Einschränkungen des Abnahmemodus ließen sich nicht setzen (" + ausnahme.GetType().Name + ")"); return; }
                // Set only when folder check, handlers and read-back all succeeded; the deadline
                // treats false as a failed setup.
                webViewBereit = true;
                Log.Information("ABNAHMEMODUS: WebView2-Datenordner {Ordner}", ordner);
                Log.Information("ABNAHMEMODUS: Browser nur über unerreichbaren Proxy, SmartScreen aus, nur App-Adressen");
            };
            // Links inside the Blazor app that lead outside the app address are cancelled instead
            // of being handled by the default strategy.
            webView.UrlLoading = (_, args) =>
            {
                if (!args.Url.ToString().StartsWith(AbnahmeAppAdresse, StringComparison.OrdinalIgnoreCase))
                    args.UrlLoadingStrategy = UrlLoadingStrategy.CancelLoad;
            };
            // One-shot deadline counted from here: at 60 s it stops itself and aborts if WebView2
            // is not ready or the page has not reported loaded.
            var frist = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
            frist.Tick += (_, _) =>
            {
                frist.Stop();
                if (!webViewBereit) { AbnahmeAbbrechen("WebView2 wurde nicht innerhalb von 60 Sekunden mit den Abnahme-Einschränkungen bereit"); return; }
                if (!oberflaecheGeladen)
                {
                    oberflaechePruefung.Stop();
                    AbnahmeAbbrechen("Die Oberfläche wurde nicht innerhalb von 60 Sekunden geladen");
                }
            };
            frist.Start();
        }
        // Assigning MainWindow before switching the shutdown mode makes closing this window, and
        // no earlier one, end the application.
        MainWindow = fenster;
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        fenster.Show();
    }

    /// <summary>Meldet den Startabbruch und beendet das Programm.</summary>
    private void StartAbbrechen(Exception fehler)
    {
        // Database preparation failures log their kind and backup path; any other exception logs
        // its type name and "keine".
        var vorbereitungsfehler = fehler as DatenbankVorbereitungException;
        Log.Error(fehler, "Start abgebrochen: {Fehlerart}, Sicherung {Sicherung}",
            vorbereitungsfehler?.Art.ToString() ?? fehler.GetType().Name,
            vorbereitungsfehler?.Sicherungspfad ?? "keine");
        System.Windows.MessageBox.Show(
            StartFehlermeldung.Text(fehler, LogVerzeichnis),
            _abnahme is null ? "Einsatzklar kann nicht starten"
                : "Einsatzklar kann nicht starten (ABNAHMEMODUS – keine Telefonie, keine externen Dienste)",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        // Also reached from the migration path when a non-migration exception occurs, so the exit
        // code there is 1 as well.
        Shutdown(1);
    }

    /// <summary>Meldet einen nicht erfüllbaren Abnahmeschutz ohne die Oberfläche vorbeizulassen.</summary>
    private void AbnahmeAbbrechen(string grund)
    {
        // Called from the WebView2 handlers and timers after the window is shown; Shutdown(1)
        // closes it while the confinement is incomplete.
        Log.Error("ABNAHMEMODUS: {Grund}; Abnahme beendet", grund);
        System.Windows.MessageBox.Show(grund + ". Die Abnahme wird beendet.",
            "Einsatzklar kann nicht starten (ABNAHMEMODUS – keine Telefonie, keine externen Dienste)",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        Shutdown(1);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Without a host there are no services to stop, so the run counts as cleanly ended.
        var sauberBeendet = true;
        if (_host is not null)
        {
            var logger = _host.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<App>>();
            // The host is stopped with a 5 second limit before the instance lock is released, so a
            // new instance that gets the lock no longer shares port or database with running
            // services.
            sauberBeendet = HostBeenden.Beenden(_host, TimeSpan.FromSeconds(5), logger);
        }
        _einzelinstanz?.Dispose();
        // Early exits, aborted starts and the migration run end here; they log only if Serilog was
        // configured.
        if (_host is null)
        {
            if (_protokollAktiv)
            {
                Log.Information(_migrationsmodus ? "Einsatzklar beendet (Migrationsmodus)" : "Einsatzklar beendet (Start abgebrochen)");
                Log.CloseAndFlush();
            }
            base.OnExit(e);
            return;
        }
        if (!sauberBeendet)
            Log.Warning("Notausstieg: Dienste hängen, der Prozess wird trotzdem beendet, damit Port und Datenbank frei werden");
        Log.Information("Einsatzklar beendet");
        Log.CloseAndFlush();
        base.OnExit(e);
        // After flushing the log, a hanging stop forces process termination with the same exit
        // code.
        if (!sauberBeendet)
            Environment.Exit(e.ApplicationExitCode);
    }

    /// <summary>Liest die Gesprächseinstellungen der Telefonie aus der Konfiguration.</summary>
    private static AnrufEinstellungen AnrufEinstellungenAus(IConfiguration konfiguration)
    {
        // Defaults are 900 ms pause after a sentence, 1800 ms after an incomplete one, and
        // interruption allowed.
        var zielnummer = konfiguration["Twilio:TestZielnummer"];
        return new AnrufEinstellungen
        {
            SatzendePause = TimeSpan.FromMilliseconds(konfiguration.GetValue("Gespraech:SatzendePauseMs",
                900)),
            SatzendePauseUnvollstaendig = TimeSpan.FromMilliseconds(konfiguration.GetValue("Gespraech:SatzendePauseUnvollstaendigMs",
                1800)),
            UnterbrechenErlaubt = konfiguration.GetValue("Gespraech:UnterbrechenAmTelefon",
                true),
            // Leere Werte ergeben kein Weiterleitungsziel.
            Weiterleitungsziel = string.IsNullOrWhiteSpace(zielnummer) ? null : zielnummer
        };
    }

    /// <summary>Fehlende oder ungültige Werte ergeben die Standardwerte der Anrufannahme.</summary>
    internal static AnnahmeEinstellungen AnnahmeAus(IConfiguration konfiguration)
    {
        var abschnitt = konfiguration.GetSection("Anrufannahme");
        return new AnnahmeEinstellungen
        {
            Annahmeart = Enum.TryParse<Annahmeart>(abschnitt["Annahmeart"], out var annahmeart)
                && Enum.IsDefined(annahmeart) ? annahmeart : Annahmeart.ImmerAktiv,
            AssistentAktiv = !bool.TryParse(abschnitt["AssistentAktiv"], out var aktiv) || aktiv
        };
    }

    /// <summary>Liest die Angaben zum Betrieb; fehlende Werte erhalten Vorgaben.</summary>
    private static Betrieb BetriebAus(IConfiguration konfiguration)
    {
        // Name, trades and privacy notice get German default texts; opening hours, phone, email
        // and emergency number stay null when absent.
        var abschnitt = konfiguration.GetSection("Betrieb");
        return new Betrieb
        {
            Name = abschnitt["Name"] ?? "Ihr SHK-Fachbetrieb",
            Gewerke = abschnitt["Gewerke"] ?? "Sanitär, Heizung, Klima",
            Oeffnungszeiten = abschnitt["Oeffnungszeiten"],
            Telefonnummer = abschnitt["Telefonnummer"],
            Email = abschnitt["Email"],
            NotdienstNummer = abschnitt["NotdienstNummer"],
            Datenschutzhinweis = abschnitt["Datenschutzhinweis"] ?? "Ihr Anruf wird von einem KI-Assistenten entgegengenommen; Ihre Angaben werden zur Bearbeitung Ihres Anliegens schriftlich festgehalten.",
            Gestaltung = GestaltungAus(konfiguration)
        };
    }

    /// <summary>Liest den JSON-Abschnitt ohne Startfehler; ungültige Werte fallen auf Vorgaben zurück.</summary>
    internal static Gespraechsgestaltung GestaltungAus(IConfiguration konfiguration)
    {
        var abschnitt = konfiguration.GetSection("Gespraechsgestaltung");
        // A default instance supplies the fallback for each field, which Wert returns when the
        // configured text is missing or invalid.
        var standard = new Gespraechsgestaltung();
        return new Gespraechsgestaltung
        {
            Stil = Gespraechsgestaltung.Wert(abschnitt["Stil"], standard.Stil),
            Antwortlaenge = Gespraechsgestaltung.Wert(abschnitt["Antwortlaenge"], standard.Antwortlaenge),
            Anrede = Gespraechsgestaltung.Wert(abschnitt["Anrede"], standard.Anrede),
            Begruessung = Gespraechsgestaltung.Wert(abschnitt["Begruessung"], standard.Begruessung),
            Verabschiedung = Gespraechsgestaltung.Wert(abschnitt["Verabschiedung"], standard.Verabschiedung)
        };
    }

    /// <summary>Holt eine vorhandene Sitzung nach vorn; true, wenn ein sichtbares Fenster gefunden wurde.</summary>
    private static bool LaufendeInstanzNachVorn()
    {
        // The first other process with the same name and a main window is restored if minimized
        // and brought forward; true is returned even if SetForegroundWindow fails.
        using var diese = Process.GetCurrentProcess();
        foreach (var kandidat in Process.GetProcessesByName(diese.ProcessName))
        {
            using (kandidat)
            {
                // Processes without a main window handle, such as one still starting or one whose
                // window is hidden, are skipped.
                if (kandidat.Id == diese.Id || kandidat.MainWindowHandle == nint.Zero) continue;
                if (IsIconic(kandidat.MainWindowHandle)) ShowWindow(kandidat.MainWindowHandle, SwRestore);
                SetForegroundWindow(kandidat.MainWindowHandle);
                return true;
            }
        }
        return false;
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint fenster);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint fenster, int befehl);
    [DllImport("user32.dll")] private static extern bool IsIconic(nint fenster);
    /// <summary>
    /// Win32 SW_RESTORE command for ShowWindow.
    /// </summary>
    private const int SwRestore = 9;

    private const string MigrationsTitel = "Einsatzklar – produktive Migration";

    /// <summary>Führt die gesonderte Migration der produktiven Datenbank aus; ohne Host, ohne Dienste.</summary>
    private async Task ProduktivMigrationAusfuehren(string erwartet, string[] argumente)
    {
        Log.Warning("MIGRATIONSMODUS: gesonderte Migration der produktiven Datenbank; kein Host, keine Dienste");
        // Ausgangssperre vor jedem Zugriff.
        Abnahmemodus.AusgehendeVerbindungenSperren();
        string datei;
        // Pruefen checks the path from the argument against both the configured and the production
        // database path; any exception ends with exit code 2 before the file is touched.
        try { datei = ProduktivMigration.Pruefen(erwartet, KonfigurierterDatenbankpfad(argumente), ProduktiverDatenbankpfad()); }
        catch (Exception ausnahme)
        {   // Vor und im Migrationspfad wurde nichts geöffnet oder verändert.
            Log.Warning("MIGRATIONSMODUS abgelehnt, nichts verändert: {Grund}", ausnahme.Message);
            System.Windows.MessageBox.Show(ausnahme.Message + "\n\nDie Migration wurde nicht ausgeführt. Es wurde nichts verändert.",
                MigrationsTitel, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(2);
            return;
        }

        ProduktivMigrationErgebnis ergebnis;
        string? sicherung;
        try
        {
            var vorbereitung = StartAblauf.UmstellungsVorbereitung(new SerilogLoggerFactory(Log.Logger));
            // The migration runs on a worker thread so the WPF message loop keeps running; control
            // returns to the UI thread afterwards for the dialogs.
            ergebnis = await Task.Run(() => ProduktivMigration.Ausfuehren(datei, vorbereitung.Vorbereiten));
            sicherung = ergebnis.Sicherung;
        }
        catch (ProduktivMigrationException ausnahme)
        {
            // Abgelehnte Migrationen verändern keine Daten.
            Log.Warning("MIGRATIONSMODUS abgelehnt, nichts verändert: {Grund}", ausnahme.Message);
            // A ProduktivMigrationException ends with exit code 2, while other exceptions go
            // through StartAbbrechen with exit code 1.
            System.Windows.MessageBox.Show(ausnahme.Message, MigrationsTitel, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            Shutdown(2);
            return;
        }
        catch (Exception ausnahme)
        {   // Andere Fehler werden als Startfehler gemeldet.
            StartAbbrechen(ausnahme);
            return;
        }

        Log.Information("Datenbank vorbereitet: {Fall}", ergebnis.Fall);
        if (sicherung is not null)
            Log.Information("Sicherung vor der Änderung: {Pfad}", sicherung);
        Log.Information("Migrationsmodus beendet: {Fall}", ergebnis.Fall);
        // The migration always ends the process with exit code 0 after the result dialog; no host
        // or window is created.
        System.Windows.MessageBox.Show(ProduktivMigration.Meldung(ergebnis), MigrationsTitel,
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        Shutdown(0);
    }

    /// <summary>Nur die konfigurierte Datenbankdatei; kein Host, keine Protokolldateien.</summary>
    private static string KonfigurierterDatenbankpfad(string[] argumente)
    {
        // The builder is used only for its configuration and never built: its default sources
        // (appsettings, environment variables, arguments) plus user secrets and the user settings
        // file give the same path a normal start would use.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = argumente, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.AddUserSecrets<App>(optional: true);
        builder.Configuration.AddJsonFile(BenutzerEinstellungen.Pfad, optional: true);
        return StartAblauf.DatenbankDatei(builder.Configuration);
    }

    /// <summary>Der Datenbankpfad der produktiven Installation, unabhängig von einer Abnahmeumleitung.</summary>
    private static string ProduktiverDatenbankpfad()
    {
        // Command-line arguments and the redirectable user settings path are left out on purpose;
        // the production settings file is added last, so its value wins.
        var konfiguration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .AddUserSecrets<App>(optional: true)
            .AddJsonFile(Path.Combine(Abnahmemodus.ProduktiverDatenordner, "einstellungen.json"), optional: true)
            .Build();
        return StartAblauf.DatenbankDatei(konfiguration);
    }

    /// <summary>Produktiv-, Datenbank- und produktiver WebView2-Ordner sind für die Abnahme geschützt.</summary>
    private static string[] GeschuetzteOrdner() => [Abnahmemodus.ProduktiverDatenordner,
        Path.GetDirectoryName(Path.GetFullPath(ProduktiverDatenbankpfad()))!, AbnahmeIsolation.ProduktiverWebViewDatenordner];

    /// <summary>Prüft, ob der Registrierungsschlüssel im Benutzer- oder im Maschinenzweig vorhanden ist.</summary>
    private static bool WebViewRichtlinieVorhanden(string schluessel)
    {
        // Opening a key that does not exist returns null, so the result is true as soon as either
        // hive has it.
        using var persönlich = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(schluessel);
        using var gemeinsam = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(schluessel);
        return persönlich is not null || gemeinsam is not null;
    }

    /// <summary>Liest die produktive Datenbank nur und legt die Kopie neu an.</summary>
    private static void AbnahmeKopieErstellen(string zielOrdner)
    {
        // The target is checked against the protected folders before the production database is
        // read; the dialog lists the row counts per key returned by the copy.
        var ziel = Abnahmemodus.Pruefen(zielOrdner, GeschuetzteOrdner());
        var quelle = ProduktiverDatenbankpfad();
        var zeilen = AbnahmeKopie.Erstellen(quelle, ziel);
        System.Windows.MessageBox.Show(
            "Die Kopie für den Abnahmetest wurde erstellt und geprüft.\n\n" +
            $"Quelle (nur gelesen):\n{quelle}\n\nKopie:\n{ziel.DatenbankDatei}\n\n" +
            $"Zeilen: {string.Join(", ", zeilen.Select(z => $"{z.Key} {z.Value}"))}\n\n" +
            $"Nächster Schritt: Einsatzklar mit --abnahme \"{ziel.Ordner}\" starten.",
            "Einsatzklar – Kopie für den Abnahmetest",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    private static int ZugaengeUebernehmen(GeschuetzteZugaenge zugaenge, IConfiguration userSecrets)
    {
        try
        {
            // Failures are logged by exception type only and count as zero accounts taken over, so
            // startup continues with whatever the store already holds.
            return zugaenge.Uebernehmen(userSecrets);
        }
        catch (Exception ausnahme)
        {
            Log.Warning("Zugänge konnten nicht übernommen werden ({Fehlertyp})", ausnahme.GetType().Name);
            return 0;
        }
    }

    /// <summary>Protokollordner; im Abnahmemodus auf den Abnahmeordner umgelenkt.</summary>
    public static string LogVerzeichnis { get; private set; } = Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Einsatzklar", "logs");
}
