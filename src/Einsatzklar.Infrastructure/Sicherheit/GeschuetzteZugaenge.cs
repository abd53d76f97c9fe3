/*
 * Stores service credentials as a JSON dictionary encrypted with DPAPI for the current Windows
 * user plus fixed entropy, and exposes them as a configuration source. Laden decrypts and parses
 * the file, and Aendern merges changes into the loaded set and rewrites the whole file through a
 * temporary file; both run under one per-instance lock. Uebernehmen seeds the file once from an
 * existing configuration, and OhneZugaenge filters those keys out of a configuration. The provider
 * reads the file at each load and yields no values when decryption fails.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace Einsatzklar.Infrastructure.Sicherheit;

/// <summary>
/// Die Zugänge für die Anbindungen an Twilio, Anthropic, Azure Speech und die übrigen Dienste.
/// Verschlüsselung an diesem Rechner, Entschlüsselung am selben Benutzerprofil (DPAPI CurrentUser): eine
/// kopierte Datei ist toter Text.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class GeschuetzteZugaenge
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy; with different bytes the existing file can
    /// no longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropie = "Einsatzklar.Zugaenge.v1"u8.ToArray();
    private readonly Lock _sperre = new();

    public GeschuetzteZugaenge(string pfad) => Pfad = pfad;

    public string Pfad { get; }

    /// <summary>Datei vorhanden.</summary>
    public bool Existiert => File.Exists(Pfad);

    /// <summary>Standardpfad der verschlüsselten Datei.</summary>
    public static string StandardPfad { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Einsatzklar", "zugaenge.dat");

    /// <summary>Die bekannten Zugänge: Konfigurationsschlüssel, Anzeigetext und ob der Wert geheim ist.</summary>
    public static IReadOnlyList<(string Key, string Anzeige, bool Geheim)> Bekannte { get; } = new[]
    {
        ("Anthropic:ApiKey", "Anthropic API-Key", true),
        ("Anthropic:WorkspaceId", "Anthropic Workspace-ID", false),
        ("AzureSpeech:Key", "Azure Speech Key", true),
        ("AzureSpeech:Region", "Azure Speech Region", false),
        ("Twilio:AccountSid", "Twilio Account SID", false),
        ("Twilio:AuthToken", "Twilio Auth Token", true),
        ("Twilio:Rufnummer", "Twilio-Rufnummer", false),
        ("Twilio:OeffentlicheUrl", "Öffentliche Adresse (Cloudflare oder Dev Tunnel, ohne Pfad)", false),
        ("Twilio:TestZielnummer", "Nummer für Testanrufe", false),
        ("Cloudflare:TunnelToken", "Cloudflare-Tunnel-Token (Einsatzklar verbindet beim Start)", true),
        ("Tunnel:Name", "Dev-Tunnel-Name (nur ohne Cloudflare)", false),
        ("HubSpot:AccessToken", "HubSpot Service Key", true),
        ("Email:Absender", "E-Mail-Absender (GMX-Adresse)", false),
        ("Email:Benutzer", "E-Mail-Anmeldename (leer = Absender)", false),
        ("Email:Passwort", "E-Mail-Passwort", true),
    };

    public IReadOnlyDictionary<string, string> Laden()
    {
        lock (_sperre)
        {
            if (!File.Exists(Pfad))
            {
                // A missing file reads as an empty set, not as an error.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            // A file from another user or machine makes Unprotect throw CryptographicException,
            // which is caught in the configuration provider rather than here.
            var klartext = ProtectedData.Unprotect(File.ReadAllBytes(Pfad), Entropie, DataProtectionScope.CurrentUser);
            try
            {
                // The JSON literal null yields an empty set; the copy gives lookups
                // case-insensitive keys, which the deserialized dictionary lacks.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(klartext)
                    is { } daten
                    ? new Dictionary<string, string>(daten, StringComparer.OrdinalIgnoreCase)
                    : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            finally
            {
                // Clears the decrypted bytes once they are parsed; the returned strings still hold
                // the values.
                CryptographicOperations.ZeroMemory(klartext);
            }
        }
    }

    /// <summary>Übernimmt die Änderungen; ein leerer Wert entfernt den Zugang. Die Datei wird vollständig neu geschrieben.</summary>
    public void Aendern(IEnumerable<KeyValuePair<string, string?>> aenderungen)
    {
        lock (_sperre)
        {
            // Laden takes the same lock again, which the lock allows on one thread, so the whole
            // read-modify-write runs under it.
            var daten = new Dictionary<string, string>(Laden(), StringComparer.OrdinalIgnoreCase);
            foreach (var (schluessel, wert) in aenderungen)
            {
                // Blank values delete the key, and deleting an absent key does nothing; other
                // values are trimmed, so " abc " is stored as "abc".
                if (string.IsNullOrWhiteSpace(wert))
                {
                    daten.Remove(schluessel);
                }
                else
                {
                    daten[schluessel] = wert.Trim();
                }
            }
            var klartext = JsonSerializer.SerializeToUtf8Bytes(daten);
            try
            {
                var chiffre = ProtectedData.Protect(klartext, Entropie, DataProtectionScope.CurrentUser);
                // Creates the folder on the first save; GetFullPath makes a bare file name resolve
                // against the current directory.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Pfad))!);
                // Writing to .tmp and then replacing the file means a failed write leaves the
                // previous file intact.
                var temp = Pfad + ".tmp";
                File.WriteAllBytes(temp, chiffre);
                File.Move(temp, Pfad, overwrite: true);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(klartext);
            }
        }
    }

    /// <summary>Die Konfigurationswerte ohne die bekannten Zugänge.</summary>
    public static IEnumerable<KeyValuePair<string, string?>> OhneZugaenge(IConfiguration quelle)
    {
        var zugaenge = Bekannte.Select(b => b.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // AsEnumerable also yields section entries with null values; those are dropped along with
        // every known credential key, compared without regard to case.
        return quelle.AsEnumerable().Where(e => e.Value is not null && !zugaenge.Contains(e.Key)).ToList();
    }

    /// <summary>
    /// Übernimmt bekannte Zugänge aus der Konfiguration in die verschlüsselte Datei — nur wenn noch keine existiert.
    /// Gibt die Anzahl der übernommenen Zugänge zurück.
    /// </summary>
    public int Uebernehmen(IConfiguration quelle)
    {
        // Any existing file blocks the import, even one holding no entries.
        if (Existiert)
        {
            return 0;
        }

        // Only known keys with non-blank values are taken; if just Anthropic:ApiKey and
        // Twilio:AccountSid are set, Aendern receives those two and 2 is returned.
        var uebernommene = Bekannte
            .Select(b => new KeyValuePair<string, string?>(b.Key, quelle[b.Key]))
            .Where(e => !string.IsNullOrWhiteSpace(e.Value))
            .ToList();
        // With nothing to import no file is written, so a later call can still import.
        if (uebernommene.Count > 0)
        {
            Aendern(uebernommene);
        }

        return uebernommene.Count;
    }
}

/// <summary>Konfigurationsquelle aus der verschlüsselten Datei; scheitert die Entschlüsselung, liefert sie keine Werte.</summary>
[SupportedOSPlatform("windows")]
public sealed class GeschuetzteZugaengeQuelle : IConfigurationSource
{
    private readonly GeschuetzteZugaenge _zugaenge;
    public GeschuetzteZugaengeQuelle(GeschuetzteZugaenge zugaenge) => _zugaenge = zugaenge;

    public IConfigurationProvider Build(IConfigurationBuilder builder) => new Anbieter(_zugaenge);

    private sealed class Anbieter : ConfigurationProvider
    {
        private readonly GeschuetzteZugaenge _zugaenge;
        public Anbieter(GeschuetzteZugaenge zugaenge) => _zugaenge = zugaenge;

        public override void Load()
        {
            try
            {
                // Reads the file on every load, converting the values to the nullable form that
                // Data requires.
                Data = _zugaenge.Laden().Select(e => new KeyValuePair<string, string?>(e.Key, e.Value)).ToDictionary(StringComparer.OrdinalIgnoreCase);
            }
            catch (CryptographicException)
            {
                // Only decryption errors are swallowed; a JSON error in the decrypted text still
                // propagates.
                Data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}

[SupportedOSPlatform("windows")]
public static class GeschuetzteZugaengeErweiterungen
{
    public static IConfigurationBuilder AddGeschuetzteZugaenge(this IConfigurationBuilder builder, GeschuetzteZugaenge zugaenge)
        => builder.Add(new GeschuetzteZugaengeQuelle(zugaenge));
}
