using System.Runtime.CompilerServices;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Pilot;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Sprachdienste für den Integrationstest.
///
/// Unabhängig von der Feldregler-Aktivierung muss der ganze
/// Telefon-&gt;Azure-STT-&gt;Kern-&gt;Azure-TTS-&gt;Telefon-Pfad gemessen sein (Spez
/// §20.1). Also immer konfiguriert — das Budget im BudgetSprachdienst greift
/// trotzdem: kein Sprachverbrauch ohne zugelassenen Testanruf, und Erkennung
/// samt Ausgabe stoppen zusammen (§27). Besitzer der Azure-Dienste ist der
/// Integrationstest selbst; diese Hülle gibt nichts frei.
/// </summary>
public sealed class IntegrationstestSprache : ISpeechToText, ITextToSpeech, IDisposable
{
    private readonly ISpeechToText _erkennung;
    private readonly ITextToSpeech _ausgabe;
    private readonly IntegrationstestTelefonie _telefonie;
    private readonly IDisposable? _besitz;

    private int _erkennungen;

    public IntegrationstestSprache(ISpeechToText erkennung, ITextToSpeech ausgabe,
        IntegrationstestTelefonie telefonie, IDisposable? besitz = null)
    {
        _erkennung = erkennung;
        _ausgabe = ausgabe;
        _telefonie = telefonie;
        _besitz = besitz;
    }

    public bool IstKonfiguriert => _erkennung.IstKonfiguriert && _ausgabe.IstKonfiguriert;

    /// <summary>
    /// Each call builds a fresh BudgetSprachdienst over the same services and the call's budget.
    /// Without an admitted call it throws before any service is touched.
    /// </summary>
    private (BudgetSprachdienst Budget, string AnrufId, CancellationToken SchlussToken) Zugang()
    {
        if (!_telefonie.SprachZugang(out var anrufId, out var schlussToken, out var budget))
            throw new SprachBudgetGestopptException(
                "Azure-Sprachdienste im Integrationstest nur während eines zugelassenen Testanrufs");

        // Pro Anruf je eine Erkennung und eine Ausgabe; jeder Budget-Aussteller
        // gehört zu genau einem Verbund.
        var teilnehmer = new BudgetSprachdienst(_erkennung, _ausgabe, budget, "Integrationstest");
        return (teilnehmer, anrufId, schlussToken);
    }

    public async IAsyncEnumerable<Transkript> ErkennenAsync(IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // In an async iterator this runs on the first MoveNextAsync, not when ErkennenAsync is
        // called. A refused access never changes the counter.
        var (teilnehmer, anrufId, schlussToken) = Zugang();
        // Serverweit höchstens eine offene Erkennung: das Budget ist je
        // (Anruf, kind) ein Einzel-Slot, und mehrere Anrufe dürfen nicht
        // gegeneinander verdrängen. Der Integrationstest führt ohnehin nur
        // einen Anruf.
        if (Interlocked.Increment(ref _erkennungen) > 1)
        {
            // Undoes the increment, so a refused attempt does not block the next one.
            Interlocked.Decrement(ref _erkennungen);
            throw new SprachBudgetGestopptException(
                "Im Integrationstest läuft höchstens eine Erkennung gleichzeitig");
        }

        // Either the caller's cancellation or the end of the call cancels recognition.
        using var verbund = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, schlussToken);
        var enumerator = teilnehmer.ErkennenAsync(audio, verbund.Token)
            .GetAsyncEnumerator(verbund.Token);
        try
        {
            bool weiter;
            while (true)
            {
                // Failures other than cancellation tell the call that speech stopped before
                // rethrowing. Cancellation is not reported. C# forbids yield return inside a try
                // with catch, so only MoveNextAsync is wrapped.
                try { weiter = await enumerator.MoveNextAsync(); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _telefonie.SprachGestoppt(anrufId); throw; }
                if (!weiter)
                {
                    // Ablauf des Sprachzugangs beendet die Erkennung still;
                    // dass genau deshalb kein Transkript mehr kommt, muss der
                    // Anruf erfahren — sonst bleibt der mitgehörende Innenring
                    // an der Erkennung hängen, die nichts mehr liefern kann.
                    if (teilnehmer.Budget.Gestoppt != null) _telefonie.SprachGestoppt(anrufId);
                    break;
                }
                yield return enumerator.Current;
            }
        }
        finally
        {
            // The enumerator is disposed before the slot is released, so a new recognition never
            // overlaps the old one.
            await enumerator.DisposeAsync();
            Interlocked.Decrement(ref _erkennungen);
        }
    }

    public async Task<ReadOnlyMemory<byte>> SprechenAsync(string text, CancellationToken cancellationToken = default)
    {
        var (teilnehmer, anrufId, schlussToken) = Zugang();
        using var verbund = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, schlussToken);
        try { return await teilnehmer.SprechenAsync(text, verbund.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException) { _telefonie.SprachGestoppt(anrufId); throw; }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> SprechenGestreamtAsync(string text,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (teilnehmer, anrufId, schlussToken) = Zugang();
        using var verbund = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, schlussToken);
        // await using also disposes the inner enumerator when the consumer stops early.
        await using var enumerator = teilnehmer.SprechenGestreamtAsync(text, verbund.Token)
            .GetAsyncEnumerator(verbund.Token);
        while (true)
        {
            try
            {
                if (!await enumerator.MoveNextAsync()) break;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { _telefonie.SprachGestoppt(anrufId); throw; }
            yield return enumerator.Current;
        }
    }

    /// <summary>
    /// Only the owned object is disposed; recognition and output stay with their owner.
    /// </summary>
    public void Dispose() => _besitz?.Dispose();
}
