// Platzhalter, nicht Microsofts Steuerelement: das echte Microsoft.AspNetCore.Components.WebView.Wpf liefert
// hier keine Registry. Diese Typen lassen nur App.xaml.cs bauen; der Platzhalter löst sie nie aus.
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.AspNetCore.Components.WebView
{
    public class BlazorWebViewInitializingEventArgs : EventArgs
    {
        public CoreWebView2EnvironmentOptions? EnvironmentOptions { get; set; }
    }

    public class BlazorWebViewInitializedEventArgs : EventArgs
    {
        public Microsoft.Web.WebView2.Wpf.WebView2 WebView { get; internal set; } = null!;
    }

    public enum UrlLoadingStrategy { OpenExternally, OpenInWebView, CancelLoad }

    public class UrlLoadingEventArgs(Uri url) : EventArgs
    {
        public Uri Url { get; } = url;

        public UrlLoadingStrategy UrlLoadingStrategy { get; set; }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        /// <summary>Registriert im Platzhalter nichts; das echte Paket fügt die Blazor-WebView-Dienste hinzu.</summary>
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
    }
}
