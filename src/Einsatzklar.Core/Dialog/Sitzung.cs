namespace Einsatzklar.Core.Dialog;

/// <summary>Sprecher einer Gesprächshistorie.</summary>
public enum Sprecher { Anrufer, Assistent }

/// <summary>Anrede des Anrufers.</summary>
public enum Anrede { Sie, Du }

/// <summary>Gewünschte Länge der Antworten.</summary>
public enum Antwortlaenge { KurzUndDirekt, EtwasAusfuehrlicher }

/// <summary>Gesprächsstil des Assistenten.</summary>
public enum Gespraechsstil { NeutralProfessionell, FreundlichLocker, BesondersFoermlich }

/// <summary>Art einer gemeldeten Gefahr.</summary>
public enum Gefahr { Gasgeruch, Kohlenmonoxid, Gasverdacht }

/// <summary>Rolle einer Kontaktangabe.</summary>
public enum Kontaktrolle { Name, Rueckrufnummer, Email }

/// <summary>Sicherheitsstand des Anliegens.</summary>
public enum Sicherheitsstand
{
    /// <summary>Das Anliegen ist noch nicht technisch bestätigt.</summary>
    Unbestaetigt,

    /// <summary>
    /// Members get implicit values 0 to 3 in declaration order, so inserting or reordering members
    /// changes the numbers of existing ones.
    /// </summary>
    TechnischVollstaendig,

    Wiederaufnahme,

    WiederaufnahmeVerbraucht
}

/// <summary>Wortwahl je Vorlage: Standard, herzlich, kurz-sachlich.</summary>
public enum Textvariante { Standard, Herzlich, KurzSachlich }
