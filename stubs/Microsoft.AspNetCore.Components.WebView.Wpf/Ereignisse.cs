// Stand-in, not Microsoft's control: the real Microsoft.AspNetCore.Components.WebView.Wpf is served by no
// registry here. These types only let App.xaml.cs compile; the stand-in control never raises them.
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
        /// <summary>Registers nothing in the stand-in; the real package adds the Blazor WebView services.</summary>
        public static IServiceCollection AddWpfBlazorWebView(this IServiceCollection services) => services;
    }
}
