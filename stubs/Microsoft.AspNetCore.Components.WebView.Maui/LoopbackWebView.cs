// Stand-in for the web view under the MAUI BlazorWebView (WebView2 on Windows): the served
// Microsoft.AspNetCore.Components.WebView's WebViewManager does the hosting, and Kestrel on a loopback
// address serves its host page, _framework/ and wwwroot to a browser. The IPC messages travel over a
// WebSocket; the page gets window.external.sendMessage/receiveMessage from a script injected into the
// host page, as the Windows handler injects them over WebView2.
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

public sealed class LoopbackWebView
{
    private const string IpcPath = "/_webview/ipc";

    public Windows.UI.Color DefaultBackgroundColor { get; set; }

    internal async Task RunAsync(BlazorWebView view, IServiceProvider services, string url, CancellationToken cancellationToken)
    {
        // A BlazorWebView with no HostPage falls back to wwwroot/index.html here, whereas the MAUI
        // handler does not start the web view until HostPage is set.
        var hostPage = view.HostPage ?? "wwwroot/index.html";
        var contentRoot = Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage) ?? "");
        var color = $"rgb({DefaultBackgroundColor.R},{DefaultBackgroundColor.G},{DefaultBackgroundColor.B})";
        var script = "<script>(() => {" +
            $"const socket = new WebSocket(location.origin.replace(/^http/, 'ws') + '{IpcPath}');" +
            "const pending = []; let receive = () => {};" +
            "socket.onopen = () => pending.splice(0).forEach(m => socket.send(m));" +
            "socket.onmessage = e => receive(e.data);" +
            "window.external = { sendMessage: m => socket.readyState === 1 ? socket.send(m) : pending.push(m), receiveMessage: c => { receive = c; } };" +
            $"document.documentElement.style.background = '{color}';" +
            "})();</script>";
        await using var manager = new LoopbackWebViewManager(services, new Uri(url.TrimEnd('/') + "/"),
            new PhysicalFileProvider(contentRoot), Path.GetFileName(hostPage), script);
        foreach (var component in view.RootComponents)
            await manager.AddRootComponentAsync(component.ComponentType!, component.Selector!, ParameterView.Empty);

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        await using var app = builder.Build();
        app.UseWebSockets();
        app.Run(context => context.WebSockets.IsWebSocketRequest && context.Request.Path == IpcPath
            ? manager.CarryAsync(context)
            : manager.ServeAsync(context));
        await app.StartAsync(cancellationToken);
        manager.Navigate("/");
        try { await Task.Delay(Timeout.Infinite, cancellationToken); }
        catch (OperationCanceledException) { }
        await app.StopAsync();
    }

    private sealed class LoopbackWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files, string hostPage, string script)
        : WebViewManager(services, Dispatcher.CreateDefault(), baseUri, files, new JSComponentConfigurationStore(), hostPage)
    {
        private readonly Uri _baseUri = baseUri;
        private Channel<string> _outgoing = Channel.CreateUnbounded<string>();

        /// <summary>
        /// The MAUI handler navigates its platform web view to this address; this stub only prints
        /// it for a browser to open.
        /// </summary>
        protected override void NavigateCore(Uri absoluteUri) => Console.WriteLine($"Откройте в браузере: {absoluteUri}");

        protected override void SendMessage(string message) => _outgoing.Writer.TryWrite(message);

        public async Task ServeAsync(HttpContext context)
        {
            var uri = new Uri(_baseUri, context.Request.Path.Value!.TrimStart('/') + context.Request.QueryString);
            // Page addresses without a file extension fall back to the host page, as in the web view.
            if (!TryGetResponseContent(uri.AbsoluteUri, !Path.HasExtension(uri.AbsolutePath),
                    out var status, out _, out var content, out var headers))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            await using var body = content;
            context.Response.StatusCode = status;
            foreach (var (name, value) in headers.Where(h => h.Key != "Content-Length"))
                context.Response.Headers[name] = value;
            if (context.Response.ContentType?.StartsWith("text/html", StringComparison.Ordinal) != true)
            {
                await body.CopyToAsync(context.Response.Body);
                return;
            }
            var page = await new StreamReader(body).ReadToEndAsync();
            await context.Response.WriteAsync(page.Replace("</head>", script + "</head>", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Carries the IPC messages of the page that connected last, both ways.</summary>
        public async Task CarryAsync(HttpContext context)
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var outgoing = _outgoing = Channel.CreateUnbounded<string>();
            var cancel = context.RequestAborted;
            var sending = Task.Run(async () =>
            {
                await foreach (var message in outgoing.Reader.ReadAllAsync(cancel))
                    await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cancel);
            }, cancel);
            var buffer = new byte[16384];
            using var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var received = await socket.ReceiveAsync(buffer, cancel);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage) continue;
                    MessageReceived(_baseUri, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
            outgoing.Writer.TryComplete();
            try { await sending; } catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        }
    }
}
