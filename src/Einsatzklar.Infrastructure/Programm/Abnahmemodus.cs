using System.Net;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Der Abnahmemodus: Die Software läuft in einem eigenen Ordner, ohne Telefonie und ohne externe Dienste.
///
/// Ist der Abnahmeordner nicht vorhanden oder überschneidet er sich mit einem geschützten Datenordner,
/// wird der Start verweigert.
/// </summary>
public static class Abnahmemodus
{
    /// <summary>Schalter mit Ordner: <c>--abnahme "C:\Einsatzklar-Abnahme"</c>.</summary>
    public const string Schalter = "--abnahme";

    /// <summary>Schalter für eine Abnahme mit einer Kopie statt des Mandantenordners.</summary>
    public const string KopieSchalter = "--abnahme-kopie";

    /// <summary>Kennzeichnung im Start- und Anzeigeprotokoll, damit niemand die Abnahme für einen Mandantenbetrieb hält.</summary>
    public const string Kennzeichnung = "ABNAHMEMODUS – keine Telefonie, keine externen Dienste";

    /// <summary>
    /// Without this flag CreateFile cannot open a directory, only a file.
    /// </summary>
    private const uint BackupSemantics = 0x02000000; // FILE_FLAG_BACKUP_SEMANTICS

    /// <summary>
    /// Öffnet einen Ordner, um seine Dateikennung (Datenträger + Fileindex) zu lesen. So lässt sich
    /// „derselbe Ordner“ auch über Junctions, Links und verschiedene Schreibweisen hinweg erkennen.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint zugriff, FileShare teilen,
        nint sicherheit, FileMode modus, uint flags, nint vorlage);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle handle, out DateiInfo info);

    // Layout, wie Windows es für GetFileInformationByHandle verlangt.
    [StructLayout(LayoutKind.Sequential)]
    private struct DateiInfo
    {
        /// <summary>
        /// Field order and types must match the Windows structure exactly. A shift here would
        /// corrupt VolumeSerialNumber and the file index read below.
        /// </summary>
        public uint FileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint NumberOfLinks;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    /// <summary>Der produktive Datenordner, der nie Grundlage der Abnahme sein darf.</summary>
    public static string ProduktiverDatenordner { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Einsatzklar");

    /// <summary>
    /// Wertet <c>--abnahme</c> aus. <c>null</c> = nicht aktiv. Ist der Schalter angegeben, wird der Ordner
    /// geprüft; ein fehlender oder ungültiger Ordner verweigert den Start.
    /// </summary>
    public static AbnahmeKonfiguration? AusArgumenten(
        IReadOnlyList<string> argumente,
        IEnumerable<string> geschuetzteOrdner)
    {
        // A missing switch means normal operation (null). A switch that is present always goes
        // through Pruefen, which sets Integrationstest to false.
        var ordner = Wert(argumente, Schalter);
        return ordner is null ? null : Pruefen(ordner, geschuetzteOrdner);
    }

    /// <summary>
    /// Wert eines Schalters; <c>null</c> wenn der Schalter fehlt. Folgt auf den Schalter kein Wert
    /// (<c>--abnahme --anderswas</c>), ist das ein Fehler. <b>Mehrfach angegeben</b>
    /// (<c>--integrationstest=x --integrationstest=y</c>) ist mehrdeutig und wird ebenfalls abgelehnt.
    /// </summary>
    public static string? Wert(IReadOnlyList<string> argumente, string schalter)
    {
        // Every match is counted, so a repeated switch throws even when both values are the same.
        string? wert = null;
        var treffer = 0;
        for (var i = 0; i < argumente.Count; i++)
        {
            var arg = argumente[i];
            // The match is case-insensitive and exact, so "--abnahme-kopie" neither equals
            // "--abnahme" nor starts with "--abnahme=".
            if (string.Equals(arg, schalter, StringComparison.OrdinalIgnoreCase))
            {
                treffer++;
                // If the next argument starts with "--", or there is none, the value becomes "".
                // The check below then rejects it, e.g. ["--abnahme", "--x"].
                wert = i + 1 < argumente.Count && !argumente[i + 1].StartsWith("--", StringComparison.Ordinal)
                    ? argumente[i + 1] : "";
            }
            else if (arg.StartsWith(schalter + "=", StringComparison.OrdinalIgnoreCase))
            {
                treffer++;
                // "--abnahme=C:\A" yields "C:\A"; "--abnahme=" yields "", which is rejected below.
                wert = arg[(schalter.Length + 1)..];
            }
        }

        if (treffer > 1)
            throw new AbnahmeKonfigurationException($"Der Schalter {schalter} ist mehrfach angegeben.");
        // A switch that is present is never returned empty or blank.
        if (treffer == 1 && string.IsNullOrWhiteSpace(wert))
            throw new AbnahmeKonfigurationException(
                $"Nach {schalter} fehlt der Ordner, z. B. {schalter} \"C:\\Einsatzklar-Abnahme\".");

        return wert;
    }

    /// <summary>
    /// Prüft den Ordner: angegeben, vollständiger Pfad, vorhanden und ohne Überschneidung mit einem
    /// geschützten Ordner.
    /// </summary>
    /// <returns>Der normalisierte Ordner.</returns>
    public static AbnahmeKonfiguration Pruefen(string ordner, IEnumerable<string> geschuetzteOrdner)
    {
        if (string.IsNullOrWhiteSpace(ordner))
            throw new AbnahmeKonfigurationException("Der Abnahmeordner fehlt.");
        if (!Path.IsPathFullyQualified(ordner))
            throw new AbnahmeKonfigurationException(
                $"Der Abnahmeordner muss als vollständiger Pfad angegeben werden (z. B. C:\\Einsatzklar-Abnahme), nicht „{ordner}“.");

        // The path is stored trimmed so Enthaelt can safely append a separator for its prefix
        // test.
        var voll = Path.TrimEndingDirectorySeparator(Path.GetFullPath(ordner));
        // The folder is not created here; a missing folder stops the start.
        if (!Directory.Exists(voll))
            throw new AbnahmeKonfigurationException($"Der Abnahmeordner {voll} existiert nicht. Bitte zuerst anlegen.");

        foreach (var geschuetzt in geschuetzteOrdner.Where(g => !string.IsNullOrWhiteSpace(g)))
        {
            var geschuetztVoll = Path.TrimEndingDirectorySeparator(Path.GetFullPath(geschuetzt));
            if (Ueberschneiden(voll, geschuetztVoll))
                throw new AbnahmeKonfigurationException(
                    $"Der Abnahmeordner {voll} ist der produktive Datenordner {geschuetzt}, liegt darin oder enthält ihn. " +
                    $"Bitte einen eigenen Ordner außerhalb verwenden, z. B. C:\\Einsatzklar-Abnahme.");
        }

        return new AbnahmeKonfiguration(voll, false);
    }

    /// <summary>
    /// Gleich oder ineinander, <b>in beide Richtungen</b>: zuerst als Textvergleich, unter Windows
    /// zusätzlich über die Dateikennung jedes Vorfahren.
    /// </summary>
    public static bool Ueberschneiden(string a, string b)
    {
        // The text comparison is checked first. It also works for paths that do not exist, where
        // no file identity can be read.
        if (Enthaelt(a, b) || Enthaelt(b, a)) return true;
        // Off Windows, only the text comparison decides.
        if (!OperatingSystem.IsWindows()) return false;

        // Each ancestor of one path, including the path itself, is compared by identity with the
        // other path. This catches nesting reached through a junction or a different spelling.
        return Vorfahren(a).Any(x => GleicheIdentitaet(x, b))
            || Vorfahren(b).Any(x => GleicheIdentitaet(x, a));
    }

    /// <summary>
    /// The appended separator stops "C:\Einsatzklar" from counting as containing "C:\Einsatzklar2".
    /// </summary>
    private static bool Enthaelt(string aussen, string innen) =>
        string.Equals(aussen, innen, StringComparison.OrdinalIgnoreCase)
        || innen.StartsWith(aussen + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ordner <paramref name="ordner"/> selbst und jeder Vorfahr bis zum Wurzelordner — als getrimmte
    /// vollständige Pfade, in der Schreibweise des Dateisystems.
    /// </summary>
    private static IEnumerable<string> Vorfahren(string ordner)
    {
        // Parent is null at the root, which ends the walk.
        for (var d = new DirectoryInfo(ordner); d is not null; d = d.Parent)
            yield return d.FullName;
    }

    /// <summary>
    /// Zwei Ordner sind <b>derselbe</b>, wenn das Dateisystem für beide dieselbe Kennung liefert —
    /// unabhängig von Schreibweise, Junction oder Link. Kann einer der beiden nicht ausgelesen werden,
    /// entscheidet allein der Textvergleich.
    /// </summary>
    private static bool GleicheIdentitaet(string a, string b)
    {
        var ka = Identitaet(a);
        var kb = Identitaet(b);
        // If either identity cannot be read, the result is false, so two missing folders never
        // count as the same.
        return ka is not null && kb is not null && ka == kb;
    }

    /// <summary>
    /// Die Kennung eines vorhandenen Ordners (Datenträger + Fileindex); <c>null</c>, wenn der Ordner fehlt
    /// oder nicht geöffnet werden kann.
    /// </summary>
    private static (uint, uint, uint)? Identitaet(string ordner)
    {
        if (!OperatingSystem.IsWindows() || !Directory.Exists(ordner)) return null;

        // Access 0 is enough to read metadata. The wide sharing flags let the open succeed while
        // other processes hold the folder.
        using var griff = CreateFile(ordner, zugriff: 0,
            teilen: FileShare.ReadWrite | FileShare.Delete,
            sicherheit: 0, FileMode.Open, BackupSemantics, vorlage: 0);
        try
        {
            if (griff.IsInvalid || !GetFileInformationByHandle(griff, out var info)) return null;
            // Volume serial number plus the 64-bit file index identifies the folder across
            // spellings and links.
            return (info.VolumeSerialNumber, info.FileIndexHigh, info.FileIndexLow);
        }
        finally
        {
            griff.Dispose();
        }
    }

    /// <summary>Leitet jede ausgehende HTTP-Verbindung auf einen nicht erreichbaren Proxy um.</summary>
    public static void AusgehendeVerbindungenSperren() =>
        HttpClient.DefaultProxy = new SperrProxy();

    /// <summary>Proxy, der jedes Ziel auf einen lokalen, nicht erreichbaren Port lenkt.</summary>
    public sealed class SperrProxy : IWebProxy
    {
        /// <summary>
        /// Loopback keeps every proxied request on the local machine.
        /// </summary>
        public static readonly Uri Ziel = new("http://127.0.0.1:9/");

        public ICredentials? Credentials { get; set; }

        /// <summary>
        /// The target is the same for every destination. Only the proxy address is returned.
        /// </summary>
        public Uri GetProxy(Uri destination) => Ziel;

        /// <summary>
        /// No host bypasses the proxy, so no request connects directly.
        /// </summary>
        public bool IsBypassed(Uri host) => false;
    }
}
