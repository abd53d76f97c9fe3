using System.Security.Cryptography;
using System.Text;
using Einsatzklar.Core.Abstractions;
using Einsatzklar.Core.Domain;
using Einsatzklar.Core.Vorlagen;

namespace Einsatzklar.Core.Auftraege;

/// <summary>
/// Format einer Auftrags-E-Mail.
/// </summary>
public static class AuftragsMail
{
    /// <summary>
    /// Die E-Mail für einen freigegebenen Auftrag in seiner endgültigen Gestalt.
    /// Freigegeben heißt: alle Angaben sind geprüft.
    /// </summary>
    public static EmailNachricht Erstellen(Auftrag auftrag) => Erstellen(auftrag, Fassung.Geprueft);

    /// <summary>
    /// Erste Notfall-E-Mail. Die Angaben sind hier noch nicht geprüft; die Mail sagt
    /// das ausdrücklich, damit der Empfänger sie nicht für abgesicherte Daten hält.
    /// </summary>
    public static EmailNachricht NotfallUngeprueft(Auftrag auftrag) => Erstellen(auftrag, Fassung.NotfallUngeprueft);

    /// <summary>
    /// Zweite Fassung nach der Prüfung eines Notfalls, wenn sich die Angaben
    /// gegenüber der Notfall-E-Mail geändert haben.
    /// </summary>
    public static EmailNachricht NotfallKorrigiert(Auftrag auftrag) => Erstellen(auftrag, Fassung.NotfallKorrigiert);

    /// <summary>
    /// Fingerabdruck der Angaben aus der Notfall-E-Mail.
    /// Er entscheidet beim Freigeben, ob noch eine korrigierte E-Mail rausgeht.
    /// Notizen zählen nicht mit: sie sind intern, niemand hat sie per Mail bekommen.
    /// </summary>
    public static string Fingerabdruck(Auftrag auftrag)
    {
        // The order and content of these parts define the stored fingerprint. Reordering or adding
        // a part changes every hash, so an unchanged emergency order would then count as changed
        // and get a corrected mail. Missing values become "", so null and empty hash alike.
        string[] teile =
        [
            auftrag.Kunde.Name,
            auftrag.Kunde.Telefonnummer ?? "",
            auftrag.Kunde.Email ?? "",
            auftrag.Kunde.Adresse ?? "",
            auftrag.Einsatzadresse ?? "",
            auftrag.Anliegen,
            auftrag.Gewerk ?? "",
            auftrag.Dringlichkeit.ToString(),
            auftrag.Rueckrufwunsch ?? "",
            auftrag.Zusammenfassung.Trim(),
            .. WeitereAngaben(auftrag).Select(f => $"{f.Bezeichnung}: {f.Wert!.Trim()}")
        ];
        // Parts are joined with U+001F so that text shifted between neighbouring fields, e.g.
        // "ab"+"c" versus "a"+"bc", gives a different hash. The result is 64 uppercase hex
        // characters.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join('\u001F', teile)));
        return Convert.ToHexString(bytes);
    }

    /// <summary>
    /// Art der E-Mail; entscheidet über Betreff und Hinweiszeile.
    /// Der Inhalt ist immer derselbe Vorgang, nur seine Gestalt wechselt.
    /// </summary>
    private enum Fassung
    {
        /// <summary>Freigegeben, alle Angaben geprüft.</summary>
        Geprueft,

        /// <summary>Notfall an den Notdienst durchgestellt; Angaben ungeprüft.</summary>
        NotfallUngeprueft,

        /// <summary>Prüfung nach einem Notfall: korrigierte Angaben.</summary>
        NotfallKorrigiert
    }

    private static EmailNachricht Erstellen(Auftrag auftrag, Fassung fassung)
    {
        // The emergency labels replace the urgency text. The same stufe is reused for the
        // Dringlichkeit line in the body, so subject and body always agree.
        var stufe = fassung switch
        {
            Fassung.NotfallUngeprueft => "NOTFALL – ungeprüft",
            Fassung.NotfallKorrigiert => "NOTFALL – korrigiert",
            _ => DringlichkeitText(auftrag.Dringlichkeit)
        };
        // The concern is cut to 60 characters by Kurz, so long descriptions keep the subject to
        // one line.
        var betreff = $"[{stufe}] Neuer Auftrag: {auftrag.Kunde.Name} – {Kurz(auftrag.Anliegen, 60)}";

        var text = new StringBuilder();
        if (fassung == Fassung.NotfallUngeprueft)
        {
            text.AppendLine("NOTFALL: Der Anruf wurde an den Notdienst durchgestellt. Die folgenden Angaben hat der Assistent");
            text.AppendLine("aufgenommen; sie sind noch NICHT geprüft.");
            text.AppendLine();
        }
        else if (fassung == Fassung.NotfallKorrigiert && auftrag.NotfallmailGesendetAm is { } notfallAm)
        {
            // This line is printed only when the time of the emergency mail is known; otherwise a
            // corrected mail has no hint line.
            text.AppendLine($"Korrigierte Fassung: Gegenüber der Notfall-Mail von {notfallAm:HH:mm} Uhr wurden Angaben bei der Prüfung geändert.");
            text.AppendLine();
        }
        text.AppendLine($"Neuer Auftrag vom Telefonassistenten ({KanalText(auftrag.Kanal)} am {auftrag.ErstelltAm:dd.MM.yyyy} um {auftrag.ErstelltAm:HH:mm} Uhr)");
        text.AppendLine();
        Zeile(text, "Name", auftrag.Kunde.Name);
        Zeile(text, "Rückrufnummer", auftrag.Kunde.Telefonnummer);
        Zeile(text, "E-Mail", auftrag.Kunde.Email);
        // Falls back to the customer address when the order has no separate operation address.
        Zeile(text, "Einsatzadresse", auftrag.Einsatzadresse ?? auftrag.Kunde.Adresse);
        Zeile(text, "Anliegen", auftrag.Anliegen);
        Zeile(text, "Gewerk", auftrag.Gewerk);
        Zeile(text, "Dringlichkeit", stufe);
        Zeile(text, "Erreichbarkeit", auftrag.Rueckrufwunsch);

        foreach (var feld in WeitereAngaben(auftrag))
            Zeile(text, feld.Bezeichnung, feld.Wert);

        text.AppendLine();
        text.AppendLine("Notiz:");
        text.AppendLine(string.IsNullOrWhiteSpace(auftrag.Zusammenfassung) ? "–" : auftrag.Zusammenfassung.Trim());
        text.AppendLine();
        // FreigegebenAm is only set by Freigeben, so the unchecked emergency mail never carries
        // this line.
        if (auftrag.FreigegebenAm is { } am)
            text.AppendLine($"Geprüft und freigegeben am {am:dd.MM.yyyy} um {am:HH:mm} Uhr.");
        text.AppendLine("Diese Nachricht wurde von Einsatzklar automatisch erstellt.");

        return new EmailNachricht(betreff, text.ToString());
    }

    /// <summary>
    /// Angaben aus dem eingesetzten Vorgangstyp, in dessen eigener Reihenfolge.
    /// </summary>
    public static IEnumerable<VorgangFeld> WeitereAngaben(Auftrag auftrag)
    {
        // Das jeweils erste Feld für Telefon, Mail, Adresse und Datum gilt als
        // schon erfasst und wird nicht noch einmal aufgeführt.
        var bereits = new HashSet<VorgangFeld>(ReferenceEqualityComparer.Instance);
        // Only the first field of each type is skipped; a second phone field, for example, still
        // appears as an extra line.
        foreach (var typ in new[] { FeldTyp.Telefonnummer, FeldTyp.Email, FeldTyp.Adresse, FeldTyp.Datum })
        {
            var erstes = auftrag.Felder.FirstOrDefault(f => f.Typ == typ);
            if (erstes != null) bereits.Add(erstes);
        }

        string[] feste = ["name", "anliegen", "gewerk", "dringlichkeit"];
        // Fixed keys are matched exactly, including case. Blank values are dropped, which is why
        // Fingerabdruck may dereference Wert. The result is lazy and is evaluated again on each
        // enumeration.
        return auftrag.Felder.Where(f => !bereits.Contains(f)
            && !feste.Contains(f.Schluessel) && !string.IsNullOrWhiteSpace(f.Wert));
    }

    public static EmailNachricht Testmail(DateTimeOffset jetzt)
        => new(
            "Einsatzklar: Testmail",
            $"Diese Testmail wurde am {jetzt:dd.MM.yyyy} um {jetzt:HH:mm} Uhr aus Einsatzklar gesendet.\n" +
            "Wenn sie angekommen ist, ist der E-Mail-Versand richtig eingerichtet.\n");

    private static void Zeile(StringBuilder text, string bezeichnung, string? wert)
    {
        if (!string.IsNullOrWhiteSpace(wert)) text.AppendLine($"{bezeichnung}: {wert.Trim()}");
    }

    private static string DringlichkeitText(Dringlichkeit stufe) => stufe switch
    {
        Dringlichkeit.Notfall => "NOTFALL",
        _ => stufe.ToString()
    };

    private static string KanalText(Kanal kanal) => kanal switch
    {
        Kanal.Telefon => "Anruf",
        Kanal.TestChat => "Test-Chat",
        Kanal.Sms => "SMS",
        Kanal.WhatsApp => "WhatsApp",
        _ => kanal.ToString()
    };

    private static string Kurz(string text, int laenge)
    {
        var eine = text.ReplaceLineEndings(" ").Trim();
        // Line breaks become spaces first. Example: 75 characters with laenge 60 give the first 59
        // plus "…", exactly 60. laenge must be at least 1.
        return eine.Length <= laenge ? eine : eine[..(laenge - 1)] + "…";
    }
}
