/*
 * Shows a modeless info dialog listing product, version, commit, operating mode, runtime and
 * provider. A static field holds the open instance, so repeated calls to Zeigen bring that one
 * window forward instead of opening a second. The Closed handler clears the field again. The
 * constructor reads product name and informational version from the App assembly and parses the
 * version through ProgrammInfo. It also builds one plain text that the copy button puts on the
 * clipboard. The link buttons pass fixed page names to the callback the caller supplies, which in
 * HilfeUndInfo.InfoZeigen is ThemaOeffnen.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;

using Einsatzklar.Infrastructure.Programm;

namespace Einsatzklar.Desktop;

/// <summary>
/// Der Info-Dialog: Produkt, Version, Betriebsart des laufenden Programms und der
/// Anbieter.
/// </summary>
public partial class InfoFenster : Window
{
    /// <summary>
    /// The currently open dialog, or null; Zeigen sets it and the Closed handler registered in the
    /// constructor resets it.
    /// </summary>
    private static InfoFenster? _offen;
    /// <summary>
    /// Built once in the constructor from the same values as the displayed lines, minus the
    /// provider lines.
    /// </summary>
    private readonly string _text;
    private readonly Action<string> _hilfeThema;

    /// <summary>
    /// Private, so instances come only from Zeigen, which enforces the single-instance rule.
    /// </summary>
    private InfoFenster(Betriebsart art, Action<string> hilfeThema)
    {
        _hilfeThema = hilfeThema;
        // Creates the named text elements from the XAML; they must exist before the assignments
        // below.
        InitializeComponent();
        Assembly programm = typeof(App).Assembly;

        // Produkt und Version aus den Attributen der Programmassembly.
        string produkt = programm.GetCustomAttribute<AssemblyProductAttribute>()?.Product
                         ?? "Einsatzklar Telefonassistent";
        // Null when the attribute is absent; AusInformationalVersion receives it unchanged.
        string? vollText = programm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        ProgrammInfo.Version version = ProgrammInfo.AusInformationalVersion(vollText);

        ProduktText.Text = produkt;
        VersionText.Text = "Version " + version.Nummer;
        // When the parsed version has no commit part, the line reads "Commit nicht angegeben".
        CommitText.Text = "Commit " + (version.Commit ?? "nicht angegeben");
        ArtText.Text = "Betriebsart: " + ProgrammInfo.Betriebsartname(art);
        LaufzeitText.Text = "Laufzeit: " + RuntimeInformation.FrameworkDescription;

        AnbieterText.Text = "Max Beispiel (privates Projekt), Beispielweg 1, 12345 Musterstadt";
        KontaktText.Text = "E-Mail: info@anbieter.example · https://www.anbieter.example/";

        _text = ProgrammInfo.InfoText(produkt, version, art, RuntimeInformation.FrameworkDescription);

        // Without this reset, _offen would keep pointing at a closed window and Zeigen would try
        // to activate it instead of opening a new dialog.
        Closed += (_, _) => _offen = null;
    }

    /// <summary>Öffnet den Info-Dialog – nur einmal zugleich.</summary>
    public static void Zeigen(Betriebsart art, Action<string> hilfeThema)
    {
        // A minimized dialog is restored first, because activating it alone would leave it
        // minimized.
        if (_offen is not null)
        {
            if (_offen.WindowState == WindowState.Minimized) _offen.WindowState = WindowState.Normal;
            _offen.Activate();
            return;
        }
        _offen = new InfoFenster(art, hilfeThema);
        Window? hauptfenster = System.Windows.Application.Current.MainWindow;
        // As an owned window, the dialog stays above the main window and is minimized with it.
        if (hauptfenster is not null && hauptfenster.IsVisible)
            _offen.Owner = hauptfenster;
        else
            // Ohne sichtbares Hauptfenster zentriert sich der Dialog auf dem Bildschirm.
            _offen.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Show rather than ShowDialog, so Zeigen returns at once and the main window stays usable.
        _offen.Show();
    }

    private void NutzungsbedingungenOeffnen(object sender, RoutedEventArgs e) =>
        _hilfeThema("nutzungsbedingungen.html");

    private void DatenschutzhinweiseOeffnen(object sender, RoutedEventArgs e) =>
        _hilfeThema("datenschutzhinweise.html");

    private void DrittanbieterOeffnen(object sender, RoutedEventArgs e) =>
        _hilfeThema("drittanbieter.html");

    private void SchliessenKlick(object sender, RoutedEventArgs e) => Close();

    private void Kopieren(object sender, RoutedEventArgs e)
    {
        try
        {
            // Another process may hold the clipboard, which raises COMException; the user is asked
            // to retry rather than the click handler failing.
            Clipboard.SetText(_text);
        }
        catch (COMException)
        {
            MessageBox.Show(this, "Die Zwischenablage ist gerade belegt. Bitte erneut versuchen.",
                Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
