namespace Einsatzklar.Core.Auftraege;

/// <summary>
/// Testvorgänge (Test-Chat und Sprachtest) werden nur zur Ansicht gespeichert, sind
/// aber nie ins Büro oder ans CRM-System weiterzugeben: kein Freigeben, Übertragen,
/// E-Mail.
/// </summary>
public sealed class TestauftragGesperrtException()
    : InvalidOperationException(
        "Testvorgänge aus Test-Chat oder Sprachtest werden nie freigegeben, ins CRM übertragen oder gemailt.");
