using Einsatzklar.Infrastructure.Daten;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Die gesonderte Migration der produktiven Datenbank, ohne Host und ohne Dienste:
/// <c>--produktiv-migration "C:\…\einsatzklar.db"</c>. Sie läuft nur, wenn der angegebene, der
/// konfigurierte und der produktive Datenbankpfad dieselbe vorhandene Datei nennen.
/// </summary>
public static class ProduktivMigration
{
    /// <summary>Schalter mit der erwarteten Datenbankdatei.</summary>
    public const string Schalter = "--produktiv-migration";

    /// <summary>
    /// Die angegebene Datenbankdatei; <c>null</c> ohne Schalter. Fehlt der Pfad, ist er nicht vollständig
    /// oder ist der Schalter mehrfach angegeben, wird abgelehnt.
    /// </summary>
    public static string? ErwarteterPfad(IReadOnlyList<string> argumente)
    {
        string? pfad;
        try
        {
            // Wert returns null when the switch is absent and throws on malformed use.
            pfad = Abnahmemodus.Wert(argumente, Schalter);
        }
        catch (AbnahmeKonfigurationException)
        {
            // Malformed use is mapped to an empty path, which fails the check below, so every kind
            // of misuse produces one message.
            pfad = "";
        }

        // Rejects relative paths such as "einsatzklar.db" and drive-relative ones such as
        // "C:einsatzklar.db".
        if (pfad is not null && !Path.IsPathFullyQualified(pfad))
            throw new ProduktivMigrationException(
                $"{Schalter} braucht genau einmal den vollständigen Pfad der produktiven Datenbank, z. B. {Schalter} \"C:\\Einsatzklar\\einsatzklar.db\".");
        return pfad;
    }

    /// <summary>
    /// Prüft, dass der erwartete, der konfigurierte und der produktive Pfad dieselbe vorhandene Datei nennen.
    /// </summary>
    /// <returns>Der vollständige Pfad der Datenbankdatei.</returns>
    public static string Pruefen(string erwartet, string konfiguriert, string produktiv)
    {
        // GetFullPath normalises the spelling, e.g. "C:\A\..\einsatzklar.db" becomes
        // "C:\einsatzklar.db". The comparison ignores case, so "c:\EINSATZKLAR.DB" names the same
        // file.
        var datei = Path.GetFullPath(erwartet);
        if (!string.Equals(datei, Path.GetFullPath(konfiguriert), StringComparison.OrdinalIgnoreCase))
            throw new ProduktivMigrationException(
                $"Die angegebene Datenbank {datei} ist nicht die konfigurierte Datenbank {Path.GetFullPath(konfiguriert)}.");
        if (!string.Equals(datei, Path.GetFullPath(produktiv), StringComparison.OrdinalIgnoreCase))
            throw new ProduktivMigrationException(
                $"Die angegebene Datenbank {datei} ist nicht die produktive Datenbank {Path.GetFullPath(produktiv)}.");
        // Existence is checked last, so a path mismatch is reported even when the file is also
        // missing.
        if (!File.Exists(datei))
            throw new ProduktivMigrationException($"Die produktive Datenbank {datei} existiert nicht.");
        return datei;
    }

    /// <summary>
    /// Führt die Vorbereitung der Umstellung auf der vorhandenen Datei aus. Eine fehlende Datei wird
    /// nicht neu angelegt, sondern abgelehnt.
    /// </summary>
    public static ProduktivMigrationErgebnis Ausfuehren(string datei, Func<string, VorbereitungsErgebnis> vorbereiten)
    {
        // Checked again here, so that vorbereiten is never called on a missing file, even when
        // this method is used without Pruefen.
        if (!File.Exists(datei))
            throw new ProduktivMigrationException(
                $"Die produktive Datenbank {datei} existiert nicht; es wird keine neue angelegt. Es wurde nichts verändert.");
        var ergebnis = vorbereiten(datei);
        // Sicherung stays null when vorbereiten created no backup.
        return new ProduktivMigrationErgebnis(ergebnis.Fall, ergebnis.Sicherung?.Pfad);
    }

    /// <summary>Die Abschlussmeldung an den Anwender.</summary>
    public static string Meldung(ProduktivMigrationErgebnis ergebnis) => ergebnis.Fall == DatenbankFall.Aktuell
        ? "Die produktive Datenbank ist bereits auf dem aktuellen Stand. Es wurde nichts verändert."
        : $"Die produktive Datenbank wurde aktualisiert ({ergebnis.Fall})." +
          (ergebnis.Sicherung is null ? "" : $"\n\nSicherung vor der Änderung:\n{ergebnis.Sicherung}") +
          "\n\nEinsatzklar kann jetzt wieder normal gestartet werden.";
}

/// <summary>Ergebnis der produktiven Migration: der Datenbankfall und der Pfad der Sicherung, falls eine angelegt wurde.</summary>
public sealed record ProduktivMigrationErgebnis(DatenbankFall Fall, string? Sicherung);

/// <summary>Die produktive Migration wird abgelehnt; es wurde nichts verändert.</summary>
public sealed class ProduktivMigrationException : Exception
{
    public ProduktivMigrationException(string meldung) : base(meldung) { }
}
