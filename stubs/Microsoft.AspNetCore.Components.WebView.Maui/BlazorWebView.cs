// Stand-in for the MAUI BlazorWebView package (Microsoft.AspNetCore.Components.WebView.Maui), which is
// not served here. Only the members the Observer uses. Its real work, hosting the root components in the
// host page, is handed on to the served Microsoft.AspNetCore.Components.WebView (see LoopbackWebViewManager).
using System.Collections.ObjectModel;

[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>The view that hosts Razor components in a web page.</summary>
public class BlazorWebView : Microsoft.Maui.Controls.View
{
    /// <summary>The host page, relative to the app's folder, e.g. wwwroot/index.html.</summary>
    public string? HostPage { get; set; }

    public ObservableCollection<RootComponent> RootComponents { get; } = [];
}

/// <summary>A component mounted at a CSS selector of the host page.</summary>
public class RootComponent
{
    public string? Selector { get; set; }
    public Type? ComponentType { get; set; }
}
