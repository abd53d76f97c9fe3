/*
 * Puts the service provider into the window resources as "services" before InitializeComponent, so
 * the XAML can reference it.
 */
using System;
using System.Windows;

namespace Einsatzklar.Desktop;

public partial class MainWindow : Window
{
    public MainWindow(IServiceProvider services)
    {
        Resources.Add("services", services);
        InitializeComponent();
    }
}
