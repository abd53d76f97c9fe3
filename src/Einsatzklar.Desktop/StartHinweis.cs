/*
 * Builds a small, fixed splash window entirely in code: a title line, an explanatory text and a
 * running progress bar. It is centered on the screen and cannot be resized. The window only
 * displays; it has no members for updating its text or progress.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Einsatzklar.Desktop;

/// <summary>
/// Der sehr kleine Vordergrund-Hinweis während des Starts, solange die Datenbank
/// geprüft und bei Bedarf aktualisiert wird. Ohne ihn wirkt das wie ein Hänger.
/// </summary>
internal sealed class StartHinweis : Window
{
    public StartHinweis(bool abnahme = false)
    {
        // With abnahme set, the title carries the acceptance-mode warning, and the taskbar entry
        // shows it too.
        Title = abnahme ? "Einsatzklar – ABNAHMEMODUS – keine Telefonie, keine externen Dienste" : "Einsatzklar";
        // The window takes the size of the stacked content, and NoResize keeps it there.
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.ToolWindow;
        ShowInTaskbar = true;
        // The pack URI points to an icon resource in the application.
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/Einsatzklar.ico"));

        StackPanel aufbau = new() { Margin = new Thickness(24) };
        aufbau.Children.Add(new TextBlock
        {
            Text = "Einsatzklar wird gestartet …",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold
        });
        aufbau.Children.Add(new TextBlock
        {
            Text = "Die Datenbank wird geprüft und bei Bedarf gesichert und aktualisiert.\n"
                 + "Bitte warten, das kann einen Moment dauern.",
            Margin = new Thickness(0, 8, 0, 12)
        });
        // Indeterminate, since the window receives no progress values and can only signal
        // activity.
        aufbau.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6 });
        Content = aufbau;
    }
}
