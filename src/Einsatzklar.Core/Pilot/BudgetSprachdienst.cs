using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Einsatzklar.Core.Abstractions;

namespace Einsatzklar.Core.Pilot;

/// <summary>
/// Sprachdienst, der die Kosten- und Laufzeitgrenzen des Pilotlaufs durchsetzt und den
/// Fortgang protokolliert. Er umschließt die eigentlichen Dienste: vor jedem Audioteil fragt
/// er das Budget, wie viel davon noch erlaubt ist, und beendet die Erkennung, sobald die
/// Grenze erreicht oder der Lauf gestoppt ist.
/// </summary>
public sealed class BudgetSprachdienst : ISpeechToText, ITextToSpeech, IDisposable
{
    private ISpeechToText _erkennung;
    private ITextToSpeech _ausgabe;
    private string _quelle;
    private IDisposable? _besitz;

    /// <summary>
    /// Ordnet jedem gelieferten Audiopuffer den Text zu, aus dem er synthetisiert wurde,
    /// ohne den Puffer selbst am Leben zu halten.
    /// </summary>
    private readonly ConditionalWeakTable<byte[], string> _herkunft = [];

    /// <summary>
    /// <paramref name="quelle"/> benennt die Partei, unter der Erkanntes und Synthetisiertes
    /// protokolliert wird; <paramref name="besitz"/> wird mit diesem Dienst freigegeben.
    /// </summary>
    public BudgetSprachdienst(
        ISpeechToText erkennung,
        ITextToSpeech ausgabe,
        SprachBudget budget,
        string quelle,
        IDisposable? besitz = null)
    {
        _erkennung = erkennung;
        _ausgabe = ausgabe;
        _quelle = quelle;
        _besitz = besitz;
        Budget = budget;
    }

    public SprachBudget Budget { get; }

    public bool IstKonfiguriert => _erkennung.IstKonfiguriert && _ausgabe.IstKonfiguriert;

    /// <summary>
    /// Text, aus dem ein von <see cref="SprechenAsync"/> oder <see cref="SprechenGestreamtAsync"/>
    /// geliefertes Audioteil synthetisiert wurde, oder null, wenn das Teil unbekannt ist.
    /// Zugeordnet wird über das zugrunde liegende Array.
    /// </summary>
    public string? Herkunft(ReadOnlyMemory<byte> stueck)
    {
        // The lookup goes through the backing array, so a slice of a remembered buffer finds the
        // same text. Memory that is not backed by an array always yields null.
        return MemoryMarshal.TryGetArray<byte>(stueck, out ArraySegment<byte> segment)
               && segment.Array is { } array
               && _herkunft.TryGetValue(array, out var quelle)
               ? quelle
               : null;
    }

    private ReadOnlyMemory<byte> Merken(ReadOnlyMemory<byte> stueck, string text)
    {
        if (MemoryMarshal.TryGetArray<byte>(stueck, out ArraySegment<byte> segment)
            && segment.Array is { } array)
            _herkunft.AddOrUpdate(array, text);
        return stueck;
    }

    /// <summary>
    /// Liefert einen Sprachdienst über dieselben Dienste und dasselbe Budget, der unter einer
    /// anderen Quelle protokolliert. Er gibt die umschlossenen Dienste nicht frei.
    /// </summary>
    public BudgetSprachdienst Als(string andereQuelle) => new(_erkennung, _ausgabe, Budget, andereQuelle);

    public async IAsyncEnumerable<Transkript> ErkennenAsync(
        IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Iterator bodies run only when enumeration starts, so this check happens on the first
        // MoveNextAsync, not at the call.
        Budget.VorErkennung();
        var aufzaehlung = _erkennung.ErkennenAsync(Begrenzt(audio, cancellationToken), cancellationToken)
            .GetAsyncEnumerator(cancellationToken);
        try
        {
            while (true)
            {
                bool weiter;
                // Only MoveNextAsync is wrapped, because C# forbids yield return inside a try that
                // has a catch clause.
                try
                {
                    weiter = await aufzaehlung.MoveNextAsync();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Budget.Fehlgeschlagen(e);
                    throw;
                }
                if (!weiter)
                    yield break;
                // Only final transcripts are logged; interim results are passed through unlogged.
                if (aufzaehlung.Current.IstEndgueltig)
                    Budget.Protokollieren(_quelle, "Erkannt", aufzaehlung.Current.Text);
                yield return aufzaehlung.Current;
            }
        }
        finally
        {
            // Also runs when the consumer stops early, so the inner recognition is always
            // released.
            await aufzaehlung.DisposeAsync();
        }
    }

    private async IAsyncEnumerable<ReadOnlyMemory<byte>> Begrenzt(
        IAsyncEnumerable<ReadOnlyMemory<byte>> audio,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Reicht nur so viel Audio weiter, wie das Budget erlaubt; ist die Grenze erreicht
        // oder der Lauf gestoppt, endet die Aufzählung.
        await foreach (ReadOnlyMemory<byte> aktuell in audio.WithCancellation(cancellationToken))
        {
            var erlaubt = Budget.AudioErlaubt(aktuell.Length);
            if (erlaubt > 0)
                yield return aktuell[..erlaubt];
            // Stops the whole stream once a part was cut or the run was stopped. Example: with
            // 1000 bytes still allowed and a 3200-byte part, the first 1000 bytes are passed on
            // and the stream then ends. When nothing is allowed, nothing is passed on.
            if (erlaubt < aktuell.Length || Budget.Gestoppt is not null)
                yield break;
        }
    }

    public async Task<ReadOnlyMemory<byte>> SprechenAsync(string text, CancellationToken cancellationToken = default)
    {
        Budget.VorSynthese(text);
        // Logged before synthesis, so the text appears even if synthesis fails.
        Budget.Protokollieren(_quelle, "Synthese", text);
        try
        {
            var stueck = await _ausgabe.SprechenAsync(text, cancellationToken);
            return Merken(stueck, text);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Budget.Fehlgeschlagen(e);
            throw;
        }
    }

    public async IAsyncEnumerable<ReadOnlyMemory<byte>> SprechenGestreamtAsync(
        string text,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        Budget.VorSynthese(text);
        Budget.Protokollieren(_quelle, "Synthese", text);
        var aufzaehlung = _ausgabe.SprechenGestreamtAsync(text, cancellationToken).GetAsyncEnumerator(cancellationToken);
        try
        {
            while (true)
            {
                bool weiter;
                try
                {
                    weiter = await aufzaehlung.MoveNextAsync();
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Budget.Fehlgeschlagen(e);
                    throw;
                }
                if (!weiter)
                    yield break;
                yield return Merken(aufzaehlung.Current, text);
            }
        }
        finally
        {
            await aufzaehlung.DisposeAsync();
        }
    }

    /// <summary>
    /// Only the owned object is released; the wrapped services are released only if they are that
    /// object.
    /// </summary>
    public void Dispose() => _besitz?.Dispose();
}
