// Platzhalter, nicht Microsofts Steuerelement: das echte Microsoft.AspNetCore.Components.WebView.Wpf liefert
// hier keine Registry. Es zeichnet nichts; MainWindow.xaml und App.xaml.cs lassen sich damit bauen und starten.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation/blazor", "Microsoft.AspNetCore.Components.WebView.Wpf")]

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Platzhalter für das WPF-Steuerelement, das Blazor in WebView2 zeigt; zeigt nichts.</summary>
public class BlazorWebView : Control
{
    /// <summary>Der Dienstanbieter, in XAML über eine DynamicResource gesetzt.</summary>
    public static readonly DependencyProperty ServicesProperty = DependencyProperty.Register(
        nameof(Services), typeof(IServiceProvider), typeof(BlazorWebView));

    public IServiceProvider? Services
    {
        get => (IServiceProvider?)GetValue(ServicesProperty);
        set => SetValue(ServicesProperty, value);
    }

    public string? HostPage { get; set; }

    public RootComponentsCollection RootComponents { get; } = [];

    public EventHandler<BlazorWebViewInitializingEventArgs>? BlazorWebViewInitializing { get; set; }

    public EventHandler<BlazorWebViewInitializedEventArgs>? BlazorWebViewInitialized { get; set; }

    public EventHandler<UrlLoadingEventArgs>? UrlLoading { get; set; }
}

/// <summary>Die Wurzelkomponenten eines <see cref="BlazorWebView"/>.</summary>
public class RootComponentsCollection : ObservableCollection<RootComponent>;

/// <summary>Eine Wurzelkomponente: ihr Typ und der CSS-Selektor, an dem sie eingehängt wird.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}
