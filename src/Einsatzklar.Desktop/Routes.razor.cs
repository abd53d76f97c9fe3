/*
 * Builds the Blazor router in code rather than markup. Pages found in this assembly render inside
 * MainLayout, and focus moves to their first h1. Addresses that match no route show a heading
 * inside the same layout.
 */
using Einsatzklar.Desktop.Layout;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace Einsatzklar.Desktop;

/// <summary>Der Router der Oberfläche mit dem Hauptlayout als Vorgabe.</summary>
public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The numeric sequence arguments are fixed per position in this tree; the renderer
        // compares them between renders, so they must not depend on runtime data.
        builder.OpenComponent<Router>(0);
        // The Router scans this assembly for components that declare routes.
        builder.AddComponentParameter(1, nameof(Router.AppAssembly), typeof(Routes).Assembly);
        // DefaultLayout applies MainLayout only to pages that do not set a layout of their own.
        builder.AddAttribute(2, nameof(Router.Found), (RenderFragment<RouteData>)(routeData => seite =>
        {
            seite.OpenComponent<RouteView>(3);
            seite.AddComponentParameter(4, nameof(RouteView.RouteData), routeData);
            seite.AddComponentParameter(5, nameof(RouteView.DefaultLayout), typeof(MainLayout));
            seite.CloseComponent();
            // After each navigation, FocusOnNavigate puts keyboard focus on the element matching
            // "h1".
            seite.OpenComponent<FocusOnNavigate>(7);
            seite.AddComponentParameter(8, nameof(FocusOnNavigate.RouteData), routeData);
            seite.AddComponentParameter(9, nameof(FocusOnNavigate.Selector), "h1");
            seite.CloseComponent();
        }));
        // Unmatched addresses still get MainLayout, because LayoutView wraps the fixed heading in
        // it.
        builder.AddAttribute(10, nameof(Router.NotFound), (RenderFragment)(seite =>
        {
            seite.OpenComponent<LayoutView>(11);
            seite.AddComponentParameter(12, nameof(LayoutView.Layout), typeof(MainLayout));
            seite.AddAttribute(13, nameof(LayoutView.ChildContent), (RenderFragment)(inhalt =>
                inhalt.AddMarkupContent(14, "<h1>Seite nicht gefunden</h1>")));
            seite.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
