/*
 * Tests AnthropicLlmClient against a local HTTP server that replays a fixed Messages-API event
 * stream: one text block sent in two deltas and one tool-use block. The client is redirected by
 * setting ANTHROPIC_BASE_URL, and the old value is restored afterwards. The test checks the
 * streamed text pieces, the parsed tool call, and the tool definition in the first request. It
 * also checks that the second request's history repeats the tool call and adds its result.
 */
using System.Text.Json;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Infrastructure.Llm;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Einsatzklar.Tests.Telefonie;

/// <summary>
/// The test changes a process-wide environment variable, so it runs in the collection that turns
/// off parallel execution.
/// </summary>
[Collection("Prozessweit")]
public sealed class AnthropicTests
{
    /// <summary>Antwort der Messages-API als Ereignisstrom: ein Textblock und ein Werkzeugaufruf.</summary>
    private static readonly string Strom = string.Concat(new (string Art, object Daten)[]
    {
        ("message_start", new { type = "message_start", message = new { id = "msg_1", type = "message", role = "assistant", model = "claude-test",
            content = Array.Empty<object>(), stop_reason = (string?)null, stop_sequence = (string?)null, usage = new { input_tokens = 12, output_tokens = 1 } } }),
        ("content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } }),
        ("content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = "Ich notiere " } }),
        ("content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = "das." } }),
        ("content_block_stop", new { type = "content_block_stop", index = 0 }),
        ("content_block_start", new { type = "content_block_start", index = 1, content_block = new { type = "tool_use", id = "toolu_1", name = "anliegen_aufnehmen", input = new { } } }),
        ("content_block_delta", new { type = "content_block_delta", index = 1, delta = new { type = "input_json_delta", partial_json = "{\"anliegen\":\"Heizung kalt\"}" } }),
        ("content_block_stop", new { type = "content_block_stop", index = 1 }),
        ("message_delta", new { type = "message_delta", delta = new { stop_reason = "tool_use", stop_sequence = (string?)null }, usage = new { output_tokens = 20 } }),
        ("message_stop", new { type = "message_stop" }),
    }.Select(e => $"event: {e.Art}\ndata: {JsonSerializer.Serialize(e.Daten)}\n\n"));

    [Fact]
    public async Task Sitzung_sendet_Werkzeuge_liest_Text_und_Aufrufe_und_fuehrt_den_Verlauf_fort()
    {
        // Every request gets the same stream, whatever its path or body.
        await using var server = await LokalerServer.StartenAsync((_, _) => ("text/event-stream", Strom));
        // The previous value is saved so the finally block can restore it, even if it was unset.
        var vorher = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.Adresse);
        try
        {
            // The API key is a dummy, because the local server checks no authentication.
            var client = new AnthropicLlmClient(Options.Create(new AnthropicOptionen { ApiKey = "sk-test" }), NullLogger<AnthropicLlmClient>.Instance);
            var schema = JsonDocument.Parse("""{"type":"object","properties":{"anliegen":{"type":"string"}},"required":["anliegen"]}""").RootElement;
            var sitzung = client.SitzungStarten("Du bist der Telefonassistent.", [new LlmWerkzeug("anliegen_aufnehmen", "Nimmt das Anliegen auf.", schema)]);
            using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var stuecke = new List<string>();

            // The first turn has no tool results and one user text. stuecke.Add receives each text
            // delta as it arrives.
            var antwort = await sitzung.SendenAsync(new LlmEingabe([], ["Meine Heizung ist kalt."]), zeit.Token, stuecke.Add);

            Assert.Equal("Ich notiere das.", antwort.Text);
            // The deltas are passed on one by one as they arrive, in order, and are also joined
            // into the final text.
            Assert.Equal(["Ich notiere ", "das."], stuecke);
            var aufruf = Assert.Single(antwort.Aufrufe);
            // The tool arguments are the partial_json delta parsed as JSON, so "anliegen" reads as
            // "Heizung kalt".
            Assert.Equal(("toolu_1", "anliegen_aufnehmen", "Heizung kalt"), (aufruf.Id, aufruf.Name, aufruf.Argumente.GetProperty("anliegen").GetString()));
            var erste = JsonDocument.Parse(server.Anfragen[0].Rumpf).RootElement;
            Assert.Equal("/v1/messages", server.Anfragen[0].Pfad);
            Assert.Equal("anliegen_aufnehmen", erste.GetProperty("tools")[0].GetProperty("name").GetString());
            // The schema passed to SitzungStarten is sent unchanged as input_schema.
            Assert.Equal("object", erste.GetProperty("tools")[0].GetProperty("input_schema").GetProperty("type").GetString());

            // Der nächste Zug trägt den Werkzeugaufruf wörtlich im Verlauf und das Ergebnis dazu.
            await sitzung.SendenAsync(new LlmEingabe([new WerkzeugErgebnis("toolu_1", "ok")], []), zeit.Token);
            // In this example messages[0] is the user text, and messages[1] is the assistant turn
            // holding the text block followed by the tool_use block. messages[2] is the user turn
            // carrying the tool_result for toolu_1.
            var verlauf = JsonDocument.Parse(server.Anfragen[1].Rumpf).RootElement.GetProperty("messages");
            Assert.Equal("toolu_1", verlauf[1].GetProperty("content")[1].GetProperty("id").GetString());
            Assert.Equal("toolu_1", verlauf[2].GetProperty("content")[0].GetProperty("tool_use_id").GetString());
        }
        finally
        {
            // Passing null, when the variable was unset before, removes it again.
            Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", vorher);
        }
    }
}
