namespace Einsatzklar.Core.Abstractions;

/// <summary>
/// Ergebnis einer Schattenkopie-Pflege (siehe <see cref="IAuftragRepository.VerlaeufeBereinigenAsync"/>).
/// </summary>
/// <param name="Geloescht">
/// Eintraege vor dem <c>RetentionAbJahr</c>-Stichtag entfernt; ihre Dateien
/// bleiben unangetastet (Vorgangsakte ist Sache des Mandanten).
/// </param>
/// <param name="AltkopienNachgeholt">
/// Eigene Dateiversionen der letzten Veröffentlichung fest in den Verlauf
/// aufgenommen, bevor es dort zum ersten Mal Löschungen der eigenen kam.
/// </param>
/// <param name="AltkopienUngeklaert">
/// <c>eigene</c>-Abschnitte ohne gleichzeitige manuelle Zeitmarke – weder
/// bestätigt noch widerlegt.
/// </param>
public sealed record VerlaufBereinigung(
    int Geloescht,
    int AltkopienNachgeholt,
    int AltkopienUngeklaert);
