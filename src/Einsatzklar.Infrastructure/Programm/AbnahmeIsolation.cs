using System.Security.Cryptography;
using System.Text;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Die Trennung des Abnahmelaufs vom Mandantenbetrieb: eigener Sperrname der Einzelinstanz und ein
/// eigener, geprüfter WebView2-Datenordner im Abnahmeordner.
/// </summary>
public static class AbnahmeIsolation
{
    /// <summary>Umgebungsvariable für den WebView2-Datenordner.</summary>
    public const string WebViewDatenordnerVariable = "WEBVIEW2_USER_DATA_FOLDER";

    /// <summary>Umgebungsvariablen, die den WebView2-Datenordner versetzen.</summary>
    public static IReadOnlyList<string> WebViewUmgebung { get; } =
    [
        "WEBVIEW2_USER_DATA_FOLDER",
        "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER",
        "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
        "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE"
    ];

    /// <summary>WebView2-Richtlinien, die den Datenordner übersteuern (HKLM/HKCU).</summary>
    public static IReadOnlyList<string> WebViewRichtlinien { get; } =
    [
        @"Software\Policies\Microsoft\Edge\WebView2\UserDataFolder",
        @"Software\Policies\Microsoft\Edge\WebView2\BrowserExecutableFolder",
        @"Software\Policies\Microsoft\Edge\WebView2\AdditionalBrowserArguments",
        @"Software\Policies\Microsoft\Edge\WebView2\ReleaseChannelPreference"
    ];

    /// <summary>Der produktive WebView2-Datenordner — nie Ziel der Abnahme.</summary>
    public static string ProduktiverWebViewDatenordner { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Einsatzklar.Desktop.WebView2");

    /// <summary>
    /// Der Name der Einzelinstanz-Sperre: im Integrationstest und in der Abnahme um die Kennung des
    /// Abnahmeordners ergänzt, sonst der Standardname.
    /// </summary>
    public static string SperrName(AbnahmeKonfiguration? abnahme) =>
        abnahme is not null && abnahme.Integrationstest
            ? Einzelinstanz.StandardName + "-Integrationstest-" + OrdnerKennung(abnahme.Ordner)
            : abnahme is not null
                ? Einzelinstanz.StandardName + "-Abnahme-" + OrdnerKennung(abnahme.Ordner)
                : Einzelinstanz.StandardName;

    /// <summary>Der WebView2-Datenordner im Abnahmeordner.</summary>
    public static string WebViewDatenordner(AbnahmeKonfiguration abnahme) =>
        Path.Combine(abnahme.Ordner, "webview2");

    /// <summary>
    /// Die Kennung eines Abnahmeordners: die ersten 16 Hexzeichen des SHA-256 über den normalisierten,
    /// großgeschriebenen vollständigen Pfad.
    /// </summary>
    public static string OrdnerKennung(string ordner)
    {
        // Relative paths are rejected because GetFullPath would resolve them against the current
        // directory, so the same argument could give different keys from different start folders.
        if (!Path.IsPathFullyQualified(ordner))
            throw new AbnahmeKonfigurationException(
                $"Der Abnahmeordner muss als vollständiger Pfad angegeben werden, nicht „{ordner}“.");

        // Trimming the trailing separator and upper-casing make "C:\Abnahme\" and "c:\abnahme"
        // hash alike, so both spellings share one lock name.
        var voll = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ordner)).ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(voll));
        // 32 hash bytes give 64 hex characters; the first 16 (8 bytes) are kept, so the lock name
        // stays short.
        return Convert.ToHexString(hash)[..16];
    }

    /// <summary>
    /// Prüft den WebView2-Datenordner der Abnahme: Keine der WebView2-Umgebungsvariablen und -Richtlinien
    /// darf gesetzt sein, der Datenordner muss im Abnahmeordner liegen, darf keine Verknüpfung sein und
    /// sich mit keinem geschützten Ordner überschneiden.
    /// </summary>
    /// <param name="umgebung">Liest eine Umgebungsvariable.</param>
    /// <param name="richtlinieVorhanden">Prüft, ob eine Richtlinie den Schlüssel mitbringt.</param>
    /// <returns>Der geprüfte, normalisierte Datenordner.</returns>
    public static string WebViewPruefen(
        AbnahmeKonfiguration abnahme,
        Func<string, string?> umgebung,
        Func<string, bool> richtlinieVorhanden,
        IEnumerable<string> geschuetzteOrdner)
    {
        // Any non-empty value rejects the run, even whitespace, because IsNullOrEmpty only treats
        // null and "" as unset.
        foreach (var name in WebViewUmgebung)
            if (!string.IsNullOrEmpty(umgebung(name)))
                throw new AbnahmeKonfigurationException(
                    $"Die Umgebungsvariable {name} ist gesetzt. Im Abnahmemodus wäre der WebView2-Datenordner nicht gesichert.");

        // Policies are checked after the environment, so a run with both set reports the
        // environment variable.
        foreach (var schluessel in WebViewRichtlinien)
            if (richtlinieVorhanden(schluessel))
                throw new AbnahmeKonfigurationException(
                    $"Die WebView2-Richtlinie {schluessel} ist gesetzt. Im Abnahmemodus wäre der WebView2-Datenordner nicht gesichert.");

        // The separator appended below keeps a sibling such as "C:\Abnahme-x" from passing as
        // inside "C:\Abnahme".
        var abnahmeordner = Path.TrimEndingDirectorySeparator(Path.GetFullPath(abnahme.Ordner));
        var datenordner = Path.GetFullPath(WebViewDatenordner(abnahme));
        if (!datenordner.StartsWith(abnahmeordner + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new AbnahmeKonfigurationException(
                $"Der WebView2-Datenordner {datenordner} liegt nicht im Abnahmeordner.");

        // Verknüpfungen am Abnahme- oder Datenordner könnten auf einen geschützten Ort umlenken.
        foreach (var ordner in new[] { abnahmeordner, datenordner })
            if (Directory.Exists(ordner) || File.Exists(ordner))
            {
                // Only paths that already exist are inspected, since GetAttributes throws on a
                // missing path; a data folder not yet created passes this loop.
                var attribute = File.GetAttributes(ordner);
                // A junction also carries the Directory attribute, so the reparse test has to come
                // before the directory test.
                if ((attribute & FileAttributes.ReparsePoint) != 0)
                    throw new AbnahmeKonfigurationException(
                        $"{ordner} ist eine Verknüpfung (Junction/Link); der Abnahmemodus folgt keinen Verknüpfungen.");
                if ((attribute & FileAttributes.Directory) == 0)
                    throw new AbnahmeKonfigurationException($"{ordner} ist kein Ordner.");
            }

        // The two productive folders are always added, whatever the caller passes. Blank entries
        // are dropped so GetFullPath is never handed an empty path.
        var geschuetzte = geschuetzteOrdner
            .Append(ProduktiverWebViewDatenordner)
            .Append(Abnahmemodus.ProduktiverDatenordner)
            .Where(g => !string.IsNullOrWhiteSpace(g));
        foreach (var geschuetzt in geschuetzte)
        {
            var voll = Path.TrimEndingDirectorySeparator(Path.GetFullPath(geschuetzt));
            // The overlap test runs in both directions, so a protected folder lying inside the
            // data folder is rejected as well.
            if (Abnahmemodus.Ueberschneiden(datenordner, voll))
                throw new AbnahmeKonfigurationException(
                    $"Der WebView2-Datenordner {datenordner} überschneidet sich mit dem geschützten Ordner {geschuetzt}.");
        }

        // The caller gets the full path, which can later be compared with WebViewOrdnerBestaetigt.
        return datenordner;
    }

    /// <summary>Bestätigt, dass der <b>tatsächlich</b> verwendete Datenordner der erwartete ist.</summary>
    public static bool WebViewOrdnerBestaetigt(string erwartet, string tatsaechlich) =>
        !string.IsNullOrWhiteSpace(tatsaechlich) && Path.IsPathFullyQualified(tatsaechlich) &&
        string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(erwartet)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(tatsaechlich)),
            StringComparison.OrdinalIgnoreCase);
}
