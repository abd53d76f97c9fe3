using Einsatzklar.Core.Abstractions;
using Anthropic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Einsatzklar.Infrastructure.Llm;

/// <summary>
/// Anbindung an das Sprachmodell Claude von Anthropic.
/// </summary>
/// <remarks>
/// Das offizielle Anthropic-.NET-SDK wird durch einen dünnen Adapter hinter
/// <see cref="ILlmClient"/> versteckt. Dadurch bleibt der Kern frei von der externen Bibliothek.
/// </remarks>
public sealed class AnthropicLlmClient : ILlmClient
{
    private readonly AnthropicOptionen _optionen;
    private readonly ILogger<AnthropicLlmClient> _logger;
    private readonly Lazy<AnthropicClient> _client;

    public AnthropicLlmClient(IOptions<AnthropicOptionen> optionen, ILogger<AnthropicLlmClient> logger)
    {
        // The options are read once here, so later configuration changes do not reach this
        // instance.
        _optionen = optionen.Value;
        _logger = logger;
        // The client is created on first use, so building this service never creates an SDK
        // client; the key is only read when the first session starts.
        _client = new Lazy<AnthropicClient>(() => new AnthropicClient
        {
            ApiKey = _optionen.ApiKey
        });
    }

    /// <summary>
    /// Ob ein API-Schlüssel hinterlegt ist. Ohne Schlüssel lässt sich keine Sitzung starten.
    /// </summary>
    public bool IstKonfiguriert => !string.IsNullOrWhiteSpace(_optionen.ApiKey);

    public ILlmSitzung SitzungStarten(string systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge)
    {
        // Checked before `_client.Value` is touched, so a client is never created with a null,
        // empty or whitespace key.
        if (!IstKonfiguriert)
            throw new InvalidOperationException(
                "Es ist kein Anthropic API-Key hinterlegt (User Secret \"Anthropic:ApiKey\").");

        // All sessions share one client instance, and the same options object.
        return new AnthropicSitzung(_client.Value, _optionen, systemPrompt, werkzeuge, _logger);
    }
}

/// <summary>Einstellungen der Anthropic-Anbindung (abschnitt <c>Anthropic</c>).</summary>
public sealed class AnthropicOptionen
{
    public const string Abschnitt = "Anthropic";

    /// <summary>
    /// API-Schlüssel. Gehört in User Secrets, nicht in appsettings.json.
    /// </summary>
    public string? ApiKey { get; set; }

    /// <summary>
    /// Workspace-Kennung, falls im Anthropic-Konto mehrere Workspaces genutzt werden.
    /// </summary>
    public string? WorkspaceId { get; set; }

    /// <summary>Modell-Kennung.</summary>
    public string Model { get; set; } = "claude-haiku-5-5";

    /// <summary>
    /// Anstrengungsgrad (output_config.effort): low / medium / high.
    /// </summary>
    public string Effort { get; set; } = "low";

    /// <summary>
    /// Denkmodus; Vorgabe ist "aus".
    /// </summary>
    public string Denken { get; set; } = "aus";

    /// <summary>
    /// Obergrenze der Ausgabetokens je Antwort (<c>max_tokens</c>).
    /// </summary>
    public int MaxTokens { get; set; } = 2048;
}
