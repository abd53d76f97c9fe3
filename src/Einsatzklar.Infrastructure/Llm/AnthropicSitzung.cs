using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Anthropic;
using Anthropic.Exceptions;
using Anthropic.Models.Messages;
using Anthropic.Services;
using Einsatzklar.Core.Abstractions;
using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Llm;

// Eine Gesprächssitzung mit Claude: hält den Verlauf und schreibt jede Antwort Block für Block zurück.
//
// Systemprompt und Werkzeuge bleiben über die ganze Sitzung gleich und werden mit cache_control markiert,
// damit der Cache-Praefix von Zug zu Zug wiederverwendet werden kann.
internal sealed class AnthropicSitzung : ILlmSitzung
{
    private readonly AnthropicClient _client;
    private readonly AnthropicOptionen _optionen;
    private readonly ILogger _logger;
    private readonly List<TextBlockParam> _system;
    private readonly List<ToolUnion> _tools;

    /// Verlauf minus dem Zug, für den noch auf die Antwort gewartet wird.
    private readonly List<MessageParam> _verlauf = [];

    public AnthropicSitzung(
        AnthropicClient client,
        AnthropicOptionen optionen,
        string systemPrompt,
        IReadOnlyList<LlmWerkzeug> werkzeuge,
        ILogger logger)
    {
        _client = client;
        _optionen = optionen;
        _logger = logger;

        _system =
        [
            new TextBlockParam { Text = systemPrompt, CacheControl = new CacheControlEphemeral() },
        ];

        // Weil unser Eingabeschema in Core als JsonElement vorliegt, wird hier das SDK-Werkzeugobjekt
        // von Hand zusammengebaut.
        _tools = werkzeuge.Select(w => new ToolUnion(new Tool
        {
            Name = w.Name,
            Description = w.Beschreibung,
            Strict = true,
            InputSchema = InputSchema.FromRawUnchecked(w.EingabeSchema
                .EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.Clone())),
        })).ToList();
    }

    /// <summary>
    /// Sends one user turn and returns the parsed response. The turn joins _verlauf only after a
    /// response has arrived, so a cancelled or failed call leaves the history as it was.
    /// </summary>
    public async Task<LlmAntwort> SendenAsync(LlmEingabe eingabe, CancellationToken cancellationToken = default, Action<string>? textStueck = null)
    {
        // --- Die neue Eingabe aufbauen.
        var blöcke = new List<ContentBlockParam>();
        // Tool results come before any free text in the turn. Each one refers back by AufrufId to
        // a tool call from the previous response.
        foreach (var w in eingabe.Ergebnisse)
        {
            blöcke.Add(new ToolResultBlockParam
            {
                ToolUseID = w.AufrufId,
                Content = w.Inhalt,
                IsError = w.IstFehler,
            });
        }
        foreach (var eintrag in eingabe.Texte)
        {
            blöcke.Add(new TextBlockParam { Text = eintrag });
        }

        var nutzer = new MessageParam { Role = Role.User, Content = blöcke };

        // Verlauf plus neuer Zug, nur für diese Anfrage.
        var nachrichten = new List<MessageParam>(_verlauf.Count + 1);
        nachrichten.AddRange(_verlauf);
        nachrichten.Add(nutzer);

        var anfrage = Parameter(nachrichten, _optionen.MaxTokens);

        // Aggregate() liefert erst die fertige Nachricht; die Zeit bis zum ersten Text wird deshalb
        // im Stream davor beobachtet.
        var uhr = Stopwatch.StartNew();
        // Stays null when the response has no text, for example when it holds only tool calls. The
        // log then shows no first-text time.
        long? ersterText = null;
        Message antwort;
        // Any failure after cancellation is reported as OperationCanceledException. API errors
        // become InvalidOperationException carrying status and body. Other exceptions propagate as
        // they are.
        try
        {
            antwort = await Beobachten(_client.Messages.CreateStreaming(anfrage, cancellationToken), stueck =>
            {
                ersterText ??= uhr.ElapsedMilliseconds;
                textStueck?.Invoke(stueck);
            }, cancellationToken).Aggregate();
        }
        catch (Exception) when (cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation("Claude-Anfrage abgebrochen nach {Dauer} ms", uhr.ElapsedMilliseconds);
            throw new OperationCanceledException(cancellationToken);
        }
        catch (AnthropicApiException ex)
        {
            throw new InvalidOperationException(
                $"Claude API meldet {(int)ex.StatusCode} {ex.StatusCode}: {ex.ResponseBody}", ex);
        }

        // Beobachten ends the stream quietly on cancellation, so Aggregate can return without an
        // error. This check keeps a partial response out of the history.
        cancellationToken.ThrowIfCancellationRequested();

        // Der Aufruf ist angekommen: der gesendete Zug zählt jetzt zum Verlauf und wird mit der Antwort
        // zusammen festgeschrieben.
        _verlauf.Add(nutzer);

        // The cache counts may be absent and are then counted as 0.
        var verbrauch = new LlmVerbrauch(
            antwort.Usage.InputTokens,
            antwort.Usage.OutputTokens,
            antwort.Usage.CacheCreationInputTokens ?? 0,
            antwort.Usage.CacheReadInputTokens ?? 0);

        // Der erste Text und was davor verbrannt wurde sind die eigentliche Antwortzeit am Telefon.
        _logger.LogInformation(
            "Claude {Model}: {StopReason}, erster Text nach {ErsterText} ms, fertig nach {Gesamt} ms, " +
            "Eingabe {Eingabe} Tokens (Cache geschrieben {CacheNeu}, gelesen {Cache}), Ausgabe {Ausgabe} Tokens",
            _optionen.Model, antwort.StopReason, ersterText, uhr.ElapsedMilliseconds,
            antwort.Usage.InputTokens, antwort.Usage.CacheCreationInputTokens, antwort.Usage.CacheReadInputTokens,
            antwort.Usage.OutputTokens);

        // On refusal the user turn stays in the history, but no assistant message is added. The
        // caller gets empty text and no tool calls.
        if (antwort.StopReason == "refusal")
        {
            _logger.LogWarning("Claude hat die Anfrage abgelehnt (Kategorie {Kategorie})",
                antwort.StopDetails?.Category);
            return new LlmAntwort("", [], Abgelehnt: true, verbrauch);
        }
        // A truncated answer is still returned and added to the history. The caller learns of it
        // through Abgeschnitten.
        if (antwort.StopReason == "max_tokens")
        {
            _logger.LogWarning("Claude-Antwort wurde bei MaxTokens={MaxTokens} abgeschnitten", _optionen.MaxTokens);
        }

        // Die Antwort wird wörtlich, Block für Block, in den Verlauf zurückgeschrieben (Denken mit
        // Signatur, Werkzeugaufrufe mit ihren IDs), sonst passt der nächste Zug nicht.
        var blockParams = new List<ContentBlockParam>();
        var werkzeugAufrufe = new List<WerkzeugAufruf>();
        var text = new StringBuilder();
        foreach (var block in antwort.Content)
        {
            if (block.TryPickText(out var textBlock))
            {
                blockParams.Add(new TextBlockParam { Text = textBlock.Text });
                text.Append(textBlock.Text);
            }
            else if (block.TryPickThinking(out var denken))
            {
                blockParams.Add(new ThinkingBlockParam { Thinking = denken.Thinking, Signature = denken.Signature });
            }
            else if (block.TryPickRedactedThinking(out var geschwaerzt))
            {
                blockParams.Add(new RedactedThinkingBlockParam { Data = geschwaerzt.Data });
            }
            else if (block.TryPickToolUse(out var aufruf))
            {
                // The ID must be kept unchanged, because the next turn's tool results refer to it.
                blockParams.Add(new ToolUseBlockParam { ID = aufruf.ID, Name = aufruf.Name, Input = aufruf.Input });
                werkzeugAufrufe.Add(new WerkzeugAufruf(
                    aufruf.ID, aufruf.Name,
                    // Die Eingabe wird als JsonElement weitergegeben, damit Core keine SDK-Typen kennen muss.
                    JsonSerializer.SerializeToElement(aufruf.Input)));
            }
            // Andere Blockarten werden nicht in den Verlauf übernommen.
        }
        // When no block is kept, no assistant message is added. The history can then hold two user
        // turns in a row.
        if (blockParams.Count > 0)
        {
            _verlauf.Add(new MessageParam { Role = Role.Assistant, Content = blockParams });
        }

        return new LlmAntwort(
            text.ToString(),
            werkzeugAufrufe,
            Abgelehnt: false,
            verbrauch,
            Abgeschnitten: antwort.StopReason == "max_tokens");
    }

    /// <summary>
    /// Sends the same system prompt and tools that real turns use, so the cache prefix is written
    /// before the first call. Nothing is added to the history, and only API errors are caught and
    /// logged.
    /// </summary>
    public async Task VorwaermenAsync(CancellationToken cancellationToken = default)
    {
        var anfrage = Parameter(
            [new MessageParam { Role = Role.User, Content = "Vorwärmen" }],
            maxTokens: 0);
        var uhr = Stopwatch.StartNew();
        try
        {
            var antwort = await _client.Messages.Create(anfrage, cancellationToken);
            _logger.LogInformation(
                "Claude-Cache vorgewärmt in {Dauer} ms (Cache geschrieben {CacheNeu}, gelesen {Cache})",
                uhr.ElapsedMilliseconds, antwort.Usage.CacheCreationInputTokens, antwort.Usage.CacheReadInputTokens);
        }
        catch (AnthropicApiException ex)
        {
            _logger.LogWarning("Vorwärmen fehlgeschlagen: {Status} {Antwort}", ex.StatusCode, ex.ResponseBody);
        }
    }

    /// Reicht jedes Text-Stück des Streams weiter, bevor <c>Aggregate()</c> die vollständige Nachricht
    /// zusammensetzt; so lässt sich die Zeit bis zum ersten Text messen.
    private static async IAsyncEnumerable<RawMessageStreamEvent> Beobachten(
        IAsyncEnumerable<RawMessageStreamEvent> quelle,
        Action<string> textStueck,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // The enumerator is driven by hand because C# forbids yield return inside a try that has a
        // catch. Only MoveNextAsync and DisposeAsync sit inside guarded blocks.
        var schritte = quelle.GetAsyncEnumerator(ct);
        try
        {
            while (true)
            {
                bool weiter;
                try
                {
                    weiter = await schritte.MoveNextAsync();
                }
                catch (Exception) when (ct.IsCancellationRequested)
                {
                    // Nach einem Abbruch endet der Strom still; SendenAsync meldet den Abbruch selbst.
                    yield break;
                }
                if (!weiter)
                {
                    yield break;
                }

                var ereignis = schritte.Current;
                // Only text deltas are forwarded. Thinking and tool-input deltas pass through
                // without notice.
                if (ereignis.TryPickContentBlockDelta(out var delta) && delta.Delta.TryPickText(out var stueck))
                {
                    textStueck(stueck.Text);
                }

                yield return ereignis;
            }
        }
        finally
        {
            try
            {
                await schritte.DisposeAsync();
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Auch das Aufräumen darf nach einem Abbruch scheitern.
            }
        }
    }

    /// <summary>
    /// Shared by SendenAsync and VorwaermenAsync, so both send an identical system and tools prefix
    /// and the cache matches.
    /// </summary>
    private MessageCreateParams Parameter(List<MessageParam> nachrichten, int maxTokens)
    {
        var anfrage = new MessageCreateParams
        {
            Model = _optionen.Model,
            MaxTokens = maxTokens,
            System = _system,
            Thinking = DenkenAus(_optionen.Denken),
            OutputConfig = new OutputConfig { Effort = EffortAus(_optionen.Effort) },
            // Automatisches Caching: der letzte cachebare Block zieht den Praefix mit.
            CacheControl = new CacheControlEphemeral(),
            Messages = nachrichten,
        };

        // Ohne Werkzeuge bleibt das Feld ungesetzt statt einer leeren Liste.
        if (_tools.Count > 0)
        {
            anfrage = anfrage with
            {
                Tools = _tools,
                ToolChoice = new ToolChoiceAuto(),
            };
        }

        // The workspace is sent only when configured; otherwise the field stays unset.
        if (!string.IsNullOrWhiteSpace(_optionen.WorkspaceId))
        {
            anfrage = anfrage with { WorkspaceID = _optionen.WorkspaceId };
        }
        return anfrage;
    }

    /// <summary>
    /// Parsed on every request, so an invalid setting fails at the first call rather than at
    /// start-up. Case and surrounding spaces are ignored.
    /// </summary>
    private static ThinkingConfigParam DenkenAus(string wert) => wert.Trim().ToLowerInvariant() switch
    {
        "aus" => new ThinkingConfigDisabled(),
        "adaptiv" => new ThinkingConfigAdaptive(),
        _ => throw new InvalidOperationException($"Unbekannter Wert \"{wert}\" in Anthropic:Denken (erlaubt: aus, adaptiv).")
    };

    /// <summary>
    /// Accepts low, medium, high, xhigh and max, ignoring case and surrounding spaces. Any other
    /// value throws on each request.
    /// </summary>
    private static Effort EffortAus(string wert) => wert.Trim().ToLowerInvariant() switch
    {
        "low" => Effort.Low,
        "medium" => Effort.Medium,
        "high" => Effort.High,
        "xhigh" => Effort.Xhigh,
        "max" => Effort.Max,
        _ => throw new InvalidOperationException($"Unbekannter Effort-Wert \"{wert}\" in Anthropic:Effort.")
    };
}
