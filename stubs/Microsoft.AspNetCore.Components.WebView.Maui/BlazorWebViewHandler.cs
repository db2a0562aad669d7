// Stand-in for the MAUI BlazorWebView package's handler: the mapper the Observer appends to, and a
// platform view whose background colour is painted under the page, as WebView2 does on Windows.
namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public class BlazorWebViewHandler
    {
        public static WebViewMapper BlazorWebViewMapper { get; } = new();

        public LoopbackWebView PlatformView { get; } = new();

        /// <summary>
        /// Shows the view: every mapping runs, then its root components are served on
        /// <paramref name="url"/> (a loopback address) until <paramref name="cancellationToken"/> fires.
        /// </summary>
        public async Task RunAsync(BlazorWebView view, IServiceProvider services, string url, CancellationToken cancellationToken)
        {
            BlazorWebViewMapper.Apply(this, view);
            await PlatformView.RunAsync(view, services, url, cancellationToken);
        }
    }

    public sealed class WebViewMapper
    {
        private readonly List<Action<BlazorWebViewHandler, BlazorWebView>> _mappings = [];

        public void AppendToMapping(string key, Action<BlazorWebViewHandler, BlazorWebView> method) => _mappings.Add(method);

        internal void Apply(BlazorWebViewHandler handler, BlazorWebView view) => _mappings.ForEach(m => m(handler, view));
    }
}

namespace Windows.UI
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class BlazorWebViewServiceCollectionExtensions
    {
        public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services.AddBlazorWebView();
    }
}
