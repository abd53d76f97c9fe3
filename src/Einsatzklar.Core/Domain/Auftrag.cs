namespace Einsatzklar.Core.Domain;

/// <summary>
/// Ein Vorgang (Anliegen) aus einem Gespräch, dargestellt für das Cockpit:
/// gebündelte Kontaktdaten und Anliegen — bereit zur Übergabe (ADR-0007).
/// Jede Zeile im Cockpit entspricht genau einem Vorgang; die Sitzung ist ihm
/// über <see cref="GespraechId"/> zugeordnet.
/// </summary>
public class Auftrag
{
    // ── Identität ────────────────────────────────────────────────────────────

    /// <summary>Stabile Id des Vorgangs (ADR-0012).</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Zugehörige Gesprächssitzung — eines Anrufs oder des Testchats (ADR-0011).</summary>
    public Guid GespraechId { get; init; } = Guid.NewGuid();

    /// <summary>
    /// Position des Vorgangs innerhalb der Sitzung (beginnend bei 1). Bestimmt die
    /// Listenreihenfolge im Cockpit.
    /// </summary>
    public int Reihenfolge { get; init; } = 1;


    /// <summary>
    /// KI-Einschätzung, welche Art Vorgang vorliegt, angelehnt an die
    /// Materialarten des CRM: „SERVICE" (Wartung), „REPAIR"
    /// (Reparatur), „PROJECT" (neues Projekt) oder „UNKLAR" (ADR-0007).
    /// </summary>
    public string? Aufgabe { get; init; }

    /// <summary>
    /// Ob die Angaben des Vorgangs unvollständig sind; <c>null</c>, wenn keine
    /// Einschätzung vorliegt.
    /// </summary>
    public bool? Unvollstaendig { get; init; }

    /// <summary>
    /// <c>true</c>, wenn der Vorgang aus einem Testchat stammt (ADR-0011).
    /// </summary>
    public bool IstTest => Kanal == Kanal.TestChat;

    /// <summary>
    /// Freitext-Gesprächsverlauf inkl. Zeitstempel und Sprecherangabe.
    /// </summary>
    public string? Gespraechsverlauf { get; set; }

    // ── Vorgangs-Zusammenfassung + Daten ─────────────────────────────────────
    /// <summary>
    /// KI-generierte Vorgangs-Zusammenfassung als freier Klartext; Gegenstand und
    /// Anliegen trägt das Feld <c>Anliegen</c> (ADR-0007).
    /// </summary>
    public string Zusammenfassung { get; set; } = "";

    /// <summary>Der Anrufer.</summary>
    public required Kunde Kunde { get; set; }

    /// <summary>Anliegen des Anrufers.</summary>
    public required string Anliegen { get; set; }

    /// <summary>
    /// Ordnungsdimension „Gewerk" (ADR-0006) — als Daten, nicht als Vorgangsart.
    /// </summary>
    public string? Gewerk { get; set; }

    /// <summary>
    /// Ort des Einsatzes (ADR-0007).
    /// </summary>
    public string? Einsatzadresse { get; set; }

    /// <summary>
    /// Gesprochene Rückrufnummer, falls der Anrufer eine angibt (ADR-0007).
    /// </summary>
    public string? Rueckrufwunsch { get; set; }

    /// <summary>
    /// Kanal is fixed when the object is built, so IstTest cannot change later. Dringlichkeit stays
    /// settable.
    /// </summary>
    public Dringlichkeit Dringlichkeit { get; set; }
    public Kanal Kanal { get; init; }

    /// <summary>
    /// Felder des Vorgangscockpits (ADR-0019), siehe <see cref="VorgangFeld"/>.
    /// </summary>
    public IReadOnlyList<VorgangFeld> Felder { get; init; } = Array.Empty<VorgangFeld>();

    // ── Statusmaschine (Kapitel 15) ─────────────────────────────────────────
    public AuftragStatus Status { get; private set; }
    /// <summary>
    /// Only Freigeben and Erledigen set these two stamps. Restoration through Wiederherstellen is
    /// the other way they get a value.
    /// </summary>
    public DateTimeOffset? FreigegebenAm { get; private set; }
    public DateTimeOffset? ErledigtAm { get; private set; }
    public DateTimeOffset? CrmUebertragenAm { get; private set; }
    /// <summary>
    /// CrmFehler holds the most recent failure. A failure leaves CrmUebertragenAm from an earlier
    /// success in place, so both can be filled at once.
    /// </summary>
    public string? CrmFehler { get; private set; }
    public DateTimeOffset? EmailGesendetAm { get; private set; }
    public string? EmailFehler { get; private set; }
    /// <summary>Wann die Notfallmail gesendet wurde — bleibt gefüllt auch nach
    /// Freigabe und Erledigung.</summary>
    public DateTimeOffset? NotfallmailGesendetAm { get; private set; }
    /// <summary>Fingerabdruck des zuletzt gemeldeten Stands — gegen Doppelmeldungen
    /// bei unverändertem Stand.</summary>
    public string? NotfallmailFingerabdruck { get; private set; }

    /// <summary>
    /// Gesprächsverlauf löschen — löst keinen Statusübergang aus (ADR-0010).
    /// </summary>
    public void VerlaufLoeschen(DateTimeOffset zeitpunkt)
    {
        // Only the transcript is removed. Summary, Anliegen, Felder and Status stay as they are.
        // Calling this again overwrites the stamp.
        Gespraechsverlauf = null;
        VerlaufGeloeschtAm = zeitpunkt;
    }

    /// <summary>Stempel des manuellen Löschvorgangs; bleibt bestehen.</summary>
    public DateTimeOffset? VerlaufGeloeschtAm { get; private set; }

    /// <summary>Zeitpunkt der Anruferfassung.</summary>
    public DateTimeOffset ErstelltAm { get; init; } = DateTimeOffset.Now;
    /// <summary>
    /// CRM and email bookkeeping is independent of Status. It may be called in any state and more
    /// than once, and the newest timestamp wins.
    /// </summary>
    public void CrmUebertragen(DateTimeOffset zeitpunkt)
    {
        CrmUebertragenAm = zeitpunkt;
        // A successful transfer clears the error, so an earlier failure is no longer visible.
        CrmFehler = null;
    }
    public void CrmFehlgeschlagen(string fehler) => CrmFehler = fehler;

    public void EmailGesendet(DateTimeOffset zeitpunkt)
    {
        EmailGesendetAm = zeitpunkt;
        EmailFehler = null;
    }
    /// <summary>
    /// Does not touch EmailGesendetAm. A previous successful send keeps its stamp.
    /// </summary>
    public void EmailFehlgeschlagen(string fehler) => EmailFehler = fehler;
    public void NotfallmailGesendet(DateTimeOffset zeitpunkt, string fingerabdruck)
    {
        NotfallmailGesendetAm = zeitpunkt;
        NotfallmailFingerabdruck = fingerabdruck;
        // EmailFehler is shared by the regular email and the emergency mail. A sent emergency mail
        // also clears an error left by the regular email.
        EmailFehler = null;
    }

    /// <summary>
    /// Only ZuPruefen can become Freigegeben. A second call throws, because the status is already
    /// Freigegeben.
    /// </summary>
    public void Freigeben(DateTimeOffset zeitpunkt)
    {
        if (Status != AuftragStatus.ZuPruefen)
        {
            throw new InvalidOperationException(
                $"Nur Vorgänge im Status {nameof(AuftragStatus.ZuPruefen)} können freigegeben werden (aktuell: {Status}).");
        }

        Status = AuftragStatus.Freigegeben;
        FreigegebenAm = zeitpunkt;
    }

    /// <summary>
    /// Requires Freigegeben, which enforces the order ZuPruefen → Freigegeben → Erledigt. None of
    /// these methods leads back to an earlier status.
    /// </summary>
    public void Erledigen(DateTimeOffset zeitpunkt)
    {
        if (Status != AuftragStatus.Freigegeben)
        {
            throw new InvalidOperationException(
                $"Nur freigegebene Vorgänge können erledigt werden (aktuell: {Status}).");
        }

        Status = AuftragStatus.Erledigt;
        ErledigtAm = zeitpunkt;
    }

    /// <summary>Speicher-Wiederherstellung (ADR-0011) — kein Geschäftspfad.</summary>
    internal static Auftrag Wiederherstellen(
        Guid id,
        Kunde kunde, string anliegen, string? gewerk, string? einsatzadresse, string? rueckrufwunsch,
        Dringlichkeit dringlichkeit, Kanal kanal, string zusammenfassung, string? gespraechsverlauf,
        DateTimeOffset? verlaufGeloeschtAm, AuftragStatus status, DateTimeOffset erstelltAm,
        DateTimeOffset? freigegebenAm, DateTimeOffset? erledigtAm,
        DateTimeOffset? crmUebertragenAm, string? crmFehler,
        DateTimeOffset? emailGesendetAm, string? emailFehler,
        DateTimeOffset? notfallmailGesendetAm, string? notfallmailFingerabdruck,
        Guid gespraechId, int reihenfolge, string? aufgabe, bool? unvollstaendig,
        IReadOnlyList<VorgangFeld> felder) =>
        new()
        {
            Id = id, GespraechId = gespraechId, Reihenfolge = reihenfolge, Aufgabe = aufgabe,
            Unvollstaendig = unvollstaendig, Felder = felder, Kunde = kunde, Anliegen = anliegen,
            Gewerk = gewerk, Einsatzadresse = einsatzadresse, Rueckrufwunsch = rueckrufwunsch,
            Dringlichkeit = dringlichkeit, Kanal = kanal, Zusammenfassung = zusammenfassung,
            Gespraechsverlauf = gespraechsverlauf, VerlaufGeloeschtAm = verlaufGeloeschtAm,
            Status = status, ErstelltAm = erstelltAm, FreigegebenAm = freigegebenAm,
            ErledigtAm = erledigtAm, CrmUebertragenAm = crmUebertragenAm, CrmFehler = crmFehler,
            EmailGesendetAm = emailGesendetAm, EmailFehler = emailFehler,
            NotfallmailGesendetAm = notfallmailGesendetAm, NotfallmailFingerabdruck = notfallmailFingerabdruck
        };
}
