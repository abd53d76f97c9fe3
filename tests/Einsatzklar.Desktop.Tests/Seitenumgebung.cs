/*
 * Builds the services the pages need inside a bUnit context, over a fresh temporary folder per
 * instance holding settings file, database and credential store. The constructor creates the
 * folder, points the process-wide settings path at it, builds the configuration, prepares the
 * database and only then registers services, so the infrastructure sees the final configuration.
 * Tests may register further doubles before rendering. Dispose releases configuration and pooled
 * SQLite connections before deleting the folder, so no file is held open during the delete.
 * Bedienung finds buttons and fields by their visible text.
 */
using AngleSharp.Dom;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Dialog;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Telefonie;
using Einsatzklar.Core.Vorlagen;
using Einsatzklar.Core.Wissen;
using Einsatzklar.Infrastructure;
using Einsatzklar.Infrastructure.Programm;
using Einsatzklar.Infrastructure.Sicherheit;
using Microsoft.AspNetCore.Components;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// BenutzerEinstellungen.Umleiten gilt prozessweit: die Seitentests laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Einsatzklar.Desktop.Tests;

/// <summary>
/// Ein bUnit-Kontext mit den Diensten des Programms, verdrahtet wie in App.OnStartup, über einer
/// temporären Datenbank und Einstellungsdatei. Ersetzt sind nur das Sprachmodell und der Lautsprecher.
/// </summary>
public sealed class Seitenumgebung : BunitContext
{
    public static readonly TimeSpan Frist = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The Guid in "N" format gives each instance its own folder, so tests never share files.
    /// </summary>
    public string Ordner { get; } = Path.Combine(Path.GetTempPath(), "einsatzklar-seiten-" + Guid.NewGuid().ToString("N"));
    public string EinstellungsPfad => Path.Combine(Ordner, "einstellungen.json");
    public string DatenbankDatei => Path.Combine(Ordner, "daten", "einsatzklar.db");
    public Sprachmodell Llm { get; } = new();
    public IConfigurationRoot Konfiguration { get; }

    /// <param name="werte">Weitere Konfigurationswerte, z. B. hinterlegte Zugänge.</param>
    public Seitenumgebung(params (string Schluessel, string Wert)[] werte)
    {
        // Creates the folder and its daten subfolder in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(DatenbankDatei)!);
        // Process-wide redirect, which is why parallel test runs are disabled above.
        BenutzerEinstellungen.Umleiten(EinstellungsPfad);
        // Nicht vorhandener Speicher: ohne Datei liest GeschuetzteZugaenge nichts und braucht kein DPAPI.
        var zugaenge = new GeschuetzteZugaenge(Path.Combine(Ordner, "zugaenge.dat"));
        // Later sources override earlier ones for the same key, so in-memory values beat the
        // settings file and Datenbank:Pfad always points into the temporary folder.
        Konfiguration = new ConfigurationBuilder()
            .AddGeschuetzteZugaenge(zugaenge)
            .AddJsonFile(BenutzerEinstellungen.Pfad, optional: true, reloadOnChange: true)
            .AddInMemoryCollection(werte.Select(w => new KeyValuePair<string, string?>(w.Schluessel, w.Wert))
                .Append(new("Datenbank:Pfad", DatenbankDatei)))
            .Build();
        // The database file is prepared before any service can open it.
        StartAblauf.StandardVorbereitung().Vorbereiten(StartAblauf.DatenbankDatei(Konfiguration));

        // Loose mode makes JS interop calls without a planned result return defaults instead of
        // failing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IConfiguration>(Konfiguration);
        Services.AddSingleton(zugaenge);
        Services.AddLogging();
        Services.AddEinsatzklarInfrastructure(Konfiguration, new Betriebsmodus(Betriebsart.Normal));
        // Both are built once from the configuration and registered as instances that the pages
        // update.
        Services.AddSingleton(BetriebAus(Konfiguration));
        Services.AddSingleton(AnnahmeAus(Konfiguration));
        // Registered after the infrastructure, so these are what GetRequiredService resolves,
        // since the last registration wins.
        Services.AddSingleton<IAudioAusgabe>(new Lautsprecher());
        Services.AddSingleton<ILlmClient>(Llm);
        // The factory runs at first request, so doubles a test registers before rendering are the
        // ones passed in.
        Services.AddSingleton(sp => new AnrufVerwaltung(
            sp.GetRequiredService<ITelephony>(),
            sp.GetRequiredService<ILlmClient>(),
            sp.GetRequiredService<ISpeechToText>(),
            sp.GetRequiredService<ITextToSpeech>(),
            sp.GetRequiredService<Betrieb>(),
            AnrufEinstellungenAus(Konfiguration),
            sp.GetRequiredService<ILoggerFactory>(),
            null,
            sp.GetRequiredService<AuftragsVerwaltung>(),
            sp.GetRequiredService<BranchenVerwaltung>(),
            sp.GetRequiredService<AnnahmeEinstellungen>(),
            sp.GetRequiredService<WissensVerwaltung>()));
        Services.AddSingleton<HilfeUndInfo>();
    }

    public T Dienst<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Liest die Einstellungsdatei so, wie das Programm sie beim nächsten Start liest.</summary>
    public IConfiguration Neustart() => new ConfigurationBuilder().AddJsonFile(EinstellungsPfad, optional: true).Build();

    // Wie App.BetriebAus, App.GestaltungAus, App.AnnahmeAus und App.AnrufEinstellungenAus (App lädt WPF).
    public static Betrieb BetriebAus(IConfiguration konfiguration)
    {
        // standard supplies each design value that is missing or not recognised.
        var abschnitt = konfiguration.GetSection("Betrieb");
        var gestaltung = konfiguration.GetSection("Gespraechsgestaltung");
        var standard = new Gespraechsgestaltung();
        // Name, Gewerke and Datenschutzhinweis fall back to fixed texts; the other fields stay
        // null when absent.
        return new Betrieb
        {
            Name = abschnitt["Name"] ?? "Ihr SHK-Fachbetrieb",
            Gewerke = abschnitt["Gewerke"] ?? "Sanitär, Heizung, Klima",
            Oeffnungszeiten = abschnitt["Oeffnungszeiten"],
            Telefonnummer = abschnitt["Telefonnummer"],
            Email = abschnitt["Email"],
            NotdienstNummer = abschnitt["NotdienstNummer"],
            Datenschutzhinweis = abschnitt["Datenschutzhinweis"] ?? "Ihr Anruf wird von einem KI-Assistenten entgegengenommen; Ihre Angaben werden zur Bearbeitung Ihres Anliegens schriftlich festgehalten.",
            Gestaltung = new Gespraechsgestaltung
            {
                Stil = Gespraechsgestaltung.Wert(gestaltung["Stil"], standard.Stil),
                Antwortlaenge = Gespraechsgestaltung.Wert(gestaltung["Antwortlaenge"], standard.Antwortlaenge),
                Anrede = Gespraechsgestaltung.Wert(gestaltung["Anrede"], standard.Anrede),
                Begruessung = Gespraechsgestaltung.Wert(gestaltung["Begruessung"], standard.Begruessung),
                Verabschiedung = Gespraechsgestaltung.Wert(gestaltung["Verabschiedung"], standard.Verabschiedung)
            }
        };
    }

    public static AnnahmeEinstellungen AnnahmeAus(IConfiguration konfiguration)
    {
        var abschnitt = konfiguration.GetSection("Anrufannahme");
        return new AnnahmeEinstellungen
        {
            Annahmeart = Enum.TryParse<Annahmeart>(abschnitt["Annahmeart"], out var annahmeart)
                && Enum.IsDefined(annahmeart) ? annahmeart : Annahmeart.ImmerAktiv,
            AssistentAktiv = !bool.TryParse(abschnitt["AssistentAktiv"], out var aktiv) || aktiv
        };
    }

    private static AnrufEinstellungen AnrufEinstellungenAus(IConfiguration konfiguration)
    {
        // Pauses default to 900 and 1800 ms; a blank target number becomes null.
        var zielnummer = konfiguration["Twilio:TestZielnummer"];
        return new AnrufEinstellungen
        {
            SatzendePause = TimeSpan.FromMilliseconds(konfiguration.GetValue("Gespraech:SatzendePauseMs", 900)),
            SatzendePauseUnvollstaendig = TimeSpan.FromMilliseconds(konfiguration.GetValue("Gespraech:SatzendePauseUnvollstaendigMs", 1800)),
            UnterbrechenErlaubt = konfiguration.GetValue("Gespraech:UnterbrechenAmTelefon", true),
            Weiterleitungsziel = string.IsNullOrWhiteSpace(zielnummer) ? null! : zielnummer
        };
    }

    /// <summary>
    /// Base first so services release their connections, then the configuration with its file
    /// watcher, then the SQLite pools; delete errors are swallowed so a leftover folder does not
    /// fail a test.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        (Konfiguration as IDisposable)?.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Ordner, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>Findet Bedienelemente über ihre sichtbare Beschriftung.</summary>
public static class Bedienung
{
    /// <summary>
    /// Exact trimmed label, first match; throws if no button has it.
    /// </summary>
    public static IElement Knopf<T>(this IRenderedComponent<T> seite, string text) where T : IComponent =>
        seite.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// First label whose trimmed text starts with the caption, then the first input, textarea or
    /// select inside it, so the field must sit within its label and a short caption can match a
    /// longer one.
    /// </summary>
    public static IElement Feld<T>(this IRenderedComponent<T> seite, string beschriftung) where T : IComponent =>
        seite.FindAll("label").First(l => l.TextContent.Trim().StartsWith(beschriftung)).QuerySelector("input, textarea, select")!;

    /// <summary>
    /// Sends a change event, so the value arrives through the page's change handling.
    /// </summary>
    public static Task Eingeben(this IElement feld, string wert) => feld.ChangeAsync(new ChangeEventArgs { Value = wert });
}
