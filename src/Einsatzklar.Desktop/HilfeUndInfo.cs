using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

using Einsatzklar.Infrastructure.Programm;

using Microsoft.Extensions.Logging;

namespace Einsatzklar.Desktop;

/// <summary>
/// Hilfe und Info-Fenster: die Menüpunkte unter „?“.
/// </summary>
/// <remarks>
/// Die Hilfe liegt als <c>Einsatzklar-Hilfe.chm</c> im Programmordner. Fehlt die
/// Datei, meldet das Programm dies dem Anwender, statt abzustürzen.
/// </remarks>
public sealed class HilfeUndInfo(Betriebsmodus modus, ILogger<HilfeUndInfo> logger)
{
    private const string Titel = "Einsatzklar – Hilfe";

    /// <summary>Öffnet die Hilfe zu einem Thema.</summary>
    public void HilfeOeffnen(string seite) => ThemaOeffnen(ProgrammInfo.HilfeThema(seite));

    /// <summary>Öffnet ein konkretes Thema: Knopf und Tastenkürzel.</summary>
    public void ThemaOeffnen(string thema) => System.Windows.Application.Current.Dispatcher.Invoke(() =>
    {
        (string Datei, string? Thema)? hilfe = ProgrammInfo.HilfeAufruf(
            AppContext.BaseDirectory, Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            File.Exists, thema);

        // Message boxes belong to the active window, such as the info dialog, so they appear above
        // it. The main window is used only when no window is active.
        Window fenster = System.Windows.Application.Current.Windows.OfType<Window>()
                             .FirstOrDefault(w => w.IsActive)
                         ?? System.Windows.Application.Current.MainWindow;

        // HilfeAufruf returns null when no help file exists. Otherwise this pattern binds the file
        // and the optional chapter.
        if (hilfe is not (var datei, var kapitel))
        {
            logger.LogWarning("Hilfe nicht gefunden");
            MessageBox.Show(
                fenster,
                "Die Hilfedatei fehlt in diesem Programmordner. Bitte Einsatzklar neu installieren.\n"
                    + Path.Combine(AppContext.BaseDirectory, "Einsatzklar-Hilfe.chm"),
                Titel, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // In manchen Betriebsarten öffnet das Programm keine anderen Programme.
        // Die Hilfe liegt dann am bekannten Ort, der Anwender öffnet sie selbst.
        if (!ProgrammInfo.HilfeOeffnenErlaubt(modus.Art))
        {
            // The user is shown the chapter if there is one, otherwise the file, so they can open
            // it themselves.
            MessageBox.Show(
                fenster,
                $"Im {ProgrammInfo.Betriebsartname(modus.Art)} öffnet Einsatzklar keine anderen Programme. " +
                $"Die Hilfe liegt hier:\n{(kapitel ?? datei)}",
                Titel, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // Mit Kapitel wird das Programm mit dem Kapitel als Argument gestartet;
            // ohne Kapitel öffnet die Shell die Datei mit dem zugeordneten Programm.
            ProcessStartInfo anfrage = kapitel is not null
                ? new(datei) { UseShellExecute = false }
                : new(datei) { UseShellExecute = true };
            if (kapitel is not null)
                anfrage.ArgumentList.Add(kapitel);
            // Start may return null when no new process is created. Dispose only releases the
            // handle; the help program keeps running.
            Process.Start(anfrage)?.Dispose();
            logger.LogInformation(
                "Hilfe geöffnet: {Thema} ({Art})", thema, kapitel is null ? "HTML" : "CHM");
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, not its message.
            logger.LogWarning("Hilfe ließ sich nicht öffnen ({Fehlertyp})", ex.GetType().Name);
            MessageBox.Show(
                fenster,
                $"Die Hilfe ließ sich nicht öffnen.\n{(kapitel ?? datei)}",
                Titel, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    });

    /// <summary>Der Info-Dialog: Produkt, Version, Betriebsart und der Anbieter.</summary>
    public void InfoZeigen() => System.Windows.Application.Current.Dispatcher.Invoke(() =>
        InfoFenster.Zeigen(modus.Art, ThemaOeffnen));
}
