namespace Einsatzklar.Desktop.Audio;

/// <summary>Ein Aufnahmegerät von Windows: Gerätenummer und Anzeigename.</summary>
public record AudioGeraet(int Nummer, string Name);
