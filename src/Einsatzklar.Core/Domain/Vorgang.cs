namespace Einsatzklar.Core.Domain;

/// <summary>
/// Vorgang eines Gesprächs (ADR-0013). <see cref="Reihenfolge"/> (beginnend bei 1)
/// bestimmt die Listenreihenfolge in der Sitzung.
/// </summary>
public class Vorgang
{
    /// <summary>Stabile Id des Vorgangs (ADR-0012).</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Zugehörige Gesprächssitzung.</summary>
    public Guid GespraechId { get; set; }

    /// <summary>Die zugehörige Gesprächssitzung.</summary>
    public Gespraech Gespraech { get; set; }

    /// <summary>
    /// KI-Einschätzung, welche Art Vorgang vorliegt, angelehnt an die
    /// Materialarten des CRM: „SERVICE" (Wartung), „REPAIR"
    /// (Reparatur), „PROJECT" (neues Projekt) oder „UNKLAR" (ADR-0007).
    /// </summary>
    public string? Aufgabe { get; set; }

    /// <summary>
    /// Anliegen des Anrufers, ein Kernfeld neben Gewerk · Einsatzadresse · Rueckrufwunsch.
    /// </summary>
    public required string Anliegen { get; set; }
    /// <summary>
    /// Optional core fields. null means the value was not captured.
    /// </summary>
    public string? Gewerk { get; set; }
    public string? Einsatzadresse { get; set; }
    public string? Rueckrufwunsch { get; set; }
    public Dringlichkeit Dringlichkeit { get; set; }

    // ── Statusmaschine (Kapitel 15) ─────────────────────────────────────────
    public AuftragStatus Status { get; set; }
    /// <summary>
    /// Unlike Auftrag, every setter is public and no transitions are checked here. Code that writes
    /// these fields must keep the status order and stamps consistent itself.
    /// </summary>
    public DateTimeOffset? FreigegebenAm { get; set; }
    public DateTimeOffset? ErledigtAm { get; set; }
    /// <summary>
    /// The CRM stamp and the CRM error are independent fields. Both may be set at the same time.
    /// </summary>
    public DateTimeOffset? CrmUebertragenAm { get; set; }
    public string? CrmFehler { get; set; }
    public DateTimeOffset? EmailGesendetAm { get; set; }
    public string? EmailFehler { get; set; }

    /// <summary>Wann die Notfallmail gesendet wurde — bleibt nach Freigabe/Erledigung gefüllt.</summary>
    public DateTimeOffset? NotfallmailGesendetAm { get; set; }

    /// <summary>Fingerabdruck des zuletzt gemeldeten Stands — gegen Doppelmeldungen bei unverändertem Stand.</summary>
    public string? NotfallmailFingerabdruck { get; set; }

    /// <summary>Ob die Angaben unvollständig sind; <c>null</c>, wenn keine Einschätzung vorliegt.</summary>
    public bool? Unvollstaendig { get; set; }

    // ── Vorgangs-Zusammenfassung + Daten ────────────────────────────────────
    /// <summary>
    /// KI-generierte Vorgangs-Zusammenfassung als freier Klartext (ADR-0007).
    /// </summary>
    public string Zusammenfassung { get; set; } = "";

    /// <summary>Zeitpunkt der Erfassung.</summary>
    public DateTimeOffset ErstelltAm { get; init; } = DateTimeOffset.Now;

    /// <summary>Position des Vorgangs in der Sitzung (Listenreihenfolge, ab 1).</summary>
    public int Reihenfolge { get; set; } = 1;
}
