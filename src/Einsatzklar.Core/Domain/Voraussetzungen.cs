namespace Einsatzklar.Core.Domain;

/// <summary>Schlüssel der Auftragsvorlagen.</summary>
public static class Aufgabenschluessel
{
    /// <summary>
    /// Both keys are plain string constants, so renaming a value breaks matching with anything that
    /// still holds the old text.
    /// </summary>
    public const string ShkAuftragLegacy = "shk_auftrag_legacy";

    public const string ShkAuftrag = "shk_auftrag";
}

/// <summary>Bearbeitungsstand eines Auftrags.</summary>
public enum AuftragStatus { ZuPruefen, Freigegeben, Erledigt }

/// <summary>Dringlichkeit eines Auftrags.</summary>
public enum Dringlichkeit { Normal, Dringend, Notfall }

/// <summary>Die Dialogkanäle.</summary>
public enum Kanal { TestChat, Telefon, Sms, WhatsApp }
