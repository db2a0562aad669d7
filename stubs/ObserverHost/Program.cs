// Stand-in for MAUI's Windows host (the WinUI start in src/WinUI/App): builds the app with
// MauiProgram.CreateMauiApp(), creates App's window and shows MainPage's BlazorWebView through the
// web view stand-in, with the MauiApp's services. Its arguments reach ChainSource.StartupFiles as on
// Windows. The page is served on OBSERVER_URL (a loopback address, http://127.0.0.1:5080 by default).
using GallaBex.Observer;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

// Windows gives every user a Documents folder, where ReportStore saves; a Linux home may lack it.
Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
var app = MauiProgram.CreateMauiApp();
var window = (Window)app.Services.GetRequiredService<IApplication>()
    .CreateWindow(new ActivationState(new MauiContext(app.Services)));
Console.WriteLine($"Окно «{window.Title}», {window.Width}×{window.Height}");

var view = (BlazorWebView)((ContentPage)window.Page!).Content;
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
await new BlazorWebViewHandler().RunAsync(view, app.Services,
    Environment.GetEnvironmentVariable("OBSERVER_URL") ?? "http://127.0.0.1:5080", stop.Token);
