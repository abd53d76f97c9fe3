namespace Einsatzklar.Core.Abstractions;

/// <summary>Format der Telefonie-Audiodaten: PCM 16-bit, 16 kHz, mono.</summary>
public static class AudioFormat
{
    /// <summary>
    /// BytesProSekunde is a literal, not derived from these constants, so change them together.
    /// Example: 16000 × 16 / 8 × 1 = 32000.
    /// </summary>
    public const int Abtastrate = 16000;
    /// <summary>
    /// Each sample takes 2 bytes, so a chunk with an odd byte count would end partway through a
    /// sample.
    /// </summary>
    public const int BitsProAbtastwert = 16;
    /// <summary>
    /// Mono means one sample per time step, so byte counts map directly to time. Example: 3200
    /// bytes / 32000 = 0.1 s, or 100 ms.
    /// </summary>
    public const int Kanaele = 1;

    /// <summary>16.000 Abtastwerte × 2 Byte = 32.000 Byte je Sekunde.</summary>
    public const int BytesProSekunde = 32000;
}

/// <summary>Richtung eines Anrufs.</summary>
public enum AnrufRichtung { Eingehend, Ausgehend }

/// <summary>Vom Anbieter gelieferte Audio-Chunks, jeweils PCM 16-bit 16 kHz mono.</summary>
public interface IAudioEingabe
{
    /// <summary>Liefert Audio-Chunks, bis der Anbieter das Ende meldet oder der Abbruch signalisiert wird.</summary>
    IAsyncEnumerable<ReadOnlyMemory<byte>> AufnehmenAsync(CancellationToken cancellationToken = default);
}

/// <summary>Eingehender oder ausgehender Anruf, auf dem die Gesprächsschleife arbeitet.</summary>
/// <param name="AnrufId">Identifikator des Anrufs beim Anbieter.</param>
/// <param name="Rufnummer">Nummer des Anrufers; für ausgehende Testanrufe die angerufene Nummer.</param>
/// <param name="Richtung">Eingehend oder Ausgehend.</param>
/// <param name="Eingabe">Mikrofonstrom des Gesprächsteilnehmers (PCM 16 kHz mono).</param>
/// <param name="Ausgabe">Audio-Kanal für die Stimme des Assistenten (PCM 16 kHz mono).</param>
/// <param name="Beendet">Schließt sich, sobald der Anruf endet.</param>
public sealed record TelefonAnruf(
    string AnrufId,
    string Rufnummer,
    AnrufRichtung Richtung,
    IAudioEingabe Eingabe,
    IAudioAusgabe Ausgabe,
    Task Beendet);

/// <summary>Telefonie-Anbieter: Anrufe annehmen und beenden, weiterleiten, sowie einen
/// ausgehenden Testanruf auslösen.</summary>
public interface ITelephony
{
    /// <summary>Sind die benötigten Anbieter-Zugangsdaten hinterlegt?</summary>
    bool IstKonfiguriert { get; }

    /// <summary>Erklärende Meldung, etwa zu fehlenden Zugangsdaten. Null solange Telefonie einsatzbereit ist.</summary>
    string? Hinweis { get; }

    /// <summary>Zielnummer für ausgehende Testanrufe, aus den Einstellungen.</summary>
    string? TestZielnummer { get; }

    /// <summary>Ein Anruf hat begonnen.</summary>
    event Action<TelefonAnruf>? AnrufBegonnen;

    /// <summary>Ruft die Testnummer an. Liefert die Kennung des ausgelösten Anrufs.</summary>
    Task<string> TestanrufStartenAsync(CancellationToken cancellationToken = default);

    /// <summary>Verbindet die Leitung mit einer Zielnummer.</summary>
    Task WeiterleitenAsync(string anrufId, string zielnummer, CancellationToken cancellationToken = default);

    /// <summary>Beendet einen laufenden Anruf am Anbieter.</summary>
    Task AuflegenAsync(string anrufId, CancellationToken cancellationToken = default);

    /// <summary>Spricht eine Ansage und beendet danach den Anruf.</summary>
    Task AnsageUndAuflegenAsync(string anrufId, string ansage, CancellationToken cancellationToken = default);

    /// <summary>Verbindungsprüfung zum Telefonie-Anbieter. Liefert null bei Erfolg oder eine
    /// Fehlermeldung. Voreinstellung null.</summary>
    Task<string?> VerbindungPruefenAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);

    /// <summary>Derzeit eingetretene Kontostörung; Voreinstellung null.</summary>
    string? Stoerung => null;
}
