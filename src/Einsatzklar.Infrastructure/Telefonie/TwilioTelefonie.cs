/*
 * Connects Twilio phone calls to the app through a local ASP.NET Core server. The call webhook
 * answers with TwiML that points the call's media stream at this server's WebSocket endpoint, and
 * each stream that passes its checks is passed to AnrufBegonnen subscribers as a TelefonAnruf. The
 * webhook issues a random one-time token, stored only under its SHA-256 hash together with call
 * id, account and expiry. The WebSocket side redeems that token and compares call id and account
 * from the start event before the call counts as active in _aktiv, which gates forwarding,
 * announcements and hang-up over the REST client. When a test guard is injected, stricter test
 * handlers replace the normal ones and the guard decides admission and token redemption.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Einsatzklar.Core.Abstractions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Twilio;
using Twilio.Clients;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Security;
using Twilio.Types;
using Twilio.TwiML;
using Connect = Twilio.TwiML.Voice.Connect;
using Say = Twilio.TwiML.Voice.Say;
using Stream = Twilio.TwiML.Voice.Stream;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Anschlüsse über Twilio.
///
/// Anrufe laufen über einen Media Stream (WebSocket), den der eigene Webserver annimmt.
/// Er muss über Twilio:OeffentlicheUrl von außen erreichbar sein.
/// </summary>
public sealed class TwilioTelefonie : ITelephony, IHostedService, IStromSteuerung, IAsyncDisposable
{
    /// <summary>
    /// Raised inline in the media handler, once per stream that passed every check, after the call
    /// was marked active, so handlers can forward or hang up right away.
    /// </summary>
    public event Action<TelefonAnruf>? AnrufBegonnen;

    public const string AnrufPfad = "/twilio/anruf";
    public const string MedienPfad = "/twilio/medien";
    public const string StatusPfad = "/twilio/status";
    /// <summary>
    /// Fixed body of the status endpoint; VerbindungPruefenAsync compares the trimmed response with
    /// it to tell this app apart from any other server answering at the public address.
    /// </summary>
    private const string StatusAntwort = "einsatzklar-ok";

    /// <summary>Größte angenommene Nachricht im Media Stream; Twilio-Nachrichten sind weit kleiner.</summary>
    private const int MaxNachrichtBytes = 64 * 1024;

    /// <summary>
    /// Wie lange ein zugelassener Anruf Zeit hat, sich mit dem Token am Media Stream zu melden.
    /// </summary>
    public static readonly TimeSpan TokenGueltigkeit = TimeSpan.FromSeconds(60);

    /// <summary>
    /// "AC" followed by exactly 32 lowercase hex digits; \A and \z anchor the whole string, so
    /// unlike $ a trailing newline does not match.
    /// </summary>
    private static readonly Regex KontoFormat = new(@"\AAC[0-9a-f]{32}\z", RegexOptions.CultureInvariant);

    private readonly TwilioOptionen _optionen;
    private readonly ILogger<TwilioTelefonie> _logger;
    private readonly ITwilioTestschutz? _testschutz;
    /// <summary>
    /// Key is the hex SHA-256 of an issued token, value its binding; an entry leaves when a media
    /// stream redeems it (TryRemove makes each token single-use) or when a later webhook prunes it
    /// as expired.
    /// </summary>
    private readonly ConcurrentDictionary<string, Bindung> _erwartet = new(StringComparer.Ordinal);
    /// <summary>
    /// Call ids with a running media stream; only the keys matter, the byte value is a placeholder
    /// for a set.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _aktiv = new(StringComparer.Ordinal);
    /// <summary>
    /// Test mode only: call id mapped to the time the webhook admitted it; TryAdd keeps the first
    /// time if a call id repeats, and entries are never removed here.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _zugelassen = new(StringComparer.Ordinal);
    /// <summary>
    /// Test mode only: call id mapped to the source that cancels that stream's receive loop;
    /// present only while the stream runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _trennung = new(StringComparer.Ordinal);
    private TwilioRestClient? _client;
    /// <summary>
    /// Stays null when the server never started or its port was busy; StopAsync, DisposeAsync and
    /// VerbindungPruefenAsync test for this.
    /// </summary>
    private WebApplication? _server;

    /// <summary>Tokens, die ein Anruf noch lösen kann. Für Tests.</summary>
    internal int OffeneTokens => _erwartet.Count;

    /// <summary>Uhr. Für Tests.</summary>
    internal Func<DateTimeOffset> Uhr { get; set; } = () => DateTimeOffset.UtcNow;

    public TwilioTelefonie(IOptions<TwilioOptionen> optionen, ILogger<TwilioTelefonie> logger, ITwilioTestschutz? testschutz = null)
    {
        // Options are read once here; later configuration changes are not seen.
        _optionen = optionen.Value;
        _logger = logger;
        // Null in normal operation; a non-null guard switches StartAsync to the test handlers and
        // the guard's port.
        _testschutz = testschutz;
    }

    /// <summary>
    /// True only when all four required settings are non-blank, i.e. when Hinweis found nothing
    /// missing.
    /// </summary>
    public bool IstKonfiguriert => Hinweis == null;

    public string? Hinweis
    {
        get
        {
            // Collects the setting names that are blank; with only the auth token missing the
            // result is "Es fehlt: Twilio:AuthToken.".
            List<string> fehlend = [];
            if (string.IsNullOrWhiteSpace(_optionen.AccountSid)) fehlend.Add("Twilio:AccountSid");
            if (string.IsNullOrWhiteSpace(_optionen.AuthToken)) fehlend.Add("Twilio:AuthToken");
            if (string.IsNullOrWhiteSpace(_optionen.Rufnummer)) fehlend.Add("Twilio:Rufnummer");
            if (string.IsNullOrWhiteSpace(_optionen.OeffentlicheUrl)) fehlend.Add("Twilio:OeffentlicheUrl");
            return fehlend.Count == 0 ? null : "Es fehlt: " + string.Join(", ", fehlend) + ".";
        }
    }

    /// <summary>Warum der Webserver nicht läuft, wenn er hätte laufen sollen (z. B. Port belegt).</summary>
    public string? Stoerung { get; private set; }

    /// <summary>
    /// A blank value counts as not set, so callers only need to test for null.
    /// </summary>
    public string? TestZielnummer => string.IsNullOrWhiteSpace(_optionen.TestZielnummer) ? null : _optionen.TestZielnummer;

    /// <summary>
    /// Trailing slashes are cut so that appending a path such as AnrufPfad gives a single slash
    /// instead of "//twilio/anruf".
    /// </summary>
    public string? OeffentlicheUrl => _optionen.OeffentlicheUrl?.TrimEnd('/');

    /// <summary>
    /// Created on first use with the configured credentials and reused for every REST call
    /// afterwards.
    /// </summary>
    private TwilioRestClient Client =>
        _client ??= new TwilioRestClient(_optionen.AccountSid, _optionen.AuthToken);

    // ---------------------------------------------------------------- Webserver & Webhooks

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Without full configuration no server runs at all; the app stays usable and Hinweis
        // explains why.
        if (!IstKonfiguriert)
        {
            _logger.LogInformation("Telefonie nicht aktiv. {Hinweis}", Hinweis);
            return;
        }

        // A non-null reason from the guard means the test setup is refused; the reason is kept in
        // Stoerung for display.
        var grund = _testschutz?.StartVerweigert(_optionen);
        if (grund != null)
        {
            // Der Testschutz verweigert den Start: es läuft gar kein Webserver.
            Stoerung = grund;
            _logger.LogWarning("INTEGRATIONSTEST: Webserver nicht gestartet ({Grund})", grund);
            return;
        }

        var builder = WebApplication.CreateSlimBuilder();
        // Binds to localhost only, so the public URL must be a tunnel forwarding to this port; the
        // guard's port wins over LokalerPort in test mode.
        builder.WebHost.UseUrls($"http://localhost:{_testschutz?.Port ?? _optionen.LokalerPort}");
        // The embedded server's own log output is dropped; this class logs through its injected
        // logger instead.
        builder.Logging.ClearProviders();
        _server = builder.Build();

        // Media Streams laufen über WebSockets.
        _server.UseWebSockets();

        if (_testschutz != null)
        {
            _server.MapPost(AnrufPfad, (Delegate)TestAnrufWebhookAsync);
            _server.Map(MedienPfad, TestMedienStromAsync);
        }
        else
        {
            _server.MapPost(AnrufPfad, (Delegate)AnrufWebhookAsync);
            _server.Map(MedienPfad, MedienStromAsync);
        }
        // The status endpoint needs no signature and only returns the fixed text used by the
        // reachability check.
        _server.MapGet(StatusPfad, () => Results.Text(StatusAntwort));

        try
        {
            // Only an address-in-use failure is caught below; any other start error propagates to
            // the host.
            await _server.StartAsync(cancellationToken);
        }
        catch (IOException ex) when (ex.InnerException is Microsoft.AspNetCore.Connections.AddressInUseException)
        {
            // Port belegt: die App bleibt ohne Telefonie bedienbar.
            Stoerung = $"Port {_optionen.LokalerPort} ist von einem anderen Programm belegt. " +
                       "Bitte dieses Programm beenden und Einsatzklar neu starten.";
            _logger.LogWarning("Telefonie nicht verfügbar: Port {Port} ist belegt", _optionen.LokalerPort);
            // The half-built server is disposed and cleared so later checks see it as not running.
            await _server.DisposeAsync();
            _server = null;
            return;
        }

        _logger.LogInformation("Telefonie bereit auf Port {Port}, öffentlich über {Url}",
            _optionen.LokalerPort, OeffentlicheUrl);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_server != null) await _server.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        if (_server != null) await _server.DisposeAsync().ConfigureAwait(false);
    }

    private async Task<IResult> AnrufWebhookAsync(HttpContext kontext)
    {
        var formular = await kontext.Request.ReadFormAsync();
        // StringValues.ToString joins a repeated field with commas, and the signature is checked
        // over those joined values.
        var felder = formular.ToDictionary(f => f.Key, f => f.Value.ToString());

        // Nur die öffentliche Adresse zählt, über die der Dienst uns erreicht.
        if (_optionen.SignaturPruefen)
        {
            // Twilio signs the URL it called, so the public base replaces the local host while
            // path and query come from the request.
            var adresse = OeffentlicheUrl + kontext.Request.Path + kontext.Request.QueryString;
            var signatur = kontext.Request.Headers["X-Twilio-Signature"].ToString();
            if (!SignaturGueltig(_optionen.AuthToken, adresse, felder, signatur))
            {
                _logger.LogWarning("Anfrage mit ungültiger Twilio-Signatur abgelehnt");
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
        }

        // CallSid and AccountSid must occur exactly once; a missing or repeated field yields null
        // and the call is rejected.
        var callSid = formular["CallSid"].Count == 1 ? formular["CallSid"][0] : null;
        var accountSid = formular["AccountSid"].Count == 1 ? formular["AccountSid"][0] : null;
        // A rejected call gets reject TwiML with status 200 rather than 403, so Twilio declines
        // the call; account comparison runs in fixed time.
        if (string.IsNullOrEmpty(callSid)
            || accountSid is null || !KontoFormat.IsMatch(accountSid)
            || string.IsNullOrEmpty(_optionen.AccountSid)
            || !Gleich(accountSid, _optionen.AccountSid))
        {
            _logger.LogWarning("Anruf ohne eindeutige Anruf-ID oder ohne gültiges, eigenes Konto abgelehnt");
            return Results.Content(RejectTwiml(), "text/xml");
        }

        // A Direction starting with "outbound" marks the call placed by TestanrufStartenAsync;
        // then the dialled party is in To, otherwise the caller is in From.
        var ausgehend = felder.GetValueOrDefault("Direction", "").StartsWith("outbound", StringComparison.OrdinalIgnoreCase);
        var rufnummer = ausgehend ? felder.GetValueOrDefault("To") : felder.GetValueOrDefault("From");

        // Expired tokens are pruned only here, once per webhook, so the dictionary stays small
        // without a timer.
        AbgelaufeneEntfernen();

        // Die Kontonummer ist kein Geheimnis: das Geheimnis liegt im Token, nicht im CallSid.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // 16 random bytes give a 32-character hex token; only its hash is stored, paired with the
        // call and a 60-second deadline.
        _erwartet[TokenSchluessel(token)] = new Bindung(
            callSid,
            accountSid,
            string.IsNullOrWhiteSpace(rufnummer) ? null : rufnummer,
            ausgehend ? AnrufRichtung.Ausgehend : AnrufRichtung.Eingehend,
            Uhr() + TokenGueltigkeit);

        _logger.LogInformation("Anruf gemeldet ({Richtung}), Media Stream wird verbunden",
            ausgehend ? "Testanruf" : "eingehend");
        // Only the authority of the public URL is kept, so a path in OeffentlicheUrl is dropped;
        // OeffentlicheUrl is non-null because this handler is only mapped once configuration is
        // complete.
        return Results.Content(StreamTwiml("wss://" + new Uri(OeffentlicheUrl!).Authority + MedienPfad, token),
            "text/xml");
    }

    /// <summary>
    /// Verbindet die Leitung mit dem Media Stream und gibt das Token als Parameter mit.
    /// </summary>
    public static string StreamTwiml(string wssUrl, string token)
    {
        // The token goes along as a custom stream parameter, which MedienStromAsync reads back
        // from the start event's parameters.
        var stream = new Stream(url: wssUrl);
        stream.Parameter("token", token);
        var connect = new Connect();
        connect.Append(stream);
        return new VoiceResponse().Append(connect).ToString();
    }

    /// <summary>Prüft den Unterschriftswert gegen den geheimen Schlüssel und die wirkliche Adresse.</summary>
    public static bool SignaturGueltig(string authToken, string url, IDictionary<string, string> felder, string signatur)
        => !string.IsNullOrEmpty(signatur) && new RequestValidator(authToken).Validate(url, felder, signatur);

    /// <summary>
    /// Der Twilio-Medienstrom. Wird nur angenommen, wenn Token, Anruf-ID und Konto aus dem
    /// <c>start</c>-Ereignis zu einer am Webhook ausgestellten Bindung passen.
    /// </summary>
    private async Task MedienStromAsync(HttpContext kontext)
    {
        // Plain HTTP requests to the media path get 400 and no socket.
        if (!kontext.WebSockets.IsWebSocketRequest)
        {
            kontext.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await kontext.WebSockets.AcceptWebSocketAsync();
        // Outgoing text from the stream object is sent as a single complete UTF-8 text frame.
        var strom = new TwilioMedienStrom((text, ct) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct));

        // Das Konto im Start-Ereignis ist die zweite Bindung: ein Token allein genügt nicht.
        string? kontoImStart = null;
        // The receive loop starts before waiting for the start event, because that loop is what
        // delivers it; ??= keeps the first non-null result, so the account comes from the first
        // start message ("" if it lacked one).
        var empfangen = EmpfangenAsync(socket, strom, kontext.RequestAborted, nachricht => kontoImStart ??= KontoAusStart(nachricht));
        try
        {
            // Ten seconds to deliver the start event; on timeout the TimeoutException is caught
            // below.
            var start = await strom.Gestartet.WaitAsync(TimeSpan.FromSeconds(10));
            // TryRemove consumes the token even if a later check fails, so a rejected stream
            // cannot retry with it.
            if (!start.Parameter.TryGetValue("token", out var token)
                || !_erwartet.TryRemove(TokenSchluessel(token), out var bindung))
            {
                _logger.LogWarning("Media Stream ohne gültiges Token abgelehnt");
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unbekannter Anruf", CancellationToken.None);
                return;
            }
            // A missing account becomes "", which cannot equal a stored account because stored
            // ones matched KontoFormat; all three checks must pass.
            if (Uhr() > bindung.Ablauf || !Gleich(start.CallSid, bindung.CallSid) || !Gleich(kontoImStart ?? "", bindung.AccountSid))
            {
                _logger.LogWarning("Media Stream mit abgelaufener oder fremder Bindung abgelehnt");
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unbekannter Anruf", CancellationToken.None);
                return;
            }

            // The call is marked active before subscribers run so their forwarding or hang-up
            // calls pass Gebunden.
            Aktivieren(bindung.CallSid, strom.Beendet);
            AnrufBegonnen?.Invoke(new TelefonAnruf(
                bindung.CallSid, bindung.Rufnummer, bindung.Richtung, strom, strom, strom.Beendet));
        }
        catch (Exception ex) when (ex is TimeoutException or TaskCanceledException)
        {
            // Returning leaves the using declaration, which disposes the socket.
            _logger.LogWarning("Media Stream ohne Start-Ereignis beendet");
            return;
        }

        // Awaiting the receive loop keeps the request, and so the socket, open for the whole call.
        await empfangen;
    }

    public static string RejectTwiml() => new VoiceResponse().Reject().ToString();

    // ---------------------------------------------------------------- Testanruf-Modus (INTEGRATIONSTEST.md)

    /// <summary>
    /// Nimmt im Integrationstestmodus einen Anruf nur an, wenn Struktur und Signatur stimmen und
    /// der Testschutz ihn zulässt. Jeder andere Anruf wird abgewiesen.
    /// </summary>
    private async Task<IResult> TestAnrufWebhookAsync(HttpContext kontext)
    {
        var schutz = _testschutz!;
        // The test webhook demands form content, no query string and at most one signature header
        // before reading anything.
        if (!kontext.Request.HasFormContentType || kontext.Request.QueryString.HasValue
            || kontext.Request.Headers["X-Twilio-Signature"].Count > 1)
        {
            _logger.LogWarning("INTEGRATIONSTEST: Anfrage mit unerwarteter Struktur abgelehnt");
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        var formular = await kontext.Request.ReadFormAsync();
        // Every field must carry exactly one value and a non-empty key, so the signed values are
        // unambiguous.
        if (formular.Any(f => f.Value.Count != 1 || string.IsNullOrEmpty(f.Key)))
        {
            _logger.LogWarning("INTEGRATIONSTEST: Anfrage mit mehrdeutigen Feldern abgelehnt");
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }
        var felder = formular.ToDictionary(f => f.Key, f => f.Value.ToString(), StringComparer.Ordinal);

        // Nur die konfigurierte Basisadresse zählt, nicht die Adresse der Anfrage.
        var signatur = kontext.Request.Headers["X-Twilio-Signature"].ToString();
        // The signed URL is built from the guard's base address and the fixed path, ignoring
        // whatever host or path the request used.
        if (!SignaturGueltig(_optionen.AuthToken, schutz.BasisUrl + AnrufPfad, felder, signatur))
        {
            _logger.LogWarning("Anfrage mit ungültiger Twilio-Signatur abgelehnt");
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        }

        var entscheidung = schutz.Pruefen(felder);
        if (!entscheidung.Zugelassen)
        {
            _logger.LogWarning("INTEGRATIONSTEST: Anruf abgelehnt ({Grund})", entscheidung.Grund);
            return Results.Content(RejectTwiml(), "text/xml");
        }

        // Tokens in test mode come from the guard, which also redeems them later; the admitted
        // decision is expected to carry a CallSid.
        var token = schutz.TokenAusstellen(entscheidung);
        _zugelassen.TryAdd(entscheidung.CallSid!, Uhr());
        _logger.LogInformation("INTEGRATIONSTEST: Anruf zugelassen, Media Stream wird verbunden");
        return Results.Content(
            TestStreamTwiml("wss://" + new Uri(schutz.BasisUrl).Authority + MedienPfad, token),
            "text/xml");
    }

    /// <summary>
    /// Wie <see cref="StreamTwiml"/>, legt aber auf, sobald der Strom endet.
    /// </summary>
    public static string TestStreamTwiml(string wssUrl, string token)
    {
        var stream = new Stream(url: wssUrl);
        stream.Parameter("token", token);
        var connect = new Connect();
        connect.Append(stream);
        // Hangup follows Connect, so when the stream ends the call moves on to the next
        // instruction and hangs up.
        return new VoiceResponse().Append(connect).Hangup().ToString();
    }

    /// <summary>Wann der Anruf am Webhook zugelassen wurde.</summary>
    public DateTimeOffset? ZugelassenUm(string anrufId)
        => _zugelassen.TryGetValue(anrufId, out var wann) ? wann : null;

    /// <summary>Unterbricht den Anruf dieser Anruf-ID von <em>unserer</em> Seite; andere nicht.</summary>
    public bool LokalTrennen(string anrufId)
    {
        // False when no test stream is registered for this id, or when its source was already
        // disposed because the stream ended between lookup and Cancel.
        if (!_trennung.TryGetValue(anrufId, out var trennen)) return false;
        try { trennen.Cancel(); return true; }
        catch (ObjectDisposedException) { return false; }
    }

    private async Task TestMedienStromAsync(HttpContext kontext)
    {
        if (!kontext.WebSockets.IsWebSocketRequest)
        {
            kontext.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await kontext.WebSockets.AcceptWebSocketAsync();
        var strom = new TwilioMedienStrom((text, ct) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct));

        string? kontoImStart = null;
        // Linked to the request abort, so the receive loop stops either when the client drops or
        // when LokalTrennen cancels it.
        using var trennen = CancellationTokenSource.CreateLinkedTokenSource(kontext.RequestAborted);
        var empfangen = EmpfangenAsync(socket, strom, trennen.Token, nachricht => kontoImStart ??= KontoAusStart(nachricht));

        TestEntscheidung? entscheidung;
        try
        {
            var start = await strom.Gestartet.WaitAsync(TimeSpan.FromSeconds(10));
            // Without a captured account or token the stream is refused; otherwise the guard
            // checks token, call id and account together.
            entscheidung = start.Parameter.TryGetValue("token", out var token) && kontoImStart != null
                ? _testschutz!.TokenEinloesen(token, start.CallSid, kontoImStart)
                : null;
        }
        catch (Exception ex) when (ex is TimeoutException or TaskCanceledException)
        {
            _logger.LogWarning("INTEGRATIONSTEST: Media Stream ohne Start-Ereignis beendet");
            return;
        }

        if (entscheidung == null)
        {
            _logger.LogWarning("INTEGRATIONSTEST: Media Stream ohne gültige Bindung abgelehnt");
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "Unbekannter Anruf", CancellationToken.None);
            return;
        }

        var callSid = entscheidung.CallSid!;
        // Registered only after redemption succeeded, so LokalTrennen can reach only admitted
        // streams.
        _trennung[callSid] = trennen;
        try
        {
            Aktivieren(callSid, strom.Beendet);
            AnrufBegonnen?.Invoke(new TelefonAnruf(
                callSid, entscheidung.Anrufer, AnrufRichtung.Eingehend, strom, strom, strom.Beendet));
            await empfangen;
        }
        finally
        {
            // The key-value overload removes the entry only while it still maps to this source,
            // leaving a newer stream under the same call id untouched; afterwards a locally
            // cancelled, still-open socket is aborted.
            _trennung.TryRemove(new KeyValuePair<string, CancellationTokenSource>(callSid, trennen));
            // Nur nach lokalem Trennen brechen wir die noch offene Verbindung selbst ab.
            if (trennen.IsCancellationRequested && socket.State is not (WebSocketState.Closed or WebSocketState.Aborted))
                socket.Abort();
        }
    }

    /// <summary>Fingerabdruck des Tokens als Schlüssel.</summary>
    private static string TokenSchluessel(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Compares UTF-8 bytes in fixed time; strings of different byte length return false at once,
    /// equal lengths take the same time wherever they differ.
    /// </summary>
    private static bool Gleich(string a, string b)
        => CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>Abgelaufene Tokens entfernen.</summary>
    private void AbgelaufeneEntfernen()
    {
        var jetzt = Uhr();
        // ConcurrentDictionary allows removal during enumeration, so pruning needs no snapshot.
        foreach (var (schluessel, bindung) in _erwartet)
            if (bindung.Ablauf < jetzt) _erwartet.TryRemove(schluessel, out _);
    }

    /// <summary>Merkt den Anruf als laufend, bis sein Strom endet.</summary>
    private void Aktivieren(string callSid, Task beendet)
    {
        _aktiv[callSid] = 0;
        // The continuation removes the entry when the stream task finishes, however it finishes.
        beendet.ContinueWith(_ => _aktiv.TryRemove(callSid, out byte _), TaskScheduler.Default);
    }

    private bool Gebunden(string anrufId, string aktion)
    {
        if (_aktiv.ContainsKey(anrufId)) return true;
        // Only the action name is logged, not the call id.
        _logger.LogWarning("{Aktion} für keinen gebundenen, laufenden Anruf verweigert", aktion);
        return false;
    }

    public async Task WeiterleitenAsync(string anrufId, string zielnummer, CancellationToken cancellationToken = default)
    {
        if (!Gebunden(anrufId, "Weiterleitung"))
            throw new InvalidOperationException("Weiterleitung nur für einen gebundenen, laufenden Anruf.");

        // The Dial TwiML is sent as the call's new instructions over the REST API.
        var twiml = new VoiceResponse().Dial(zielnummer).ToString();
        await CallResource.UpdateAsync(new UpdateCallOptions(anrufId) { Twiml = new global::Twilio.Types.Twiml(twiml) }, Client);
    }

    // ---------------------------------------------------------------- Testanruf

    /// <summary>Prüft, ob der eigene Webserver über die öffentliche Adresse erreichbar ist.</summary>
    public async Task<string?> VerbindungPruefenAsync(CancellationToken cancellationToken = default)
    {
        // Returns null when reachable, otherwise a German message; configuration is checked first,
        // then the local server, then the public address.
        if (Hinweis != null) return Hinweis;
        if (_server == null) return "Der Webserver der App läuft nicht (siehe Log).";

        var adresse = OeffentlicheUrl + StatusPfad;
        try
        {
            // A fresh client per check with an 8-second timeout; a timeout surfaces as
            // TaskCanceledException and is handled below.
            using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var anfrage = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, adresse);
            // Asks the tunnel to skip its interstitial page so the status body arrives unchanged.
            anfrage.Headers.Add("X-Tunnel-Skip-AntiPhishing-Page", "true");
            using var antwort = await http.SendAsync(anfrage, cancellationToken);
            var inhalt = await antwort.Content.ReadAsStringAsync(cancellationToken);
            // A success status with the wrong body means some other server answers; a failure
            // status is reported with its number.
            if (!antwort.IsSuccessStatusCode || inhalt.Trim() != StatusAntwort)
                return antwort.IsSuccessStatusCode
                    ? "Unter " + OeffentlicheUrl + " antwortet nicht diese App. Stimmt Twilio:OeffentlicheUrl mit der Adresse des Tunnels überein?"
                    : $"Unter {OeffentlicheUrl} kam Status {(int)antwort.StatusCode}. Läuft „devtunnel host“ und leitet er auf Port {_optionen.LokalerPort}?";
            return null;
        }
        catch (Exception ex) when (ex is System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            return $"{OeffentlicheUrl} ist nicht erreichbar ({ex.Message}). Läuft „devtunnel host“, und stimmt die Adresse in Twilio:OeffentlicheUrl?";
        }
    }

    public async Task AnsageUndAuflegenAsync(string anrufId, string ansage, CancellationToken cancellationToken = default)
    {
        if (!Gebunden(anrufId, "Ansage"))
            throw new InvalidOperationException("Ansage nur für einen gebundenen, laufenden Anruf.");

        // German speech followed by hang-up replaces the call's current instructions.
        var twiml = new VoiceResponse().Say(ansage, language: Say.LanguageEnum.DeDe).Hangup().ToString();
        await CallResource.UpdateAsync(new UpdateCallOptions(anrufId) { Twiml = new global::Twilio.Types.Twiml(twiml) }, Client);
    }

    public async Task AuflegenAsync(string anrufId, CancellationToken cancellationToken = default)
    {
        // Unlike forwarding and announcing, hang-up for an inactive call is silently ignored.
        if (!Gebunden(anrufId, "Auflegen"))
            return;

        // An API error, for example for a call that has already ended, is only logged.
        try { await CallResource.UpdateAsync(new UpdateCallOptions(anrufId) { Status = CallResource.UpdateStatusEnum.Completed }, Client); }
        catch (global::Twilio.Exceptions.ApiException ex)
        {
            _logger.LogInformation("Auflegen nicht nötig oder nicht möglich: {Meldung}", ex.Message);
        }
    }

    /// <summary>Ruft die vom Nutzer angegebene Testnummer an.</summary>
    public async Task<string> TestanrufStartenAsync(CancellationToken cancellationToken = default)
    {
        if (!IstKonfiguriert)
            throw new InvalidOperationException("Telefonie ist nicht eingerichtet. " + Hinweis);
        if (TestZielnummer is not { } ziel)
            throw new InvalidOperationException("Es ist keine Testnummer hinterlegt (Twilio:TestZielnummer).");

        // Calls the test number from the configured number; Twilio then posts to AnrufPfad with an
        // outbound Direction, so the test number becomes the call's Rufnummer. The returned value
        // is the new call's SID.
        var anruf = await CallResource.CreateAsync(new CreateCallOptions(new PhoneNumber(ziel), new PhoneNumber(_optionen.Rufnummer!))
        {
            Url = new Uri(OeffentlicheUrl + AnrufPfad),
            Method = global::Twilio.Http.HttpMethod.Post
        }, Client);
        _logger.LogInformation("Testanruf gestartet");
        return anruf.Sid;
    }

    // ---------------------------------------------------------------- Medien & Ereignisse

    private async Task EmpfangenAsync(WebSocket socket, TwilioMedienStrom strom, CancellationToken ct, Action<string>? vorVerarbeitung = null)
    {
        // Fragments are reassembled into whole messages; a 70,000-byte message fills four 16 KiB
        // reads to 65,536 bytes, and the fifth read of 4,464 exceeds the limit and closes the
        // socket.
        var puffer = new byte[16384];
        using var nachricht = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var ergebnis = await socket.ReceiveAsync(puffer, ct);
                if (ergebnis.MessageType == WebSocketMessageType.Close)
                    break;
                if (nachricht.Length + ergebnis.Count > MaxNachrichtBytes)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "Nachricht zu groß", ct);
                    break;
                }
                nachricht.Write(puffer, 0, ergebnis.Count);
                if (ergebnis.EndOfMessage)
                {
                    // GetBuffer avoids a copy; only the first Length bytes are valid.
                    var text = Encoding.UTF8.GetString(nachricht.GetBuffer(), 0, (int)nachricht.Length);
                    // The callback sees each message before the stream object does, so the account
                    // from a start message is recorded before that message is processed.
                    vorVerarbeitung?.Invoke(text);
                    strom.Verarbeiten(text);
                    // Resetting the length reuses the same buffer for the next message.
                    nachricht.SetLength(0);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
        {
            // Die Verbindung ist abgebrochen; maßgeblich ist das Ende des Stroms.
        }
        finally
        {
            // Always ends the stream object, so Beendet completes and the call leaves _aktiv even
            // after errors.
            strom.Beenden();
        }
    }

    /// <summary>
    /// Kontonummer aus dem <c>start</c>-Ereignis; leer, wenn sie fehlt oder kein Text ist;
    /// <c>null</c>, wenn die Nachricht kein gültiges JSON oder kein <c>start</c>-Ereignis ist.
    /// </summary>
    internal static string? KontoAusStart(string nachricht)
    {
        try
        {
            // Non-start events such as media messages give null; a start event lacking
            // start.accountSid, or holding it as a non-string, gives ""; unparsable text gives
            // null.
            using var dok = System.Text.Json.JsonDocument.Parse(nachricht);
            var wurzel = dok.RootElement;
            if (wurzel.ValueKind != System.Text.Json.JsonValueKind.Object
                || !wurzel.TryGetProperty("event", out var ereignis)
                || ereignis.ValueKind != JsonValueKind.String || ereignis.GetString() != "start")
                return null;
            return wurzel.TryGetProperty("start", out var start)
                && start.ValueKind == JsonValueKind.Object
                && start.TryGetProperty("accountSid", out var konto)
                && konto.ValueKind == JsonValueKind.String
                ? konto.GetString() ?? ""
                : "";
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// One issued token's expectations: the call id and account it must be redeemed with, the
    /// remote number, direction and expiry time.
    /// </summary>
    private sealed record Bindung(string CallSid, string AccountSid, string? Rufnummer, AnrufRichtung Richtung, DateTimeOffset Ablauf);
}
