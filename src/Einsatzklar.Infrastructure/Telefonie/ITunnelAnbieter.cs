namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>Die Tunnelanbieter: wer den lokalen Rechner von außen erreichbar macht.
/// Es gibt zwei, „Dev Tunnel“ und „Cloudflare Tunnel“.
///
/// <para>Beide Anbieter werden gleich betrieben: ein Verbindungsprogramm, das den
/// lokalen Port nach außen tunnelt, und dieselbe Auswertung seiner Ausgabe.</para></summary>
public interface ITunnelAnbieter
{
    /// <summary>Die Bezeichnung für Protokoll und Oberfläche; samt Tunnelnamen, wenn
    /// einer gepflegt ist.</summary>
    string Bezeichnung { get; }

    /// <summary>Was bei der gepflegten Konfiguration nicht stimmt (Tunnelname ungültig,
    /// Token unlesbar, nichts eingetragen); null, wenn alles stimmt.</summary>
    (TunnelZustand Zustand, string Aktion)? Konfigurationsfehler { get; }

    /// <summary>Ob neben einem extern laufenden Dienst ein eigener Verbindungsprozess
    /// gestartet werden darf.</summary>
    bool ParallelBetrieb => false;

    /// <summary>Liefert eine Erklärung, wenn der Tunnel von außerhalb des Programms
    /// gehalten wird; null, wenn das Programm den Tunnel selbst startet.</summary>
    string? ExternerBetrieb();

    /// <summary>Der Pfad des Verbindungsprogramms, wenn es gefunden wurde.</summary>
    string? ProgrammSuchen();

    /// <summary>Der Text für die Oberfläche, wenn es fehlt.</summary>
    string ProgrammFehltText { get; }

    /// <summary>Die Argumente des Verbindungsprogramms.</summary>
    IReadOnlyList<string> Argumente { get; }

    /// <summary>Das Geheimnis geht über die Umgebung, nicht über die Kommandozeile.</summary>
    IReadOnlyDictionary<string, string> Umgebung { get; }

    /// <summary>Der Tunnel steht.</summary>
    bool IstBereit(string zeile);

    /// <summary>Die Anmeldung fehlt oder wurde abgelehnt.</summary>
    bool AnmeldungFehlt(string zeile);

    /// <summary>Der Text für die Oberfläche; nennt den Zugang und die Abhilfe.</summary>
    string AnmeldungFehltText { get; }
}

/// <summary>Der Anbieter „Dev Tunnel“ (devtunnel).</summary>
public sealed class DevTunnelAnbieter : ITunnelAnbieter
{
    /// <summary>
    /// Both regexes are applied to single output lines and ignore case. The word boundaries keep
    /// 401 and 403 from matching inside longer numbers, e.g. 14010. Any line that mentions login or
    /// sign-in counts as a missing sign-in.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Anmeldung = new(
        "(?i)(not logged in|log ?in|sign ?in|unauthori[sz]ed|\\b401\\b|forbidden|\\b403\\b" +
        "|token (has )?expired)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public DevTunnelAnbieter(string? name, Func<string?> programmSuchen)
    {
        // A blank name becomes null, so Konfigurationsfehler reports NichtEingerichtet instead of
        // Ungueltig. The name is trimmed before NameGueltig sees it.
        Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        _programmSuchen = programmSuchen;
    }

    /// <summary>Der eingetragene Dev-Tunnel-Name; null, wenn keiner gepflegt ist.</summary>
    public string? Name { get; }

    public string Bezeichnung => Name is null ? "Dev Tunnel" : $"Dev Tunnel „{Name}“";

    /// <summary>
    /// A missing name is checked first. Null here implies Name is set and passed NameGueltig.
    /// </summary>
    public (TunnelZustand Zustand, string Aktion)? Konfigurationsfehler =>
        Name is null
            ? (TunnelZustand.NichtEingerichtet,
               "Kein Cloudflare-Tunnel-Token und kein Dev-Tunnel-Name eingetragen (Zugangsdaten).")
            : TunnelVerbindung.NameGueltig(Name)
                ? null
                : (TunnelZustand.Ungueltig,
                   "Der eingetragene Dev-Tunnel-Name ist ungültig (nur Kleinbuchstaben, " +
                   "Ziffern, Bindestrich und ggf. „.region“).");

    /// <summary>
    /// The program always starts devtunnel itself. Nothing outside it is ever taken to hold this
    /// tunnel.
    /// </summary>
    public string? ExternerBetrieb() => null;

    public string? ProgrammSuchen() => _programmSuchen();

    public string ProgrammFehltText =>
        "Das Programm devtunnel.exe wurde nicht gefunden. Bitte die Dev-Tunnels-Befehlszeile " +
        "installieren (siehe Hilfe, Kapitel 6).";

    /// <summary>
    /// Expects a configured Name, which a null Konfigurationsfehler guarantees. With Name null the
    /// second entry would be null.
    /// </summary>
    public IReadOnlyList<string> Argumente => ["host", Name];

    /// <summary>
    /// devtunnel needs no secret in the environment. This one empty dictionary is shared by all
    /// reads.
    /// </summary>
    public IReadOnlyDictionary<string, string> Umgebung { get; } = new Dictionary<string, string>();

    /// <summary>
    /// Readiness is a substring test on one line. One matching line is enough.
    /// </summary>
    public bool IstBereit(string zeile)
        => zeile.Contains("Ready to accept connections", StringComparison.OrdinalIgnoreCase);

    public bool AnmeldungFehlt(string zeile) => Anmeldung.IsMatch(zeile);

    public string AnmeldungFehltText =>
        "Die Anmeldung bei Microsoft Dev Tunnels fehlt oder ist abgelaufen. Das betrifft " +
        "nicht die Twilio-, Azure- oder Claude-Zugänge. Bitte einmal „devtunnel user login“ " +
        "ausführen (siehe Hilfe) und dann „Neu verbinden“ wählen.";

    private Func<string?> _programmSuchen;
}

/// <summary>Der Anbieter „Cloudflare Tunnel“ (cloudflared).
///
/// <para>Das Token ist ein Geheimnis und wird als Prozessumgebung übergeben ("TUNNEL_TOKEN"),
/// nicht in der Kommandozeile.
///
/// Läuft bereits der Windows-Dienst von cloudflared, gehört der Tunnel diesem Dienst;
/// Einsatzklar startet dann keinen eigenen zweiten Connector und beendet den Dienst
/// nicht, es sei denn, der Parallelbetrieb ist ausdrücklich eingestellt.
/// </para></summary>
public sealed class CloudflareAnbieter : ITunnelAnbieter
{
    /// <summary>Der Dateiname des Verbindungsprogramms.</summary>
    public const string ProgrammName = "cloudflared.exe";
    /// <summary>Die Umgebungsvariable, über die cloudflared das Token liest.</summary>
    public const string TokenVariable = "TUNNEL_TOKEN";

    /// <summary>Der Text, an dem sich eine bestehende Verbindung erkennt.</summary>
    public const string BereitText = "Registered tunnel connection";

    /// <summary>Das vom Benutzer eingetragene Cloudflare-Tunnel-Token.</summary>
    private readonly string? _token;

    public CloudflareAnbieter(string? token, Func<string?> programmSuchen, Func<bool> dienstLaeuft,
        bool parallelZumDienst = false)
    {
        _programmSuchen = programmSuchen;
        _dienstLaeuft = dienstLaeuft;
        _parallelBetrieb = parallelZumDienst;
        // TunnelId is taken from the untrimmed token. TokenTunnelId trims on its own, so the
        // result equals using _token.
        _token = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        TunnelId = TokenTunnelId(token);
    }

    /// <summary>Die Tunnelkennung aus dem eingetragenen Token; null, wenn nichts
    /// eingetragen oder das Token nicht lesbar ist.</summary>
    public Guid? TunnelId { get; }

    public string Bezeichnung => "Cloudflare Tunnel";

    /// <summary>
    /// A missing token is reported before an unreadable one. Null means a token is present and its
    /// tunnel id could be read.
    /// </summary>
    public (TunnelZustand Zustand, string Aktion)? Konfigurationsfehler =>
        _token is null
            ? (TunnelZustand.NichtEingerichtet,
               "Kein Cloudflare-Tunnel-Token eingetragen (Zugangsdaten) und kein laufender " +
               "Cloudflare-Dienst gefunden.")
            : TunnelId is not null
                ? null
                : (TunnelZustand.Ungueltig,
                   "Das eingetragene Cloudflare-Tunnel-Token ist nicht lesbar. Bitte das " +
                   "Token aus dem Cloudflare-Dashboard neu kopieren.");

    /// <summary>Ob neben dem laufenden cloudflared-Dienst ein eigener Connector
    /// gestartet werden darf; kommt aus der Einstellung „ParallelZumDienst“.</summary>
    public bool ParallelBetrieb => _parallelBetrieb;

    /// <summary>
    /// With parallel operation on, _dienstLaeuft is never called because of the short-circuit. Only
    /// a running service with parallel operation off yields the explanation.
    /// </summary>
    public string? ExternerBetrieb()
        => _parallelBetrieb || !_dienstLaeuft()
            ? null
            : "Der Windows-Dienst von cloudflared hält die Verbindung (extern verwaltet). " +
              "Einsatzklar startet keinen zweiten Connector und beendet den Dienst nicht.";

    public string? ProgrammSuchen() => _programmSuchen();

    public string ProgrammFehltText =>
        "Das Programm cloudflared.exe wurde nicht gefunden. Bitte cloudflared installieren " +
        "(siehe Hilfe, Kapitel 6).";

    /// <summary>„--no-autoupdate“ verhindert, dass cloudflared sich selbst ersetzt.</summary>
    public IReadOnlyList<string> Argumente => ["tunnel", "--no-autoupdate", "run"];

    /// <summary>Das Token kommt nicht in die Kommandozeile; cloudflared liest es beim
    /// Prozessstart aus der Umgebungsvariablen.</summary>
    public IReadOnlyDictionary<string, string> Umgebung
        => new Dictionary<string, string> { [TokenVariable] = _token ?? "" };

    public bool IstBereit(string zeile) => zeile.Contains(BereitText, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Uses this class's own pattern further down, not the Dev Tunnel one.
    /// </summary>
    public bool AnmeldungFehlt(string zeile) => Anmeldung.IsMatch(zeile);

    public string AnmeldungFehltText =>
        "Cloudflare hat das Tunnel-Token abgelehnt. Das betrifft nicht die Twilio-, Azure- " +
        "oder Claude-Zugänge. Bitte das Token im Cloudflare-Dashboard prüfen, unter " +
        "Zugangsdaten neu eintragen und Einsatzklar neu starten.";

    /// <summary>Die Tunnelkennung aus einem eingetragenen Token; das Token ist base64
    /// kodiertes JSON mit den Feldern a (Konto), s (Tunnelschlüssel) und t (Kennung).
    /// Geliefert wird nur die Kennung, nie das Token selbst.</summary>
    public static Guid? TokenTunnelId(string? token)
    {
        // A null or blank token returns null without going through the exception path.
        if (string.IsNullOrWhiteSpace(token))
            return null;
        // Only format, JSON and argument errors turn into null. Any other exception propagates.
        try
        {
            // Maps the URL-safe base64 alphabet to the standard one, so tokens in either form
            // decode.
            var base64 = token.Trim().Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four. Length 10 gives (4 - 2) % 4 = 2 '='; length 12 gives 0;
            // length 9 gives 3 '=', which fails to decode and returns null.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            var json = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
            using var dokument = System.Text.Json.JsonDocument.Parse(json);
            var wurzel = dokument.RootElement;
            // An array or scalar root yields null instead of throwing on TryGetProperty.
            if (wurzel.ValueKind != System.Text.Json.JsonValueKind.Object) return null;
            // "a" and "s" must be non-blank strings even though only "t" is returned. A token
            // missing either one counts as unreadable.
            if (!wurzel.TryGetProperty("a", out var konto)
                || konto.ValueKind != System.Text.Json.JsonValueKind.String
                || string.IsNullOrWhiteSpace(konto.GetString())) return null;
            if (!wurzel.TryGetProperty("s", out var schluessel)
                || schluessel.ValueKind != System.Text.Json.JsonValueKind.String
                || string.IsNullOrWhiteSpace(schluessel.GetString())) return null;
            if (!wurzel.TryGetProperty("t", out var kennung)
                || kennung.ValueKind != System.Text.Json.JsonValueKind.String)
                return null;
            // Guid.TryParse accepts the usual forms (hyphens, none, braces). Anything else gives
            // null.
            return Guid.TryParse(kennung.GetString(), out var guid) ? guid : null;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException
                                  or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Wo cloudflared.exe zu finden ist: ein eingetragener Pfad wird nur
    /// geprüft, nicht durch Suchen ersetzt; sonst werden die Ordner aus PATH und je
    /// Programmordner der Unterordner „cloudflared“ durchsucht.</summary>
    public static string? ProgrammFinden(
        string? eingetragen, string? path, IEnumerable<string> programmOrdner,
        Func<string, bool> existiert)
    {
        // An entered path is final: if it fails a check, the result is null and no search follows.
        if (!string.IsNullOrWhiteSpace(eingetragen))
        {
            // Spaces are trimmed before quotes, so "  \"C:\\cf\\cloudflared.exe\" " works. Spaces
            // inside the quotes stay.
            var pfad = eingetragen.Trim().Trim('"');
            // The path must be absolute, name exactly cloudflared.exe (any case) and exist.
            return System.IO.Path.IsPathFullyQualified(pfad)
                && string.Equals(System.IO.Path.GetFileName(pfad), ProgrammName,
                    StringComparison.OrdinalIgnoreCase)
                && existiert(pfad)
                ? pfad
                : null;
        }
        // PATH entries come first, then each program folder's "cloudflared" subfolder. The first
        // hit wins. Empty PATH entries are dropped and the rest trimmed.
        var bekannt = (path ?? "")
            .Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries)
            .Concat(programmOrdner.Select(o => System.IO.Path.Combine(o, "cloudflared")));
        foreach (var ordner in bekannt)
        {
            // Relative entries such as "." are skipped, so the result never depends on the current
            // directory.
            if (!System.IO.Path.IsPathFullyQualified(ordner)) continue;
            var datei = System.IO.Path.Combine(ordner, ProgrammName);
            if (existiert(datei)) return datei;
        }
        return null;
    }

    /// <summary>cloudflared läuft als Windows-Dienst, wenn der Dienst mit dem angegebenen
    /// Namen eingerichtet ist und ein Prozess namens cloudflared in Sitzung 0 läuft;
    /// ohne Windows nie.</summary>
    public static bool DienstLaeuft(string dienstName)
    {
        if (!OperatingSystem.IsWindows())
            return false;
        // The key's existence counts as "installed". It is disposed at once, and its contents are
        // not read.
        using (var schluessel = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\" + dienstName, writable: false))
        {
            if (schluessel is null)
                return false;
        }
        var laeuftAlsDienst = false;
        // Any single cloudflared process in session 0 is enough. Each Process object is disposed.
        foreach (var prozess in System.Diagnostics.Process.GetProcessesByName("cloudflared"))
        {
            using (prozess)
            {
                try
                {
                    // Sitzung 0: ein Hintergrunddienst, nicht ein in der Benutzersitzung
                    // gestarteter Prozess.
                    laeuftAlsDienst |= prozess.SessionId == 0;
                }
                catch (InvalidOperationException)
                {
                    // Der Prozess ist schon beendet; nicht berücksichtigen.
                }
            }
        }
        return laeuftAlsDienst;
    }

    /// <summary>
    /// "token.*invalid" only matches within one line, since IstBereit and AnmeldungFehlt get lines.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Anmeldung = new(
        "(?i)(unauthori[sz]ed|not valid|invalid (tunnel )?token|token.*invalid" +
        "|failed to (parse|unmarshal|decode)|\\b401\\b|\\b403\\b)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private Func<string?> _programmSuchen;
    private Func<bool> _dienstLaeuft;
    private bool _parallelBetrieb;
}
