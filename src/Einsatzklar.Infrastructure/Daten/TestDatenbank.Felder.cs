using Microsoft.Extensions.Logging;

namespace Einsatzklar.Infrastructure.Daten;

public sealed partial class TestDatenbank
{
    /// <summary>Unterordner neben der produktiven Datenbank.</summary>
    public const string Ordnername = "test";

    public const string Dateiname = "einsatzklar-test.db";

    private readonly Lock _sperre;
    private readonly Func<string, VorbereitungsErgebnis> _vorbereiten;
    private readonly ILogger _logger;
    /// <summary>
    /// Volatile, so a thread that reads this flag without holding _sperre still sees the latest
    /// write from another thread.
    /// </summary>
    private volatile bool _bereit;

    public string ProduktiveDatei { get; }

    /// <summary>Pfad der Test-Datenbank.</summary>
    public string Datei { get; }
}
