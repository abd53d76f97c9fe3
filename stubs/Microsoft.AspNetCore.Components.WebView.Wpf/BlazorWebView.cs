// Stand-in, not Microsoft's control: the real Microsoft.AspNetCore.Components.WebView.Wpf is served by no
// registry here. This control does not render; it only lets MainWindow.xaml and App.xaml.cs compile and start.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation/blazor", "Microsoft.AspNetCore.Components.WebView.Wpf")]

namespace Microsoft.AspNetCore.Components.WebView.Wpf;

/// <summary>Stand-in for the WPF control that hosts Blazor in WebView2; shows nothing.</summary>
public class BlazorWebView : Control
{
    /// <summary>The service provider, set in XAML through a DynamicResource.</summary>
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

/// <summary>The root components of a <see cref="BlazorWebView"/>.</summary>
public class RootComponentsCollection : ObservableCollection<RootComponent>;

/// <summary>A root component: its type and the CSS selector it mounts at.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }
}
