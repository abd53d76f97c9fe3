using System.Globalization;

namespace Einsatzklar.Infrastructure.Telefonie;

/// <summary>
/// Die Testsitzung eines Integrationstest-Ordners: Beginn und gezählte Anrufe, in einer Textdatei
/// im Testordner gehalten. Eine Sitzung läuft höchstens <see cref="Sitzungsdauer"/> und nimmt
/// höchstens <see cref="MaxAnrufe"/> Anrufe an; danach braucht ein neuer Test einen neuen Testordner.
/// </summary>
public sealed class IntegrationstestZustand
{
    /// <summary>
    /// Sitzungsdatei: erste Zeile der Sitzungsbeginn, danach je gezähltem Anruf eine Zeile mit dem
    /// Zeitpunkt, jeweils in UTC-Ticks.
    /// </summary>
    public const string SitzungsDatei = "integrationstest-sitzung.txt";

    /// <summary>Längste Dauer einer Testsitzung ab ihrem ersten Start.</summary>
    public static readonly TimeSpan Sitzungsdauer = TimeSpan.FromHours(4);

    /// <summary>Höchstzahl der angenommenen Anrufe je Testordner.</summary>
    public const int MaxAnrufe = 10;

    private readonly string _datei;
    private readonly object _sperre = new();
    private int _anrufe;

    private IntegrationstestZustand(string datei, DateTimeOffset sitzungsEnde, int anrufe)
    {
        _datei = datei;
        SitzungsEnde = sitzungsEnde;
        _anrufe = anrufe;
    }

    /// <summary>Ende der Testsitzung dieses Ordners.</summary>
    public DateTimeOffset SitzungsEnde { get; }

    /// <summary>
    /// Liest die Sitzung des Ordners oder beginnt eine neue. Ist die Datei unlesbar, fehlerhaft oder
    /// nicht anlegbar, gilt die Sitzung als beendet.
    /// </summary>
    public static IntegrationstestZustand Laden(string ordner, DateTimeOffset jetzt)
    {
        var datei = Path.Combine(ordner, SitzungsDatei);
        try
        {
            // CreateNew throws if the file appears between the check and the open. The catch then
            // treats the session as ended.
            if (!File.Exists(datei))
            {
                Anhaengen(datei, jetzt, FileMode.CreateNew);
                return new IntegrationstestZustand(datei, jetzt + Sitzungsdauer, 0);
            }

            // RemoveEmptyEntries drops the empty piece after the final "\n". A "\r" left from a
            // CRLF file fails NumberStyles.None, and the session counts as ended.
            var zeilen = File.ReadAllText(datei).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            // NumberStyles.None allows digits only, no sign or spaces. An empty file has no lines
            // and counts as ended.
            if (zeilen.Length > 0 && zeilen.All(z => long.TryParse(z, NumberStyles.None, CultureInfo.InvariantCulture, out _)))
            {
                // Ticks outside the DateTime range throw ArgumentOutOfRangeException, which the
                // catch turns into an ended session.
                var beginn = new DateTimeOffset(long.Parse(zeilen[0], CultureInfo.InvariantCulture), TimeSpan.Zero);
                // The first line is the start, so 4 lines mean 3 counted calls.
                return new IntegrationstestZustand(datei, beginn + Sitzungsdauer, zeilen.Length - 1);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
        }

        // An ended session ends now and is full, so both checks in AnrufZaehlen refuse.
        return new IntegrationstestZustand(datei, jetzt, MaxAnrufe);
    }

    /// <summary>Ob die Testsitzung zum Zeitpunkt <paramref name="jetzt"/> beendet ist.</summary>
    public bool SitzungAbgelaufen(DateTimeOffset jetzt) => jetzt >= SitzungsEnde;

    /// <summary>
    /// Zählt einen Anruf und schreibt ihn in die Sitzungsdatei, bevor er angenommen wird. <c>false</c>,
    /// wenn die Sitzung beendet, die Anrufgrenze erreicht oder der Zustand nicht speicherbar ist.
    /// </summary>
    public bool AnrufZaehlen(DateTimeOffset jetzt)
    {
        lock (_sperre)
        {
            if (SitzungAbgelaufen(jetzt) || _anrufe >= MaxAnrufe) return false;
            try
            {
                // Written before counting: a call counts only once it is on disk. A failed write
                // refuses the call.
                Anhaengen(_datei, jetzt, FileMode.Append);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return false;
            }
            _anrufe++;
            return true;
        }
    }

    /// <summary>Schreibt eine Zeile durchschreibend auf den Dateispeicher.</summary>
    private static void Anhaengen(string datei, DateTimeOffset zeitpunkt, FileMode modus)
    {
        // WriteThrough plus Flush(true) puts the line on disk before the call is accepted.
        // FileShare.Read keeps other writers out.
        using var strom = new FileStream(datei, modus, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        using var schreiber = new StreamWriter(strom);
        // An explicit "\n" instead of WriteLine keeps "\r" out of the file, which parsing in Laden
        // would reject.
        schreiber.Write(zeitpunkt.UtcTicks.ToString(CultureInfo.InvariantCulture) + "\n");
        schreiber.Flush();
        strom.Flush(true);
    }
}
