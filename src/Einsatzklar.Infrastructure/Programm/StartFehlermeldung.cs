using Einsatzklar.Infrastructure.Daten;

namespace Einsatzklar.Infrastructure.Programm;

/// <summary>
/// Die Meldung beim Startabbruch.
/// </summary>
/// <remarks>
/// Die Fehlerart stammt bereits aus der Datenbankvorbereitung, daher greift diese Klasse
/// nur sie auf und baut den Wortlaut zusammen; die Entscheidung selbst behandelt keine
/// Fehlerursachen ein zweites Mal.
/// </remarks>
public static class StartFehlermeldung
{
    /// <summary>Titelleiste des Meldungsfensters.</summary>
    public const string Titel = "Einsatzklar kann nicht starten";

    /// <summary>Die Fehlerart als kurze Bezeichnung für die erste Zeile der Meldung.</summary>
    /// <param name="fehler">Die Ausnahme des Startabbruchs.</param>
    public static string Fehlerart(Exception fehler) => fehler switch
    {
        DatenbankVorbereitungException v => v.Art switch
        {
            DatenbankFehlerart.Schemafremd => "Unbekannte Datenbank",
            DatenbankFehlerart.UnbekannterVerlauf => "Datenbank einer anderen Version",
            DatenbankFehlerart.Unbrauchbar => "Datenbank leer oder beschädigt",
            DatenbankFehlerart.SicherungFehlgeschlagen => "Sicherung fehlgeschlagen",
            DatenbankFehlerart.UebernahmeFehlgeschlagen => "Übernahme der Datenbank fehlgeschlagen",
            DatenbankFehlerart.MigrationFehlgeschlagen => "Aktualisierung der Datenbank fehlgeschlagen",
            _ => v.Art.ToString()
        },
        _ => "Unerwarteter Fehler beim Start"
    };

    /// <summary>Der Meldungstext für MessageBox, verständlich formuliert.</summary>
    /// <param name="fehler">Die Ausnahme des Startabbruchs.</param>
    /// <param name="logVerzeichnis">Der Ordner mit den Protokolldateien.</param>
    public static string Text(Exception fehler, string logVerzeichnis)
    {
        System.Text.StringBuilder b = new("Einsatzklar kann nicht starten.\n\n");

        b.Append("Fehlerart: ").Append(Fehlerart(fehler));
        // The enum name follows the readable label. For example: "Sicherung fehlgeschlagen
        // (SicherungFehlgeschlagen)". For a value without a label, the name appears twice, because
        // the label already is the name.
        if (fehler is DatenbankVorbereitungException v)
            b.Append(" (").Append(v.Art).Append(')');
        b.Append("\n\n");

        // Hint, message and backup path appear only for database preparation failures.
        if (fehler is DatenbankVorbereitungException dv)
        {
            b.Append(Hinweis(dv.Art)).Append("\n\n");
            // For these failures the exception message is shown as written by the preparation.
            b.Append("Einzelheiten: ").Append(dv.Message).Append("\n\n");
            // The backup line appears only when the preparation reports a path. A failed backup
            // may have none to show.
            if (dv.Sicherungspfad is { } sicherung)
                b.Append("Sicherung von vorher:\n").Append(sicherung).Append("\n\n");
        }
        else
        {
            // Any other exception shows only its type name, for example "IOException", never its
            // message.
            b.Append("Technische Ursache: ").Append(fehler.GetType().Name).Append("\n\n");
        }

        // These closing lines are appended for every exception, including ones not from the
        // database preparation.
        b.Append("Die Datenbank wurde nicht gelöscht, nicht neu angelegt und nicht aus einer Sicherung zurückgespielt.\n");
        b.Append("Telefonie und Hintergrunddienste wurden nicht gestartet.\n\n");
        // The log folder comes last, so it stays at the end of the box even when the text above
        // grows.
        b.Append("Weitere Angaben stehen im Protokoll:\n").Append(logVerzeichnis);

        return b.ToString();
    }

    /// <param name="art">Die Fehlerart aus der Datenbankvorbereitung.</param>
    private static string Hinweis(DatenbankFehlerart art) => art switch
    {
        DatenbankFehlerart.Schemafremd =>
            "Die Datenbankdatei gehört nicht zu Einsatzklar oder hat ein unbekanntes Format. Bitte prüfen, ob die richtige Datei eingestellt ist.",
        DatenbankFehlerart.UnbekannterVerlauf =>
            "Die Datenbank stammt vermutlich von einer neueren oder anderen Einsatzklar-Version. Bitte diese Version verwenden.",
        DatenbankFehlerart.Unbrauchbar =>
            "Die Datenbankdatei ist leer, beschädigt oder unvollständig. Bitte die Datei nicht löschen und den Betreuer von Einsatzklar informieren.",
        DatenbankFehlerart.SicherungFehlgeschlagen =>
            "Vor der Aktualisierung konnte keine Sicherung erstellt werden, z. B. wegen zu wenig Speicherplatz oder fehlender Rechte. Die Datenbank wurde nicht verändert. Bitte Speicherplatz prüfen und Einsatzklar neu starten.",
        DatenbankFehlerart.UebernahmeFehlgeschlagen or DatenbankFehlerart.MigrationFehlgeschlagen =>
            "Die Aktualisierung der Datenbank ist fehlgeschlagen. Die Sicherung von vorher bleibt erhalten. Bitte den Betreuer von Einsatzklar informieren.",
        _ => "Bitte den Betreuer von Einsatzklar informieren."
    };
}
