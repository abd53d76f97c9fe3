using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Einsatzklar.Core.Auftraege;

/// <summary>
/// Trennlinie zwischen „alles, was der Assistent meldet“ und „alles, was das Büro
/// gelten lässt“. Freigeben überträgt an CRM (falls angebunden) und E-Mail.
/// </summary>
public sealed class AuftragsVerwaltung
{
    private readonly IAuftragRepository _ablage;
    private readonly ICrmAdapter _crm;
    private readonly IEmailVersand? _email;
    private readonly AuftragsEinstellungen _einstellungen;
    private readonly TimeProvider _zeit;
    private readonly ILogger _logger;
    private readonly BranchenVerwaltung? _branchen;

    public AuftragsVerwaltung(
        IAuftragRepository ablage,
        ICrmAdapter crm,
        IEmailVersand? email = null,
        AuftragsEinstellungen? einstellungen = null,
        TimeProvider? zeit = null,
        ILogger<AuftragsVerwaltung>? logger = null,
        BranchenVerwaltung? branchen = null)
    {
        _ablage = ablage;
        _crm = crm;
        _email = email;
        // Without settings the defaults of AuftragsEinstellungen apply; without a time source the
        // system clock is used.
        _einstellungen = einstellungen ?? new AuftragsEinstellungen();
        _zeit = zeit ?? TimeProvider.System;
        _logger = logger ?? NullLogger<AuftragsVerwaltung>.Instance;
        _branchen = branchen;
    }

    /// <summary>Das angebundene CRM.</summary>
    public ICrmAdapter Crm => _crm;

    /// <summary>Der E-Mail-Versand.</summary>
    public IEmailVersand? Email => _email;

    /// <summary>Notfall-E-Mail und Aufbewahrung.</summary>
    public AuftragsEinstellungen Einstellungen => _einstellungen;

    /// <summary>
    /// Meldung, dass sich die Liste geändert hat — für die Oberfläche, die sie
    /// nur holt, wenn sie gezeigt wird.
    /// </summary>
    public event Action? Geaendert;

    /// <summary>
    /// Aus einem Anruf entstanden. Noch keine Übertragung, noch keine Mail –
    /// erst beim Freigeben, damit das Büro vorher korrigieren kann. Ausnahme:
    /// Mit <see cref="AuftragsEinstellungen.NotfallmailSofort"/> geht ein Notfall
    /// gleich als ungeprüfte Notfall-E-Mail raus; ein Fehlschlag wird am Auftrag vermerkt.
    /// </summary>
    public async Task AblegenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        // Stored before any mail attempt, so the order exists even if sending fails or is
        // cancelled.
        await _ablage.SpeichernAsync(auftrag, cancellationToken);
        _logger.LogInformation("Auftrag abgelegt ({Kanal}, {Dringlichkeit})", auftrag.Kanal, auftrag.Dringlichkeit);
        Geaendert?.Invoke();

        // An emergency mail goes out only for a non-test emergency, with the setting on, a
        // configured mail service and a task that includes email. The task lookup runs last, only
        // after all cheaper checks have passed.
        if (!_einstellungen.NotfallmailSofort || auftrag.Dringlichkeit != Dringlichkeit.Notfall || auftrag.IstTest
            || _email is not { IstKonfiguriert: true } versand || !MitEmail(await WeiterverarbeitungAsync(auftrag, cancellationToken)))
            return;
        try
        {
            await versand.SendenAsync(AuftragsMail.NotfallUngeprueft(auftrag), cancellationToken);
            // Marked only after a successful send. The fingerprint is taken from the same state
            // the mail was built from, so a later unchanged approval matches it.
            auftrag.NotfallmailGesendet(_zeit.GetLocalNow(), AuftragsMail.Fingerabdruck(auftrag));
            _logger.LogInformation("Notfall-E-Mail (ungeprüft) gesendet");
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            _logger.LogWarning("Notfall-E-Mail fehlgeschlagen ({Fehlertyp})", fehler.GetType().Name);
            auftrag.EmailFehlgeschlagen(fehler.Message);
        }

        // This second save keeps the sent mark or the failure note.
        await _ablage.SpeichernAsync(auftrag, cancellationToken);
        Geaendert?.Invoke();
    }

    /// <summary>Was die Aufgabe vorsieht; ohne bekannte Aufgabe gilt E-Mail und CRM.</summary>
    public async Task<Weiterverarbeitung> WeiterverarbeitungAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        // Without a branch configuration, or without a task on the order, both channels apply.
        if (_branchen is null || auftrag.Aufgabe is not { } schluessel)
        {
            return Weiterverarbeitung.EmailUndCrm;
        }

        try
        {
            var stand = await _branchen.AktiveAsync(cancellationToken);
            // A key that is not found in the current configuration also falls back to both
            // channels.
            return stand.Aufgaben.FirstOrDefault(a => a.Schluessel == schluessel)?.Weiterverarbeitung
                ?? Weiterverarbeitung.EmailUndCrm;
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            // An unreadable configuration must not block approving or sending; it is logged and
            // treated like a missing task.
            _logger.LogWarning(
                "Branchenkonfiguration nicht lesbar ({Fehlertyp}); Weiterverarbeitung wie bisher",
                fehler.GetType().Name);
            return Weiterverarbeitung.EmailUndCrm;
        }
    }

    /// <summary>
    /// Any Weiterverarbeitung other than Email, Crm and EmailUndCrm enables neither channel.
    /// </summary>
    public static bool MitEmail(Weiterverarbeitung w) => w == Weiterverarbeitung.Email || w == Weiterverarbeitung.EmailUndCrm;
    public static bool MitCrm(Weiterverarbeitung w) => w == Weiterverarbeitung.Crm || w == Weiterverarbeitung.EmailUndCrm;

    public Task<IReadOnlyList<Auftrag>> ListeAsync(AuftragStatus? status = null, CancellationToken cancellationToken = default)
        => _ablage.ListeAsync(status, cancellationToken);

    public Task<Auftrag> LadenAsync(Guid id, CancellationToken cancellationToken = default)
        => _ablage.LadenAsync(id, cancellationToken);

    public async Task SpeichernAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        await _ablage.SpeichernAsync(auftrag, cancellationToken);
        Geaendert?.Invoke();
    }

    private static void TestSperre(Auftrag auftrag)
    {
        if (auftrag.IstTest) throw new TestauftragGesperrtException();
    }

    /// <summary>
    /// Freigeben: ins CRM und per E-Mail, wie es die Weiterverarbeitung der
    /// Aufgabe vorsieht. Ein Fehlschlag bleibt am Eintrag; die geprüfte Fassung
    /// ist abgelegt und lässt sich erneut versuchen.
    /// </summary>
    public async Task FreigebenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        TestSperre(auftrag);

        // The task is read before Freigeben, and the order is saved right after it. That way the
        // approved state is stored even if CRM or email fail later. CRM runs before email, and
        // both calls look up the task again and repeat their own checks.
        var weiter = await WeiterverarbeitungAsync(auftrag, cancellationToken);
        auftrag.Freigeben(_zeit.GetLocalNow());
        await _ablage.SpeichernAsync(auftrag, cancellationToken);
        _logger.LogInformation("Auftrag freigegeben ({Weiterverarbeitung})", weiter);
        Geaendert?.Invoke();

        if (MitCrm(weiter))
        {
            await UebertragenAsync(auftrag, cancellationToken);
        }

        if (MitEmail(weiter))
        {
            await EmailSendenAsync(auftrag, cancellationToken);
        }
    }

    /// <summary>
    /// Per E-Mail an das Büro. Nach einer Notfall-E-Mail geht nur dann eine
    /// korrigierte Fassung raus, wenn sich die Angaben geändert haben. Ein
    /// Fehlschlag wird am Auftrag vermerkt.
    /// </summary>
    public async Task EmailSendenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        TestSperre(auftrag);
        // Also called directly to retry a failed send, so it checks status and task itself.
        if (auftrag.Status == AuftragStatus.ZuPruefen)
            throw new InvalidOperationException("Nur freigegebene Vorgänge dürfen per E-Mail raus.");
        if (!MitEmail(await WeiterverarbeitungAsync(auftrag, cancellationToken)))
            throw new InvalidOperationException("Für die Aufgabe dieses Vorgangs ist keine E-Mail vorgesehen.");
        var versand = _email;
        // Without a configured mail service nothing is sent, recorded or saved.
        if (versand is null || !versand.IstKonfiguriert) return;
        try
        {
            // Once an emergency mail has gone out, the regular mail is never sent. Only the
            // unchanged case or the corrected version follows.
            if (auftrag.NotfallmailGesendetAm is { } erste)
            {
                if (auftrag.NotfallmailFingerabdruck == AuftragsMail.Fingerabdruck(auftrag))
                {
                    // Angaben seit der Notfall-E-Mail unverändert: sie gilt als
                    // die gesendete E-Mail, eine zweite geht nicht raus.
                    auftrag.EmailGesendet(erste);
                    _logger.LogInformation("Notfall unverändert freigegeben, keine zweite E-Mail");
                }
                else
                {
                    await versand.SendenAsync(AuftragsMail.NotfallKorrigiert(auftrag), cancellationToken);
                    auftrag.EmailGesendet(_zeit.GetLocalNow());
                    _logger.LogInformation("Korrigierte Notfall-E-Mail gesendet");
                }
            }
            else
            {
                await versand.SendenAsync(AuftragsMail.Erstellen(auftrag), cancellationToken);
                auftrag.EmailGesendet(_zeit.GetLocalNow());
                _logger.LogInformation("Auftrag per E-Mail gesendet");
            }
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            _logger.LogWarning("E-Mail-Versand fehlgeschlagen ({Fehlertyp})", fehler.GetType().Name);
            auftrag.EmailFehlgeschlagen(fehler.Message);
        }

        // Saved in both outcomes, so the sent mark or the error message is kept.
        await _ablage.SpeichernAsync(auftrag, cancellationToken);
        Geaendert?.Invoke();
    }

    /// <summary>
    /// Ins CRM übertragen: erst den Kunden finden oder anlegen, dann den
    /// Auftrag übertragen.
    /// </summary>
    public async Task UebertragenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        TestSperre(auftrag);
        if (auftrag.Status == AuftragStatus.ZuPruefen)
            throw new InvalidOperationException("Nur freigegebene Vorgänge dürfen ins CRM.");
        if (!MitCrm(await WeiterverarbeitungAsync(auftrag, cancellationToken)))
            throw new InvalidOperationException("Für die Aufgabe dieses Vorgangs ist keine CRM-Übertragung vorgesehen.");
        if (!_crm.IstKonfiguriert) return;
        try
        {
            // Ein schon angelegter Kunde wird wiederverwendet, sonst entstünden
            // bei jeder wiederholten Übertragung Dubletten.
            if (auftrag.Kunde.CrmId is null)
                auftrag.Kunde.CrmId = await _crm.KundeFindenOderAnlegenAsync(auftrag.Kunde, cancellationToken);
            // A CrmId obtained above is saved below even if this transfer fails, so a retry reuses
            // the customer.
            await _crm.AuftragUebertragenAsync(auftrag, cancellationToken);
            auftrag.CrmUebertragen(_zeit.GetLocalNow());
            _logger.LogInformation("Auftrag an {Crm} übertragen", _crm.Name);
        }
        catch (Exception fehler) when (fehler is not OperationCanceledException)
        {
            _logger.LogWarning("Übertragung an {Crm} fehlgeschlagen ({Fehlertyp})",
                _crm.Name, fehler.GetType().Name);
            auftrag.CrmFehlgeschlagen(fehler.Message);
        }

        await _ablage.SpeichernAsync(auftrag, cancellationToken);
        Geaendert?.Invoke();
    }

    /// <summary>Löscht den Auftrag aus der Ablage.</summary>
    public async Task LoeschenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        await _ablage.LoeschenAsync(auftrag.Id, cancellationToken);
        _logger.LogInformation("Auftrag gelöscht");
        Geaendert?.Invoke();
    }

    /// <summary>
    /// Löscht den Gesprächsverlauf der erledigten Vorgänge, deren Erledigung
    /// länger als die eingestellte Aufbewahrung zurückliegt. Gibt die Zahl der
    /// bereinigten Vorgänge zurück.
    /// </summary>
    public async Task<int> VerlaeufeBereinigenAsync(CancellationToken cancellationToken = default)
    {
        if (_einstellungen.VerlaufBereinigungGesperrt)
        {
            _logger.LogInformation("Verlaufsbereinigung gesperrt (Abnahmemodus); es wurde nichts gelöscht");
            return 0;
        }

        var jetzt = _zeit.GetLocalNow();
        // A negative retention is clamped to 0, which makes the limit now. Example: 30 days gives
        // now minus 30 days; -5 gives now.
        var grenze = jetzt.AddDays(-Math.Max(0, _einstellungen.VerlaufAufbewahrungTage));
        var ergebnis = await _ablage.VerlaeufeBereinigenAsync(jetzt, grenze, cancellationToken);
        // Only deleted histories count for the return value and the event; the old-copy counts are
        // only logged.
        var anzahl = ergebnis.Geloescht;
        if (ergebnis.AltkopienNachgeholt > 0)
        {
            _logger.LogInformation(
                "{Anzahl} historische Verlaufskopien nachträglich gelöscht", ergebnis.AltkopienNachgeholt);
        }

        if (ergebnis.AltkopienUngeklaert > 0)
        {
            _logger.LogWarning(
                "{Anzahl} historische Verlaufskopien ohne eindeutige Zuordnung zu einem gelöschten Gesprächsverlauf; unverändert gelassen",
                ergebnis.AltkopienUngeklaert);
        }

        if (anzahl > 0)
        {
            _logger.LogInformation("{Anzahl} Gesprächsverläufe nach Ablauf der Frist gelöscht", anzahl);
            Geaendert?.Invoke();
        }

        return anzahl;
    }

    /// <summary>Fertig bearbeitet.</summary>
    public async Task ErledigenAsync(Auftrag auftrag, CancellationToken cancellationToken = default)
    {
        // There is no test lock here, so test orders can be completed.
        auftrag.Erledigen(_zeit.GetLocalNow());
        await _ablage.SpeichernAsync(auftrag, cancellationToken);
        Geaendert?.Invoke();
    }
}
