using Einsatzklar.Infrastructure;
using Einsatzklar.Infrastructure.Programm;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Einsatzklar.Tests.Daten;

/// <summary>Ein temporärer Datenordner mit der Datenbankdatei; wird danach gelöscht.</summary>
internal sealed class DatenOrdner : IDisposable
{
    /// <summary>
    /// The "N" Guid gives every test its own folder, so parallel tests never share a database file.
    /// </summary>
    public string Pfad { get; } = Path.Combine(Path.GetTempPath(), "einsatzklar-daten-" + Guid.NewGuid().ToString("N"));

    public DatenOrdner() => Directory.CreateDirectory(Pfad);

    public string Datei => Path.Combine(Pfad, "einsatzklar.db");

    /// <summary>Bereitet die Datenbank vor wie der Programmstart.</summary>
    public DatenOrdner Vorbereitet()
    {
        StartAblauf.StandardVorbereitung().Vorbereiten(Datei);
        return this;
    }

    /// <summary>Die Dienste, wie das Programm sie im Normalbetrieb verdrahtet, auf dieser Datei.</summary>
    public ServiceProvider Dienste()
    {
        var konfiguration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Datenbank:Pfad"] = Datei })
            .Build();
        // Same registration as the program. Datenbank:Pfad points it at this folder's file.
        return new ServiceCollection().AddLogging().AddEinsatzklarInfrastructure(konfiguration).BuildServiceProvider();
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, which would make the delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Pfad, recursive: true);
    }
}
