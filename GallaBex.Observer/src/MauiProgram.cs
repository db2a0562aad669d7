/*
 * Builds the MAUI app and registers its services: the Blazor WebView, one shared HttpClient, and
 * single instances of ChainSource and ReportStore. The client sends no cookies and lets a request
 * run up to five minutes.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.Logging;
using GallaBex.Observer.Services;

namespace GallaBex.Observer;

public static class MauiProgram
{
    /// <summary>
    /// Same colour as the RGB 17, 24, 39 that PaintWebViewBackground sets.
    /// </summary>
    public const string InkColor = "#111827";

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();
        // Registers a mapping that sets the native WebView's default background whenever a
        // BlazorWebView handler maps.
        PaintWebViewBackground();

        builder.Services.AddSingleton(_ => new System.Net.Http.HttpClient(
            new System.Net.Http.HttpClientHandler { UseCookies = false })
        {
            Timeout = TimeSpan.FromMinutes(5)
        });
        builder.Services.AddSingleton<ChainSource>();
        builder.Services.AddSingleton<ReportStore>();
        return builder.Build();
    }

    // Область под страницей видна при растягивании окна; красим её в тон интерфейса.
    private static void PaintWebViewBackground() =>
        BlazorWebViewHandler.BlazorWebViewMapper.AppendToMapping("InkColor",
            (handler, _) => handler.PlatformView.DefaultBackgroundColor =
                Windows.UI.Color.FromArgb(255, 17, 24, 39));
}
