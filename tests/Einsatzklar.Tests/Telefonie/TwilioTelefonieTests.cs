/*
 * Tests the Twilio telephony adapter against a real local HTTP and WebSocket listener, started in
 * InitializeAsync on a free port. A signed form webhook must return TwiML that points to a media
 * stream and carries a token parameter. A WebSocket client then replays Twilio's start, media and
 * stop events to check that the call is raised, that inbound audio is converted and that outbound
 * audio and a mark come back. Two more tests drive TwilioMedienStrom through a stubbed send
 * delegate and TwilioQuittungen through a hand-moved clock.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Infrastructure.Telefonie;
using Einsatzklar.Tests.Sprache;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Einsatzklar.Tests.Telefonie;

public sealed class TwilioTelefonieTests : IAsyncLifetime
{
    private const string Konto = "AC0123456789abcdef0123456789abcdef";
    private const string Geheim = "geheimes-token";
    private const string Oeffentlich = "https://example.invalid";
    /// <summary>
    /// Chosen per test instance and used both for the adapter's listener and for every client URL.
    /// xUnit builds a new instance for each test, so tests do not share a listener.
    /// </summary>
    private readonly int _port = LokalerServer.FreierPort();
    private TwilioTelefonie _telefonie = null!;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public Task InitializeAsync()
    {
        // OeffentlicheUrl is the address the webhook signature must cover, and the wss stream URL
        // is built from it. LokalerPort is where the adapter actually listens.
        _telefonie = new TwilioTelefonie(Options.Create(new TwilioOptionen
        {
            AccountSid = Konto, AuthToken = Geheim, Rufnummer = "+4930123456",
            OeffentlicheUrl = Oeffentlich, LokalerPort = _port,
        }), NullLogger<TwilioTelefonie>.Instance);
        // xUnit awaits this before each test, so the listener is accepting connections before the
        // first request is sent.
        return _telefonie.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        // The adapter is stopped before it is disposed, and the client is released first so no
        // request is still in flight.
        await _telefonie.StopAsync(CancellationToken.None);
        await _telefonie.DisposeAsync();
    }

    /// <summary>
    /// The same dictionary feeds both the request body and the signature, so the signed fields
    /// always match the sent fields one for one.
    /// </summary>
    private static readonly Dictionary<string, string> Anruf = new()
    {
        ["CallSid"] = "CA1", ["AccountSid"] = Konto, ["From"] = "+4917012345678", ["To"] = "+4930123456", ["Direction"] = "inbound",
    };

    /// <summary>Twilio-Signatur: HMAC-SHA1 über Adresse plus sortierte Schlüssel-Wert-Paare, Base64.</summary>
    private static string Signatur(string adresse, Dictionary<string, string> felder)
    {
        // Keys are sorted ordinally and concatenated without separators. For address A and fields
        // To=x, From=y the signed text is A + "Fromy" + "Tox".
        var daten = adresse + string.Concat(felder.OrderBy(f => f.Key, StringComparer.Ordinal).Select(f => f.Key + f.Value));
        // The auth token is the HMAC key, so the adapter must compute the same digest from its
        // configured AuthToken to accept the request.
        return Convert.ToBase64String(HMACSHA1.HashData(Encoding.UTF8.GetBytes(Geheim), Encoding.UTF8.GetBytes(daten)));
    }

    private async Task<HttpResponseMessage> WebhookAsync(string signatur)
    {
        // The request goes to the local port while the valid signature covers the public URL, as
        // with a request forwarded through a tunnel.
        using var anfrage = new HttpRequestMessage(HttpMethod.Post, $"http://localhost:{_port}{TwilioTelefonie.AnrufPfad}")
        {
            Content = new FormUrlEncodedContent(Anruf),
        };
        anfrage.Headers.Add("X-Twilio-Signature", signatur);
        return await _http.SendAsync(anfrage);
    }

    [Fact]
    public async Task Signierter_Anruf_bekommt_TwiML_mit_Medienstrom_falsche_Signatur_wird_abgewiesen()
    {
        var antwort = await WebhookAsync(Signatur(Oeffentlich + TwilioTelefonie.AnrufPfad, Anruf));
        // Single fails the test if the TwiML holds no Stream element or more than one.
        var stream = XDocument.Parse(await antwort.Content.ReadAsStringAsync()).Descendants("Stream").Single();
        // The public https base with its scheme switched to wss, followed by the media path.
        Assert.Equal("wss://example.invalid/twilio/medien", (string?)stream.Attribute("url"));
        Assert.Equal("token", (string?)stream.Element("Parameter")?.Attribute("name"));

        // Signiert für eine andere Adresse als die öffentliche: abgewiesen.
        var gefaelscht = await WebhookAsync(Signatur($"http://localhost:{_port}{TwilioTelefonie.AnrufPfad}", Anruf));
        // The signature covers the address as well as the fields, so identical fields signed over
        // the local URL give 403.
        Assert.Equal(HttpStatusCode.Forbidden, gefaelscht.StatusCode);
    }

    [Fact]
    public async Task Medienstrom_bringt_Ton_zum_Anruf_und_spielt_Antwort_mit_Marke_zurueck()
    {
        // One 8-second budget covers every await, so a hang ends in cancellation instead of
        // blocking the run.
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var twiml = XDocument.Parse(await (await WebhookAsync(Signatur(Oeffentlich + TwilioTelefonie.AnrufPfad, Anruf))).Content.ReadAsStringAsync());
        // The token from the TwiML is sent back in the start event's customParameters, the way
        // Twilio returns Stream parameters.
        var token = (string)twiml.Descendants("Parameter").Single().Attribute("value")!;
        // RunContinuationsAsynchronously keeps the test's continuation off the thread on which the
        // adapter raises the event.
        var begonnen = new TaskCompletionSource<TelefonAnruf>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before connecting, so the event cannot fire unobserved.
        _telefonie.AnrufBegonnen += begonnen.SetResult;

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://localhost:{_port}{TwilioTelefonie.MedienPfad}"), zeit.Token);
        // The start event carries only sids. The caller number asserted below must therefore come
        // from the earlier webhook, matched by CallSid CA1.
        await SendenAsync(socket, new { @event = "start", start = new { streamSid = "MZ1", callSid = "CA1", accountSid = Konto, customParameters = new { token } } }, zeit.Token);
        var anruf = await begonnen.Task.WaitAsync(zeit.Token);
        Assert.Equal(("CA1", "+4917012345678", AnrufRichtung.Eingehend), (anruf.AnrufId, anruf.Rufnummer, anruf.Richtung));

        // Eingehender µ-law-Ton (8 kHz) kommt als PCM mit 16 kHz an: je Byte zwei Abtastwerte zu 2 Byte.
        await SendenAsync(socket, new { @event = "media", media = new { track = "inbound", payload = Convert.ToBase64String(new byte[160]) } }, zeit.Token);
        var eingang = anruf.Eingabe.AufnehmenAsync(zeit.Token).GetAsyncEnumerator();
        Assert.True(await eingang.MoveNextAsync());
        // 160 µ-law bytes, doubled to 320 samples at 16 kHz, times 2 bytes each, gives 640.
        Assert.Equal(640, eingang.Current.Length);

        // 100 ms Antwort: eine media-Nachricht mit 800 Byte µ-law, danach die Marke des Abschnitts.
        anruf.Ausgabe.AbschnittBeginnen();
        // 3200 bytes are 1600 16-bit samples at 16 kHz, which is 100 ms. Downsampled to 800
        // samples at 8 kHz with one µ-law byte each, they give the 800 bytes checked below.
        await anruf.Ausgabe.AbspielenAsync(new byte[3200], zeit.Token);
        // The returned mark name must equal the name in the mark message that follows the audio.
        var marke = await anruf.Ausgabe.AbschnittAbschliessenAsync(zeit.Token);
        // Messages are read in order: the media frame first, then the mark.
        var media = await EmpfangenAsync(socket, zeit.Token);
        Assert.Equal(("media", "MZ1", 800), (media.GetProperty("event").GetString(), media.GetProperty("streamSid").GetString(),
            Convert.FromBase64String(media.GetProperty("media").GetProperty("payload").GetString()!).Length));
        var mark = await EmpfangenAsync(socket, zeit.Token);
        Assert.Equal(("mark", marke), (mark.GetProperty("event").GetString(), mark.GetProperty("mark").GetProperty("name").GetString()));

        await SendenAsync(socket, new { @event = "stop" }, zeit.Token);
        await anruf.Beendet.WaitAsync(zeit.Token);
        // After stop has ended the call, the inbound audio sequence completes.
        Assert.False(await eingang.MoveNextAsync());
    }

    [Fact]
    public async Task Verwerfen_waehrend_des_Sendens_leert_den_schon_gesendeten_Ton()
    {
        using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
        var gesendet = new List<string>();
        var zweitesStueck = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var weiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The send delegate records every outgoing text and parks the second send until the test
        // releases it. That fixes the moment of the discard. The lock guards the list against
        // sends from other threads.
        var strom = new TwilioMedienStrom(async (text, _) =>
        {
            int anzahl;
            lock (gesendet) { gesendet.Add(text); anzahl = gesendet.Count; }
            if (anzahl == 2) { zweitesStueck.SetResult(); await weiter.Task; }
        });
        // The start event sets the stream sid before any audio is played.
        strom.Verarbeiten("""{"event":"start","start":{"streamSid":"MZ1","callSid":"CA1"}}""");

        // 300 ms Ton in drei Stücken; verworfen, während das zweite Stück noch gesendet wird.
        var abspielen = strom.AbspielenAsync(new byte[9600], zeit.Token);
        await zweitesStueck.Task.WaitAsync(zeit.Token);
        // Begun while the second send is still parked, then the park is released so both
        // operations can finish.
        var verwerfen = strom.WiedergabeVerwerfenAsync();
        weiter.SetResult();
        await verwerfen.WaitAsync(zeit.Token);

        // The interrupted playback surfaces as cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abspielen);
        // A clear message must go out so that Twilio drops audio it has already buffered.
        Assert.Contains(gesendet, t => t.Contains("\"clear\""));
    }

    [Fact]
    public void Quittungen_behalten_Quittung_und_Frist_auch_in_langen_Sitzungen()
    {
        // The clock only moves on Vorstellen, so deadlines are deterministic.
        var uhr = new HandUhr();
        var quittungen = new TwilioQuittungen(uhr);
        quittungen.MarkeAngemeldet("a1");
        quittungen.MarkeEmpfangen("a1");
        // Mehr Ereignisse, als der Verlauf fasst: die Quittung von a1 fällt aus dem Verlauf.
        for (var i = 0; i < TwilioQuittungen.MaxEreignisse; i++) quittungen.MarkeEmpfangen(null);
        uhr.Vorstellen(TimeSpan.FromSeconds(1));
        Assert.True(quittungen.Belegt("a1"));

        // Frist abgelaufen, ohne dass vor dem Sitzungsende jemand nachsah: ausgeblieben, nicht ausstehend.
        quittungen.MarkeAngemeldet("a2", TimeSpan.FromSeconds(2));
        uhr.Vorstellen(TimeSpan.FromSeconds(3));
        quittungen.SitzungBeenden();
        // a1 was acknowledged, so only a2 counts. GetValueOrDefault yields 0 when the key is
        // missing, which fails the assertion.
        Assert.Equal(1, quittungen.Zusammenfassung.GetValueOrDefault(MarkeBeobachtung.Ausgeblieben));
    }

    private static Task SendenAsync(ClientWebSocket socket, object nachricht, CancellationToken ct)
        => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(nachricht), WebSocketMessageType.Text, true, ct);

    /// <summary>
    /// Reads frames until EndOfMessage, so a message longer than the 16 KB buffer is reassembled
    /// before parsing.
    /// </summary>
    private static async Task<JsonElement> EmpfangenAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var puffer = new byte[16384];
        using var nachricht = new MemoryStream();
        WebSocketReceiveResult ergebnis;
        do
        {
            ergebnis = await socket.ReceiveAsync(puffer, ct);
            nachricht.Write(puffer, 0, ergebnis.Count);
        } while (!ergebnis.EndOfMessage);
        return JsonDocument.Parse(nachricht.ToArray()).RootElement;
    }
}
