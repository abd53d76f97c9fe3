namespace Einsatzklar.Infrastructure.Daten;

/// Nachweis einer Sicherung: ihr Pfad und die Zeilenzahlen je Tabelle.
public sealed record Sicherung(string Pfad, IReadOnlyDictionary<string, long> Zeilen);
