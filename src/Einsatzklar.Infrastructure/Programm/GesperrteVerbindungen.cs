/*
 * Defines the integration-test settings record and four adapters, for telephony, the language
 * model, e-mail and CRM, that refuse every action by throwing AbnahmeGesperrtException, whose
 * message names the blocked action. Each adapter implements its Core interface, so it can be
 * passed wherever that interface is expected and raises the exception instead of opening a
 * connection. Status properties return fixed values without throwing, so code that only reads
 * status keeps working.
 */
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Angaben für den Integrationstest: Basisadresse, Konto, Testrufnummer und Erlaubnisliste.
/// </summary>
public sealed record IntegrationstestKonfiguration(
    string BasisUrl,
    string AccountSid,
    string Testrufnummer,
    IReadOnlyList<string> Erlaubnisliste);

/// <summary>
/// Ersatzadapter für die Telefonie im Abnahmemodus. Jede Aktion scheitert sofort, ohne eine Verbindung
/// aufzubauen.
/// </summary>
public sealed class GesperrteTelefonie : ITelephony
{
    /// <summary>
    /// Unlike the other three adapters, telephony reports itself as configured and gives the reason
    /// it is blocked through Stoerung.
    /// </summary>
    public bool IstKonfiguriert => true;
    public string? Hinweis => null;
    public string Stoerung => "Abnahmemodus: Die Telefonie ist technisch gesperrt.";
    public string? TestZielnummer => null;

    /// <summary>Der Adapter meldet nie einen Anruf.</summary>
    public event Action<TelefonAnruf>? AnrufBegonnen { add { } remove { } }

    /// <summary>
    /// Each throwing member raises the exception as soon as it is called, before any Task exists,
    /// so the caller sees it synchronously rather than on await.
    /// </summary>
    public Task<string> TestanrufStartenAsync(CancellationToken cancellationToken = default) =>
        throw new AbnahmeGesperrtException("Testanruf");

    public Task WeiterleitenAsync(string anrufId, string zielnummer, CancellationToken cancellationToken = default) =>
        throw new AbnahmeGesperrtException("Weiterleitung");

    public Task AuflegenAsync(string anrufId, CancellationToken cancellationToken = default) =>
        throw new AbnahmeGesperrtException("Auflegen");

    public Task AnsageUndAuflegenAsync(string anrufId, string ansage, CancellationToken cancellationToken = default) =>
        throw new AbnahmeGesperrtException("Ansage");

    /// <summary>
    /// The connection check is the only telephony action that succeeds, returning a fixed text.
    /// </summary>
    public Task<string> VerbindungPruefenAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult("Abnahmemodus: keine Verbindungsprüfung.");
}

public sealed class GesperrterLlmClient : ILlmClient
{
    public bool IstKonfiguriert => false;
    /// <summary>
    /// Starting a session always throws, so no ILlmSitzung is ever produced.
    /// </summary>
    public ILlmSitzung SitzungStarten(string systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge) =>
        throw new AbnahmeGesperrtException("Claude");
}

public sealed class GesperrterEmailVersand : IEmailVersand
{
    public bool IstKonfiguriert => false;
    public string? Hinweis => "Abnahmemodus: Der E-Mail-Versand ist technisch gesperrt.";
    public Task SendenAsync(EmailNachricht nachricht, CancellationToken cancellationToken = default) =>
        throw new AbnahmeGesperrtException("E-Mail");
}

public sealed class GesperrtesCrm : ICrmAdapter
{
    public string Name => "gesperrt (Abnahmemodus)";
    public bool IstKonfiguriert => false;
    public string? Hinweis => "Abnahmemodus: Die CRM-Übertragung ist technisch gesperrt.";
    /// <summary>
    /// Both CRM operations use the same action name, so the message does not distinguish a customer
    /// lookup from an order transfer.
    /// </summary>
    public Task<string> KundeFindenOderAnlegenAsync(Kunde kunde, CancellationToken cancellationToken = default) =>
        throw new AbnahmeGesperrtException("CRM");
    public Task AuftragUebertragenAsync(Auftrag auftrag, CancellationToken cancellationToken = default) =>
        throw new AbnahmeGesperrtException("CRM");
}

/// <summary>
/// Wird von den Ersatzadaptern geworfen, wenn im Abnahmemodus eine gesperrte Aktion angefordert wird.
/// </summary>
public sealed class AbnahmeGesperrtException(string was)
    : InvalidOperationException($"Im Abnahmemodus gesperrt: {was}. Es wurde keine Verbindung aufgebaut.");
