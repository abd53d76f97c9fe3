using Einsatzklar.Core.Abstractions;

namespace Einsatzklar.Core.Pilot;

/// <summary>
/// Austauschbarer Dienst, der vor jedem Aufruf sein Budget prüft und nach jedem Aufruf den
/// Verbrauch verbucht – auch nach gescheitertem Aufruf. Ist das Budget erschöpft, kommt es nicht
/// mehr zur Anbindung ans Modell.
/// </summary>
public sealed class BudgetLlmClient : ILlmClient
{
    private readonly ILlmClient inner;

    public BudgetLlmClient(ILlmClient inner, LlmBudget budget)
    {
        this.inner = inner;
        Budget = budget;
    }

    public LlmBudget Budget { get; }
    public bool IstKonfiguriert => inner.IstKonfiguriert;
    /// <summary>
    /// Counts truncated answers across all sessions of this client. Truncation does not stop the
    /// budget.
    /// </summary>
    public int Abgeschnitten { get; private set; }

    public ILlmSitzung SitzungStarten(string? systemPrompt, IReadOnlyList<LlmWerkzeug> werkzeuge)
    {
        // Checked before an inner session is created, so a stopped budget never opens one.
        if (Budget.Gestoppt is not null)
        {
            throw new LlmBudgetGestopptException("Live-Test gesperrt: " + Budget.Gestoppt);
        }
        return new Sitzung(inner.SitzungStarten(systemPrompt, werkzeuge), Budget, () => Abgeschnitten++);
    }

    private sealed class Sitzung(ILlmSitzung inner, LlmBudget budget, Action abgeschnitten) : ILlmSitzung
    {
        private bool _erster = true;

        public async Task<LlmAntwort> SendenAsync(LlmEingabe eingabe, CancellationToken cancellationToken = default, Action<string>? textStueck = null)
        {
            var schaetzung = budget.VorAufruf(_erster);
            // Reset only after VorAufruf succeeded. A refused call leaves the next call counted as
            // the first.
            _erster = false;
            LlmAntwort antwort;
            try
            {
                antwort = await inner.SendenAsync(eingabe, cancellationToken, textStueck);
            }
            catch (Exception e)
            {
                // Kein Teilverbrauch ist bekannt: die geschätzte Obergrenze zählt trotzdem als Nutzung.
                budget.Fehlgeschlagen(schaetzung, e);
                // Rethrows the original exception. By this point the budget is already stopped.
                throw;
            }
            // Booked before the truncation check, so truncated answers count fully.
            budget.Verbuchen(schaetzung, antwort.Verbrauch);
            if (antwort.Abgeschnitten)
            {
                abgeschnitten();
            }
            return antwort;
        }

        /// <summary>
        /// Does not forward to the inner session, so warming up costs no budget and counts no call.
        /// </summary>
        public Task VorwaermenAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
