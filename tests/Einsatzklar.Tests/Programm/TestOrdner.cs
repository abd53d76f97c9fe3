/*
 * Gives each start-mode test its own unique temporary folder, created on construction and deleted
 * with all contents on dispose.
 */
using Microsoft.Data.Sqlite;

namespace Einsatzklar.Tests.Programm;

/// <summary>Ein temporärer Ordner für einen Startmodus; wird danach gelöscht.</summary>
internal sealed class TestOrdner : IDisposable
{
    /// <summary>
    /// The GUID in "N" format makes each instance's folder name unique.
    /// </summary>
    public string Pfad { get; } = Path.Combine(Path.GetTempPath(), "einsatzklar-programm-" + Guid.NewGuid().ToString("N"));

    public TestOrdner() => Directory.CreateDirectory(Pfad);

    /// <summary>Ein angelegter Unterordner.</summary>
    public string Unterordner(string name) => Directory.CreateDirectory(Path.Combine(Pfad, name)).FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep database files in the folder open and make the
        // recursive delete fail, so the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Pfad, recursive: true);
    }
}
