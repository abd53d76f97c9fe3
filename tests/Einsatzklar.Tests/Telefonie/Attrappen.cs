/*
 * Test doubles shared by the telephony tests. A non-parallel xUnit collection is defined for tests
 * that change process-wide state. LokalerServer is a minimal ASP.NET Core server that records each
 * request and answers through a caller-given function. The fake telephony, silent line, speech
 * service, language model, knowledge store, fixed clock and fixed options monitor each return
 * constant results or record what they receive, so tests can drive calls and inspect side effects
 * without real services.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Wissen;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Tests.Telefonie;

[CollectionDefinition("Prozessweit", DisableParallelization = true)]
public sealed class ProzessweitSammlung;

/// <summary>Kleiner HTTP-Server auf 127.0.0.1 mit freiem Port; merkt sich jede Anfrage (Pfad, Rumpf).</summary>
internal sealed class LokalerServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    /// <summary>
    /// Requests are handled on server threads while the test reads this list, so every access locks
    /// on the list itself.
    /// </summary>
    private readonly List<(string Pfad, string Rumpf)> _anfragen = [];

    private LokalerServer(WebApplication app) => _app = app;

    /// <summary>
    /// Only after StartAsync has bound the port requested as 0 can this serve as the base URL for
    /// clients.
    /// </summary>
    public string Adresse => _app.Urls.First();

    /// <summary>
    /// A copy is returned under the lock, so callers can enumerate it while further requests
    /// arrive.
    /// </summary>
    public List<(string Pfad, string Rumpf)> Anfragen { get { lock (_anfragen) return [.. _anfragen]; } }

    /// <param name="antwort">Pfad und Rumpf der Anfrage → Inhaltstyp und Rumpf der Antwort (Status 200).</param>
    public static async Task<LokalerServer> StartenAsync(Func<string, string, (string Typ, string Rumpf)> antwort)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the operating system choose a free port, so parallel servers do not collide.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var server = new LokalerServer(builder.Build());
        // Run installs one terminal handler for every path and method, so each request is recorded
        // and answered with status 200.
        server._app.Run(async kontext =>
        {
            var rumpf = await new StreamReader(kontext.Request.Body).ReadToEndAsync();
            // The request is recorded before the response is written, so it is already listed once
            // the client has its answer.
            lock (server._anfragen) server._anfragen.Add((kontext.Request.Path, rumpf));
            var (typ, inhalt) = antwort(kontext.Request.Path, rumpf);
            kontext.Response.ContentType = typ;
            await kontext.Response.WriteAsync(inhalt);
        });
        await server._app.StartAsync();
        return server;
    }

    /// <summary>
    /// Binds port 0 only to learn a port number, then releases it. This serves servers that need a
    /// concrete port up front, such as the SMTP server.
    /// </summary>
    public static int FreierPort()
    {
        var lauscher = new TcpListener(IPAddress.Loopback, 0);
        lauscher.Start();
        var port = ((IPEndPoint)lauscher.LocalEndpoint).Port;
        lauscher.Stop();
        return port;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}

/// <summary>Telefonie, deren Anrufe der Test auslöst; merkt sich Ansagen und Auflegen.</summary>
internal sealed class TelefonieAttrappe : ITelephony
{
    public bool IstKonfiguriert => true;
    public string? Hinweis => null;
    public string? TestZielnummer => null;
    public event Action<TelefonAnruf>? AnrufBegonnen;
    public List<(string Id, string Ansage)> Ansagen { get; } = [];
    public List<string> Aufgelegt { get; } = [];

    /// <summary>
    /// Raises the event synchronously on the caller's thread; with no subscriber nothing happens.
    /// </summary>
    public void Klingeln(TelefonAnruf anruf) => AnrufBegonnen?.Invoke(anruf);
    /// <summary>
    /// Test calls and forwarding are not part of these tests and throw if reached.
    /// </summary>
    public Task<string> TestanrufStartenAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();
    public Task WeiterleitenAsync(string anrufId, string zielnummer, CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task AuflegenAsync(string anrufId, CancellationToken cancellationToken = default)
    {
        // Hang-ups come from call processing, not the test thread, hence the lock.
        lock (Aufgelegt) Aufgelegt.Add(anrufId);
        return Task.CompletedTask;
    }

    public Task AnsageUndAuflegenAsync(string anrufId, string ansage, CancellationToken cancellationToken = default)
    {
        // The announcement is only recorded; nothing is played.
        lock (Ansagen) Ansagen.Add((anrufId, ansage));
        return Task.CompletedTask;
    }
}

/// <summary>Leitung ohne Ton: der Anrufer sagt nichts; Abgespieltes verschwindet.</summary>
internal sealed class StilleLeitung : IAudioEingabe, IAudioAusgabe
{
    public async IAsyncEnumerable<ReadOnlyMemory<byte>> AufnehmenAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The await only makes this a proper async iterator. The stream ends at once, as if the
        // caller never spoke.
        await Task.CompletedTask;
        yield break;
    }

    public Task AbspielenAsync(ReadOnlyMemory<byte> audio, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Sprachdienst, der nichts hört und kurze Stille spricht.</summary>
internal sealed class SpracheAttrappe : ISpeechToText, ITextToSpeech
{
    public bool IstKonfiguriert => true;

    public async IAsyncEnumerable<Transkript> ErkennenAsync(IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Reads the audio to its end, honouring cancellation, and yields no transcript, so
        // recognition ends exactly when the audio ends.
        await foreach (var _ in audio.WithCancellation(cancellationToken)) { }
        yield break;
    }

    /// <summary>
    /// Every text gives the same fixed buffer of 3200 zero bytes.
    /// </summary>
    public Task<ReadOnlyMemory<byte>> SprechenAsync(string text, CancellationToken cancellationToken = default)
        => Task.FromResult<ReadOnlyMemory<byte>>(new byte[3200]);
}

/// <summary>Sprachmodell mit immer derselben Rückfrage.</summary>
internal sealed class LlmAttrappe : ILlmClient, ILlmSitzung
{
    public bool IstKonfiguriert => true;
    /// <summary>
    /// Returns itself as the session and ignores the prompt and the tools.
    /// </summary>
    public ILlmSitzung SitzungStarten(string systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge) => this;
    public Task<LlmAntwort> SendenAsync(LlmEingabe eingabe, CancellationToken cancellationToken = default, Action<string>? textStueck = null)
        => Task.FromResult(new LlmAntwort("Worum geht es?", []));
    public Task VorwaermenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>
/// Loading returns the given knowledge object itself; saves are discarded.
/// </summary>
internal sealed class WissensAblageAttrappe(Betriebswissen wissen) : IWissensAblage
{
    public Task<Betriebswissen> LadenAsync(CancellationToken cancellationToken = default) => Task.FromResult(wissen);
    public Task EintraegeSpeichernAsync(IReadOnlyList<Wissenseintrag> eintraege, CancellationToken cancellationToken = default) => Task.CompletedTask;
    public Task OeffnungszeitenSpeichernAsync(Oeffnungszeiten oeffnungszeiten, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

internal sealed class FesteZeit(DateTimeOffset jetzt) : TimeProvider
{
    /// <summary>
    /// The clock never advances; every reading of the current time gives the same instant.
    /// </summary>
    public override DateTimeOffset GetUtcNow() => jetzt;
}

/// <summary>
/// Always hands out the same value and never reports changes; OnChange returns null.
/// </summary>
internal sealed class FesteOptionen<T>(T wert) : Microsoft.Extensions.Options.IOptionsMonitor<T>
{
    public T CurrentValue => wert;
    public T Get(string? name) => wert;
    public IDisposable? OnChange(Action<T, string?> listener) => null;
}
