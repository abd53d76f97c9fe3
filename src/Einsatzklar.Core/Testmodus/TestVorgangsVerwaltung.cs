using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Auftraege;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Core.Testmodus;

/// <summary>
/// Verwaltung der Testvorgänge: alles über der eigenen Test-Datenbank, also nur Vorgänge, die als
/// Testvorgang entstanden sind. Auflisten und Löschen der Testvorgänge. Testvorgänge bleiben, bis sie
/// der Einrichtende löscht.
///
/// Hier liegen nur das Ablegen, die Auflistung, das Löschen und die Anzeige der hypothetischen
/// Weiterverarbeitung.
/// </summary>
public sealed class TestVorgangsVerwaltung
{
    /// <summary>Der Hinweis zur Aufbewahrung neben der Testvorgänge-Liste.</summary>
    public const string AufbewahrungsHinweis =
        "Aufbewahrung: Testvorgänge und ihre Gesprächsverläufe bleiben gespeichert, bis Sie „Testdaten löschen“ wählen. " +
        "Die Löschfrist der echten Vorgänge gilt für sie nicht. Verwenden Sie im Testmodus nur erfundene Daten.";

    /// <summary>
    /// Every operation in this class reads and writes only this store, so listing and deleting
    /// never touch real orders.
    /// </summary>
    private readonly IAuftragRepository _testAblage;
    /// <summary>
    /// Optional. Without it, the hypothetical processing is always EmailUndCrm.
    /// </summary>
    private readonly BranchenVerwaltung? _branchen;
    private readonly ILogger _logger;

    public TestVorgangsVerwaltung(
        IAuftragRepository testAblage,
        BranchenVerwaltung? branchen = null,
        ILogger<TestVorgangsVerwaltung>? logger = null)
    {
        _testAblage = testAblage;
        _branchen = branchen;
        // A missing logger is replaced with a no-op one, so the log calls below need no null
        // check.
        _logger = logger ?? NullLogger<TestVorgangsVerwaltung>.Instance;
    }

    /// <summary>Meldet jede Änderung an der Test-Datenbank; die Oberfläche lädt neu.</summary>
    public event Action? Geaendert;

    /// <summary>
    /// Legt einen als Testvorgang gekennzeichneten Vorgang in der Test-Datenbank ab; andere Vorgänge
    /// werden abgewiesen.
    /// </summary>
    public async Task AblegenAsync(Auftrag vorgang, CancellationToken cancellationToken = default)
    {
        // The check runs before anything is written. A rejected order leaves the store unchanged
        // and raises no event.
        if (!vorgang.IstTest)
        {
            throw new InvalidOperationException("In die Test-Datenbank gehören nur Testvorgänge aus Test-Chat oder Sprachtest.");
        }

        await _testAblage.SpeichernAsync(vorgang, cancellationToken);
        _logger.LogInformation("Testvorgang in der Test-Datenbank abgelegt");
        // Raised only after the save has returned. If the save throws, the page is not told to
        // reload.
        Geaendert?.Invoke();
    }

    /// <summary>Alle Testvorgänge – nur die der eigenen Test-Datenbank.</summary>
    public Task<IReadOnlyList<Auftrag>> ListeAsync(CancellationToken cancellationToken = default) =>
        _testAblage.ListeAsync(null, cancellationToken);

    /// <summary>
    /// Löscht alle Testvorgänge – nur die der eigenen Test-Datenbank.
    /// </summary>
    public async Task<int> AlleLoeschenAsync(CancellationToken cancellationToken = default)
    {
        // Works on a snapshot taken at this moment. Orders added while deleting stay, and the
        // returned count is the snapshot size. If cancelled midway, some orders are already gone,
        // but no log entry is written and no event is raised.
        var alle = await _testAblage.ListeAsync(null, cancellationToken);
        foreach (var vorgang in alle)
        {
            await _testAblage.LoeschenAsync(vorgang.Id, cancellationToken);
        }

        _logger.LogInformation("{Anzahl} Testvorgänge gelöscht (nur Test-Datenbank)", alle.Count);
        // Raised even when nothing was deleted.
        Geaendert?.Invoke();
        return alle.Count;
    }

    /// <summary>
    /// Welche Weiterverarbeitung hätte der Vorgang bekommen? Für die Anzeige unter der Tabelle, damit
    /// das Üben echt wirkt, ohne etwas zu senden. Fehlt die Branche, gilt E-Mail und CRM.
    /// </summary>
    public async Task<Weiterverarbeitung> HypothetischeWeiterverarbeitungAsync(
        Auftrag vorgang, CancellationToken cancellationToken = default)
    {
        // Both a missing branch manager and an order without a task fall back to EmailUndCrm.
        if (_branchen is null || vorgang.Aufgabe is not { } schluessel)
        {
            return Weiterverarbeitung.EmailUndCrm;
        }

        try
        {
            var konfiguration = await _branchen.AktiveAsync(cancellationToken);
            // Keys are compared with ==, which is exact and case-sensitive. The first match wins,
            // and an unknown key falls back to EmailUndCrm.
            var aufgabe = konfiguration.Aufgaben.FirstOrDefault(a => a.Schluessel == schluessel);
            return aufgabe?.Weiterverarbeitung ?? Weiterverarbeitung.EmailUndCrm;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation still propagates. Any other failure is logged by type name only,
            // without the message, and the display falls back to EmailUndCrm.
            _logger.LogWarning(
                "Branchenkonfiguration nicht lesbar ({Fehlertyp})", ex.GetType().Name);
            return Weiterverarbeitung.EmailUndCrm;
        }
    }

    /// <summary>
    /// Der Anzeigesatz unter der Testvorgänge-Tabelle. <paramref name="emailEmpfaenger"/> und
    /// <paramref name="crmName"/> sind <c>null</c>, wo der jeweilige Weg nicht eingerichtet ist; die
    /// Anzeige nennt den Weg dann ohne Ziel, statt ein erfundenes zu zeigen.
    /// </summary>
    public static string HypothetischText(Weiterverarbeitung weiter, string? emailEmpfaenger, string? crmName)
    {
        var teile = new List<string>();
        // E-mail and CRM are checked independently, so either, both or neither may appear. With
        // both, the text reads "per E-Mail an <recipient> und ins CRM (HubSpot)".
        if (AuftragsVerwaltung.MitEmail(weiter))
        {
            teile.Add(emailEmpfaenger is null
                ? "per E-Mail (E-Mail ist nicht eingerichtet)"
                : "per E-Mail an " + emailEmpfaenger);
        }
        if (AuftragsVerwaltung.MitCrm(weiter))
        {
            teile.Add(crmName is null
                ? "ins CRM (CRM ist nicht eingerichtet)"
                : "ins CRM (" + crmName + ")");
        }

        // An empty list means the order would only be saved. Both sentences end by stating that
        // nothing is sent in test mode.
        return teile.Count == 0
            ? "Würde nach der Freigabe nur gespeichert (keine E-Mail, kein CRM). Im Testmodus wird nichts gesendet."
            : "Würde nach der Freigabe " + string.Join(" und ", teile) + " gehen. Im Testmodus wird nichts gesendet.";
    }
}
