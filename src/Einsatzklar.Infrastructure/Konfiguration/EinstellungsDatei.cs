using System.Text.Json;
using System.Text.Json.Nodes;

namespace Einsatzklar.Infrastructure.Konfiguration;

/// Schreibt einzelne Einstellungen abschnittsweise in eine JSON-Datei.
/// <para>
/// Vorhandene Einträge, die nicht übergeben werden, bleiben in der Datei erhalten.
/// </para>
public sealed class EinstellungsDatei
{
    private readonly Lock _sperre = new();

    public EinstellungsDatei(string pfad)
    {
        Pfad = pfad;
    }

    public string Pfad { get; }

    public void Speichern(IEnumerable<(string Abschnitt, string Schluessel, string Wert)> werte)
    {
        // Gleichzeitige Speichervorgänge würden sich sonst gegenseitig überschreiben.
        using var gesperrt = _sperre.EnterScope();
        // A non-object root is replaced by an empty object; unparsable content throws before
        // anything is written.
        var wurzel = File.Exists(Pfad)
            ? JsonNode.Parse(File.ReadAllText(Pfad)) as JsonObject ?? new JsonObject()
            : new JsonObject();
        foreach (var (abschnitt, schluessel, wert) in werte)
        {
            // A missing or non-object section becomes a new object; a repeated key keeps its last
            // value.
            if (wurzel[abschnitt] is not JsonObject knoten)
            {
                knoten = new JsonObject();
                wurzel[abschnitt] = knoten;
            }
            knoten[schluessel] = wert;
        }

        // GetFullPath first, so a bare file name still yields a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(Pfad))!);
        // Erst in eine Temp-Datei schreiben und dann ersetzen, damit nie eine halb geschriebene
        // Einstellungsdatei gelesen wird.
        var tempPfad = Pfad + ".tmp";
        File.WriteAllText(tempPfad, wurzel.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPfad, Pfad, overwrite: true);
    }
}
