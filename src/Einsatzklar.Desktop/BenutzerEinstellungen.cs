using System;
using System.Collections.Generic;
using System.IO;

using Einsatzklar.Infrastructure.Konfiguration;

namespace Einsatzklar.Desktop;

/// <summary>Die Einstellungsdatei, über die die Oberfläche Werte liest und schreibt.</summary>
public static class BenutzerEinstellungen
{
    /// <summary>
    /// This is not readonly, so Umleiten can swap the file. Values written before the swap stay in
    /// the previous file.
    /// </summary>
    private static EinstellungsDatei Datei = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Einsatzklar", "einstellungen.json"));

    /// <summary>Der Pfad der Einstellungsdatei.</summary>
    public static string Pfad => Datei.Pfad;

    /// <summary>Schreibt auf die angegebene Datei um.</summary>
    public static void Umleiten(string pfad) => Datei = new EinstellungsDatei(pfad);

    /// <summary>Schreibt einen Wert in die Einstellungsdatei.</summary>
    public static void Speichern(string abschnitt, string schluessel, string wert) =>
        Datei.Speichern([(abschnitt, schluessel, wert)]);

    /// <summary>Schreibt mehrere Werte auf einmal.</summary>
    public static void Speichern(IEnumerable<(string Abschnitt, string Schluessel, string Wert)> werte) =>
        Datei.Speichern(werte);

    /// <summary>Schreibt mehrere einzeln übergebene Werte auf einmal.</summary>
    public static void Speichern(params (string Abschnitt, string Schluessel, string Wert)[] werte) =>
        Datei.Speichern(werte);
}
