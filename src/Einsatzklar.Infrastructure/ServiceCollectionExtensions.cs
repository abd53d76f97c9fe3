/*
 * Registers the application's infrastructure services with the dependency container and picks an
 * implementation for each one according to the operating mode. A missing mode counts as normal
 * operation. Integration-test mode must come with an acceptance configuration flagged for
 * integration tests and with test settings, or registration throws. Locked mode replaces the LLM,
 * speech, telephony, CRM and email services with locked variants. Integration-test mode keeps the
 * real LLM, wraps speech and telephony in test wrappers, and locks CRM and email. Only normal mode
 * builds a tunnel and registers the history cleanup.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Testmodus;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Core.Wissen;
using Einsatzklar.Infrastructure.Crm;
using Einsatzklar.Infrastructure.Daten;
using Einsatzklar.Infrastructure.Email;
using Einsatzklar.Infrastructure.Llm;
using Einsatzklar.Infrastructure.Programm;
using Einsatzklar.Infrastructure.Sprache;
using Einsatzklar.Infrastructure.Telefonie;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace Einsatzklar.Infrastructure;

/// <summary>
/// Verdrahtet die Infrastruktur. Die Dienste werden als **Implementierungen** registriert und
/// erst hier den Abstraktionen zugeordnet: derselbe Dienst wird also von genau einer Stelle
/// erzeugt, egal wer ihn benutzt.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <param name="modus">Der festgestellte Betriebsmodus. Fehlt er, gilt der Normalbetrieb.</param>
    public static IServiceCollection AddEinsatzklarInfrastructure(
        this IServiceCollection services,
        IConfiguration konfiguration,
        Betriebsmodus? modus = null)
    {
        // Without a mode, both Abnahme and Test are null, so neither locked nor integration-test
        // behaviour applies.
        modus ??= new Betriebsmodus(Betriebsart.Normal, Abnahme: null, Test: null);
        // If both flags were set, every if/else chain below tests gesperrt first, so the locked
        // variant wins.
        var gesperrt = modus.IstAbnahme;
        var integrationstest = modus.IstIntegrationstest;

        // Integrationstest ohne abgesicherte Testkonfiguration: das Programm beendet sich,
        // noch bevor es irgendeinen Kundenkanal öffnet.
        if (integrationstest && (modus.Abnahme?.Integrationstest != true || modus.Test is null))
            throw new AbnahmeKonfigurationException("Integrationstest ohne Testordner oder Testkonfiguration.");

        // Registers the resolved mode itself, so other services can ask which mode is active.
        services.AddSingleton(modus);

        // The options are bound in every mode, even when the locked client is the one registered.
        services.Configure<AnthropicOptionen>(konfiguration.GetSection("Anthropic"));
        if (gesperrt)
            services.AddSingleton<ILlmClient, GesperrterLlmClient>();
        else
            services.AddSingleton<ILlmClient, AnthropicLlmClient>();

        services.Configure<AzureSpeechOptionen>(konfiguration.GetSection("AzureSpeech"));

        // Both speech interfaces resolve to one shared locked instance, so recognition and
        // synthesis see the same Gesperrt flag.
        if (gesperrt)
        {
            // Gesperrt heißt, dass im Abnahmebetrieb niemals irgendeine Anfrage an Azure abgeht.
            services.AddSingleton(sp => new AzureSpeechDienst(
                sp.GetRequiredService<IOptions<AzureSpeechOptionen>>(),
                sp.GetRequiredService<ILogger<AzureSpeechDienst>>())
            { Gesperrt = true });
            services.AddSingleton<ISpeechToText>(sp => sp.GetRequiredService<AzureSpeechDienst>());
            services.AddSingleton<ITextToSpeech>(sp => sp.GetRequiredService<AzureSpeechDienst>());
        }
        else if (integrationstest)
        {
            // Code that resolves AzureSpeechDienst directly gets this locked instance, while the
            // two interfaces go through IntegrationstestSprache.
            services.AddSingleton(sp => new AzureSpeechDienst(
                sp.GetRequiredService<IOptions<AzureSpeechOptionen>>(),
                sp.GetRequiredService<ILogger<AzureSpeechDienst>>())
            { Gesperrt = true });

            // The wrapper builds its own unlocked AzureSpeechDienst with new instead of taking the
            // locked container instance.
            services.AddSingleton(sp =>
            {
                var sprache = new AzureSpeechDienst(
                    sp.GetRequiredService<IOptions<AzureSpeechOptionen>>(),
                    sp.GetRequiredService<ILogger<AzureSpeechDienst>>());
                // The same speech instance fills three of the parameters; the test telephony is
                // resolved lazily, so it may be registered further down.
                return new IntegrationstestSprache(
                    sprache,
                    sprache,
                    sp.GetRequiredService<IntegrationstestTelefonie>(),
                    sprache);
            });
            services.AddSingleton<ISpeechToText>(sp => sp.GetRequiredService<IntegrationstestSprache>());
            services.AddSingleton<ITextToSpeech>(sp => sp.GetRequiredService<IntegrationstestSprache>());
        }
        else
        {
            // The container constructs the single instance, and both interfaces forward to it, so
            // they share its state.
            services.AddSingleton<AzureSpeechDienst>();
            services.AddSingleton<ISpeechToText>(sp => sp.GetRequiredService<AzureSpeechDienst>());
            services.AddSingleton<ITextToSpeech>(sp => sp.GetRequiredService<AzureSpeechDienst>());
        }

        services.Configure<TwilioOptionen>(konfiguration.GetSection("Twilio"));

        if (gesperrt)
        {
            // This branch registers no hosted service for telephony, so nothing for Twilio is
            // started by the host.
            services.AddSingleton<ITelephony, GesperrteTelefonie>();
        }
        else if (integrationstest)
        {
            // Test is non-null here because the guard at the top throws otherwise.
            var test = modus.Test!;
            // PostConfigure runs after the binding from the "Twilio" section, so these values
            // override the configured ones: port 5181, signature checking on, URL and number from
            // the test settings, and no test target number.
            services.PostConfigure<TwilioOptionen>(o =>
            {
                o.LokalerPort = 5181;
                o.SignaturPruefen = true;
                o.OeffentlicheUrl = test.BasisUrl;
                o.Rufnummer = test.Testrufnummer;
                o.TestZielnummer = null;
            });
            services.AddSingleton(test);
            // The factory runs on first resolution, so UtcNow is the time of that resolution and
            // not of registration.
            services.AddSingleton(_ => IntegrationstestZustand.Laden(modus.Abnahme!.Ordner, DateTimeOffset.UtcNow));
            services.AddSingleton<IntegrationstestZulassung>();
            // Built by hand so the real telephony receives the integration-test Zulassung.
            services.AddSingleton(sp => new TwilioTelefonie(
                sp.GetRequiredService<IOptions<TwilioOptionen>>(),
                sp.GetRequiredService<ILogger<TwilioTelefonie>>(),
                sp.GetRequiredService<IntegrationstestZulassung>()));
            // Wraps the real Twilio telephony; the Abnahme folder is non-null because of the guard
            // at the top.
            services.AddSingleton<IntegrationstestTelefonie>(sp => new IntegrationstestTelefonie(
                sp.GetRequiredService<TwilioTelefonie>(),
                sp.GetRequiredService<IntegrationstestZulassung>(),
                sp.GetRequiredService<ILogger<IntegrationstestTelefonie>>(),
                modus.Abnahme!.Ordner));
            // One instance serves as ITelephony and as the hosted service, while TwilioTelefonie
            // itself is not hosted in this branch.
            services.AddSingleton<ITelephony>(sp => sp.GetRequiredService<IntegrationstestTelefonie>());
            services.AddHostedService(sp => sp.GetRequiredService<IntegrationstestTelefonie>());
        }
        else
        {
            // In normal mode one TwilioTelefonie instance is ITelephony and hosted service, and
            // the tunnel factory below also uses it.
            services.AddSingleton<TwilioTelefonie>();
            services.AddSingleton<ITelephony>(sp => sp.GetRequiredService<TwilioTelefonie>());
            services.AddHostedService(sp => sp.GetRequiredService<TwilioTelefonie>());
        }

        services.Configure<TunnelOptionen>(konfiguration.GetSection("Tunnel"));
        services.Configure<CloudflareOptionen>(konfiguration.GetSection("Cloudflare"));
        services.AddSingleton<ITunnelProzessStarter, SystemTunnelProzessStarter>();

        // The TunnelVerbindung is registered inactive and with empty callbacks, and it is not
        // added as a hosted service here, so the host never starts it.
        if (gesperrt || integrationstest)
        {
            // Die Testphase hat eine feste öffentliche Adresse; der Tunnel wird nicht aufgebaut.
            services.AddSingleton(sp => new TunnelVerbindung(
                aktiv: false,
                new DevTunnelAnbieter(null, () => null),
                hinweis: () => null,
                verifiziere: _ => Task.FromResult<string?>(null),
                sp.GetRequiredService<ITunnelProzessStarter>(),
                sp.GetRequiredService<ILogger<TunnelVerbindung>>()));
        }
        else
        {
            services.AddSingleton(sp =>
            {
                // Requires the concrete TwilioTelefonie registration, which exists only in the
                // normal branch, and this is that branch.
                var telefonie = sp.GetRequiredService<TwilioTelefonie>();
                var tunnel = sp.GetRequiredService<IOptions<TunnelOptionen>>().Value;
                var cloudflare = sp.GetRequiredService<IOptions<CloudflareOptionen>>().Value;
                var lokal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Both program-files folders are passed on as places to look for cloudflared.
                var programmOrdner = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                };

                // The checks are passed as lambdas, so the registry, PATH and file lookups run
                // only if AnbieterWaehlen calls them. The service check returns false right away
                // on non-Windows systems.
                ITunnelAnbieter anbieter = TunnelVerbindung.AnbieterWaehlen(
                    tunnel, cloudflare,
                    dienstEingerichtet: () => OperatingSystem.IsWindows() && CloudflareDienstEingerichtet(cloudflare.DienstName),
                    devtunnelProgramm: () => TunnelVerbindung.ProgrammFinden(tunnel.Programm, Environment.GetEnvironmentVariable("PATH"), lokal, File.Exists),
                    cloudflaredProgramm: () => CloudflareAnbieter.ProgrammFinden(cloudflare.Programm, Environment.GetEnvironmentVariable("PATH"), programmOrdner, File.Exists),
                    cloudflareDienstLaeuft: () => CloudflareAnbieter.DienstLaeuft(cloudflare.DienstName));

                // Hint, verification and public URL are read from the telephony on every call, so
                // later changes there reach the tunnel.
                return new TunnelVerbindung(
                    aktiv: true,
                    anbieter,
                    hinweis: () => telefonie.Hinweis,
                    verifiziere: telefonie.VerbindungPruefenAsync,
                    sp.GetRequiredService<ITunnelProzessStarter>(),
                    sp.GetRequiredService<ILogger<TunnelVerbindung>>(),
                    oeffentlicheUrl: () => telefonie.OeffentlicheUrl);
            });
            // The same singleton is started as a hosted service, so the tunnel comes up with the
            // host.
            services.AddHostedService(sp => sp.GetRequiredService<TunnelVerbindung>());
        }

        // Datenbank (EF Core + SQLite): alle Bestände in einer gemeinsamen Datei. Eine Factory,
        // weil mehrere Stellen gleichzeitig schreiben könnten.
        var datenbank = konfiguration.GetSection("Datenbank").Get<DatenbankOptionen>()
                        ?? new DatenbankOptionen();
        // The folder is created during registration, before any context opens the file. A relative
        // path is resolved against the current working directory, so "daten/einsatzklar.db"
        // creates "daten" there.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datenbank.DateiPfad))!);
        // The factory itself is a singleton, so singleton repositories can depend on it and create
        // short-lived contexts.
        services.AddDbContextFactory<EinsatzklarDbContext>(
            o => o.UseSqlite($"Data Source={datenbank.DateiPfad}"),
            ServiceLifetime.Singleton);
        services.AddSingleton<IAuftragRepository, EfAuftragRepository>();

        // Branchenkenntnis: die Ablage und die Verwaltung darüber.
        services.AddSingleton<IBranchenAblage, EfBranchenAblage>();
        // Registered as a concrete class, and TestVorgangsVerwaltung below shares this instance.
        services.AddSingleton<BranchenVerwaltung>();
        // Der Gesprächsleitfaden.
        services.AddSingleton<LeitfadenGenerator>();

        services.AddSingleton<IWissensAblage, EfWissensAblage>();
        services.AddSingleton<WissensVerwaltung>();

        // CRM is locked in both test modes; only normal mode reaches HubSpot.
        services.Configure<HubSpotOptionen>(konfiguration.GetSection("HubSpot"));
        if (gesperrt || integrationstest)
            services.AddSingleton<ICrmAdapter, GesperrtesCrm>();
        else
            services.AddSingleton<ICrmAdapter, HubSpotCrmAdapter>();

        services.Configure<EmailOptionen>(konfiguration.GetSection("Email"));
        // Empfänger aus Betrieb:Email, wenn nicht anders hinterlegt.
        services.PostConfigure<EmailOptionen>(o =>
        {
            // A recipient that is empty or only whitespace falls back to "Betrieb:Email", and
            // stays null if that key is missing too.
            if (string.IsNullOrWhiteSpace(o.Empfaenger))
                o.Empfaenger = konfiguration["Betrieb:Email"];
        });
        if (gesperrt || integrationstest)
            services.AddSingleton<IEmailVersand, GesperrterEmailVersand>();
        else
            services.AddSingleton<IEmailVersand, SmtpEmailVersand>();

        // Aufträge: Notfallmail sofort und die Bereinigung des Verlaufs.
        if (gesperrt || integrationstest)
        {
            // In both test modes the history cleanup is always locked; without configuration, the
            // defaults are no immediate emergency mail and 90 days of retention.
            services.AddSingleton(new AuftragsEinstellungen
            {
                NotfallmailSofort = konfiguration.GetValue("Auftraege:NotfallmailSofort", false),
                VerlaufAufbewahrungTage = konfiguration.GetValue("Datenschutz:VerlaufAufbewahrungTage", 90),
                VerlaufBereinigungGesperrt = true,
            });
        }
        else
        {
            // In this branch integrationstest is false, so the cleanup is not locked.
            services.AddSingleton(new AuftragsEinstellungen
            {
                NotfallmailSofort = konfiguration.GetValue("Auftraege:NotfallmailSofort", false),
                VerlaufAufbewahrungTage = konfiguration.GetValue("Datenschutz:VerlaufAufbewahrungTage", 90),
                VerlaufBereinigungGesperrt = integrationstest,
            });
        }
        services.AddSingleton<AuftragsVerwaltung>();
        // The cleanup service runs only in normal mode, which matches the locking flag set above.
        if (!gesperrt && !integrationstest)
            services.AddHostedService<VerlaeufeBereinigen>();

        // Der Testprüfstand.
        services.AddSingleton<TestDatenbank>(sp => new TestDatenbank(
            datenbank.DateiPfad,
            null,
            sp.GetService<ILogger<TestDatenbank>>()));
        // Uses its own EfAuftragRepository over TestDatenbank instead of the registered
        // IAuftragRepository, but shares BranchenVerwaltung with normal operation.
        services.AddSingleton(sp => new TestVorgangsVerwaltung(
            new EfAuftragRepository(sp.GetRequiredService<TestDatenbank>()),
            sp.GetRequiredService<BranchenVerwaltung>(),
            logger: sp.GetService<ILogger<TestVorgangsVerwaltung>>()));

        // Returns the same collection so that calls can be chained.
        return services;
    }

    /// <summary>Ob der Cloudflared-Dienst am Rechner eingerichtet steht. Der Dienstname ist Einstellung.</summary>
    /// <param name="dienstName">Der Dienstname aus den Einstellungen.</param>
    private static bool CloudflareDienstEingerichtet(string dienstName)
    {
        // The registry exists only on Windows, so every other system reports the service as not
        // set up.
        if (!OperatingSystem.IsWindows()) return false;
        // The key under the HKLM Services path is opened read-only and disposed right away.
        // Whether the key exists is the whole answer.
        using var schluessel = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + dienstName, false);
        return schluessel != null;
    }
}
