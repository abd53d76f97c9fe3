/*
 * In-memory fakes for the Core interfaces, used by the core tests in place of storage, mail, CRM,
 * branch store and language model, plus a factory for a sample order. Each fake records what it
 * receives so that tests can assert on the calls, and several can be told to fail through a
 * settable exception. The scripted model acts as client and session at once and hands out prepared
 * answers in order.
 */
using System.Text.Json;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;

namespace Einsatzklar.Tests.Kern;

/// <summary>Ablage im Speicher; zählt die Speicherungen.</summary>
public sealed class SpeicherAblage : IAuftragRepository
{
    /// <summary>
    /// Stores the very object that was passed in, so changes a test makes to an order are visible
    /// here without another save.
    /// </summary>
    public Dictionary<Guid, Auftrag> Auftraege { get; } = [];
    public int Speicherungen { get; private set; }

    /// <summary>
    /// An unknown Id throws KeyNotFoundException from the dictionary indexer.
    /// </summary>
    public Task<Auftrag> LadenAsync(Guid id, CancellationToken cancellationToken = default) => Task.FromResult(Auftraege[id]);

    /// <summary>
    /// A null status lists every order.
    /// </summary>
    public Task<IReadOnlyList<Auftrag>> ListeAsync(AuftragStatus? status = null, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<Auftrag>>(Auftraege.Values.Where(a => status is null || a.Status == status).ToList());

    public Task SpeichernAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        Auftraege[auftrag.Id] = auftrag;
        // Counts every call, including repeated saves of the same order.
        Speicherungen++;
        return Task.CompletedTask;
    }

    public Task LoeschenAsync(Guid id, CancellationToken cancellationToken = default)
    {
        Auftraege.Remove(id);
        return Task.CompletedTask;
    }
}

/// <summary>Merkt sich jede gesendete Mail; wirft <see cref="Fehler"/>, falls gesetzt.</summary>
public sealed class MailAttrappe : IEmailVersand
{
    public bool IstKonfiguriert { get; set; } = true;
    public string? Hinweis => null;
    public Exception? Fehler { get; set; }
    public List<EmailNachricht> Gesendet { get; } = [];

    public Task SendenAsync(EmailNachricht nachricht, CancellationToken cancellationToken = default)
    {
        // The exception is thrown before recording, so a failed send never appears in Gesendet.
        if (Fehler is not null) throw Fehler;
        Gesendet.Add(nachricht);
        return Task.CompletedTask;
    }
}

/// <summary>CRM, das Kunden und Aufträge nur mitschreibt.</summary>
public sealed class CrmAttrappe : ICrmAdapter
{
    public string Name => "Test-CRM";
    public bool IstKonfiguriert => true;
    public string? Hinweis => null;
    public Exception? Fehler { get; set; }
    public List<Auftrag> Uebertragen { get; } = [];

    /// <summary>
    /// Always returns the same customer id. With Fehler set it returns a faulted task instead of
    /// throwing synchronously.
    /// </summary>
    public Task<string> KundeFindenOderAnlegenAsync(Kunde kunde, CancellationToken cancellationToken = default)
        => Fehler is null ? Task.FromResult("kunde-1") : Task.FromException<string>(Fehler);

    /// <summary>
    /// Ignores Fehler, so a configured failure only affects the customer lookup.
    /// </summary>
    public Task AuftragUebertragenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        Uebertragen.Add(auftrag);
        return Task.CompletedTask;
    }
}

/// <summary>Branchenablage im Speicher mit genau einer gewählten Branche.</summary>
public sealed class BranchenAttrappe(Branche branche) : IBranchenAblage
{
    public Task<IReadOnlyList<Branche>> ListeAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<Branche>>([branche]);

    public Task<string> GewaehltAsync(CancellationToken cancellationToken = default) => Task.FromResult(branche.Schluessel);

    /// <summary>
    /// Saves are discarded; listing and selection always report the branch passed to the
    /// constructor.
    /// </summary>
    public Task SpeichernAsync(Branche b, bool waehlen, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>Sprachmodell, das vorgegebene Antworten der Reihe nach liefert und die Eingaben mitschreibt.</summary>
public sealed class SkriptLlm(params Func<LlmAntwort>[] antworten) : ILlmClient, ILlmSitzung
{
    /// <summary>
    /// Index of the next prepared answer. A call past the last answer throws
    /// IndexOutOfRangeException, and an answer function that throws makes SendenAsync throw
    /// directly rather than return a faulted task.
    /// </summary>
    private int _naechste;
    public bool IstKonfiguriert { get; set; } = true;
    public string? SystemPrompt { get; private set; }
    public List<LlmEingabe> Eingaben { get; } = [];

    /// <summary>
    /// Returns itself as the session, keeps only the latest system prompt and ignores the tools.
    /// </summary>
    public ILlmSitzung SitzungStarten(string systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge)
    {
        SystemPrompt = systemPrompt;
        return this;
    }

    public Task<LlmAntwort> SendenAsync(LlmEingabe eingabe, CancellationToken cancellationToken = default, Action<string>? textStueck = null)
    {
        Eingaben.Add(eingabe);
        var antwort = antworten[_naechste++]();
        // The streaming callback receives the whole answer text in a single piece.
        textStueck?.Invoke(antwort.Text);
        return Task.FromResult(antwort);
    }

    public Task VorwaermenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    /// <summary>
    /// Builds an answer whose tool calls get the ids w0, w1 and so on by position, with each
    /// argument object serialized to a JsonElement.
    /// </summary>
    public static LlmAntwort Antwort(string text, params (string Name, object Argumente)[] aufrufe)
        => new(text, aufrufe.Select((a, i) => new WerkzeugAufruf("w" + i, a.Name, JsonSerializer.SerializeToElement(a.Argumente))).ToList());
}

public static class Vorgaenge
{
    /// <summary>
    /// Returns a fresh order on each call; a null felder becomes an empty list.
    /// </summary>
    public static Auftrag Neu(Kanal kanal = Kanal.Telefon, Dringlichkeit dringlichkeit = Dringlichkeit.Normal, string? aufgabe = null,
        IReadOnlyList<VorgangFeld>? felder = null) => new()
    {
        Kunde = new Kunde { Name = "Erika Muster", Telefonnummer = "+491701234567" },
        Anliegen = "Heizung ausgefallen",
        Aufgabe = aufgabe,
        Einsatzadresse = "Hauptstraße 5, 12345 Berlin",
        Dringlichkeit = dringlichkeit,
        Kanal = kanal,
        Zusammenfassung = "Heizung im ganzen Haus aus.",
        Felder = felder ?? []
    };
}
