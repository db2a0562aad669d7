/*
 * Renders the observer's Blazor components to HTML with HtmlRenderer, outside any web view, using
 * a MauiApp built by MauiProgram. The tests check that the window hosts a BlazorWebView rooted at
 * Routes, that the home page shows its heading and two tabs, that the report view shows the
 * verdict, hashes and one card per check, and that a check card pages long problem lists.
 */
using System.Text.RegularExpressions;
using GallaBex.EVoting.Audit;
using GallaBex.Observer;
using GallaBex.Observer.Components;
using GallaBex.Observer.Components.Pages;
using GallaBex.Observer.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace GallaBex.Tests;

public class ObserverViewTests
{
    /// <summary>
    /// Built once in a static field and shared by every test in the class.
    /// </summary>
    private static readonly MauiApp App = MauiProgram.CreateMauiApp();

    /// <summary>
    /// Builds a small provider holding logging plus the app's ChainSource and ReportStore
    /// instances, renders on the renderer's dispatcher, and HTML-decodes the output so assertions
    /// can use plain text.
    /// </summary>
    private static async Task<string> Render<T>(Dictionary<string, object?>? parameters = null) where T : IComponent
    {
        // The page's own services from MauiProgram; the web view's navigation is the host's, not rendered here.
        var services = new ServiceCollection().AddLogging()
            .AddSingleton(App.Services.GetRequiredService<ChainSource>()).AddSingleton(App.Services.GetRequiredService<ReportStore>())
            .BuildServiceProvider();
        await using var renderer = new HtmlRenderer(services, services.GetRequiredService<ILoggerFactory>());
        return System.Net.WebUtility.HtmlDecode(await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<T>(
            ParameterView.FromDictionary(parameters ?? []))).ToHtmlString()));
    }

    [Fact]
    public async Task WindowHostsTheHomePageWithTwoTabs()
    {
        // Creates the window as the app would, then reaches the page content, which must be the
        // BlazorWebView.
        var window = (Window)App.Services.GetRequiredService<IApplication>().CreateWindow(new ActivationState(new MauiContext(App.Services)));
        var view = (BlazorWebView)((ContentPage)window.Page!).Content;
        Assert.Equal(("wwwroot/index.html", "#app", typeof(Routes)), (view.HostPage, view.RootComponents[0].Selector, view.RootComponents[0].ComponentType));

        var html = await Render<Routes>();

        Assert.Contains("Наблюдатель", html);
        Assert.Contains("<h1>Что проверить</h1>", html);
        // Exactly two elements carry role="tab".
        Assert.Equal(2, Regex.Matches(html, "role=\"tab\"").Count);
    }

    [Fact]
    public async Task ReportShowsVerdictResultsFilesAndOneCardPerCheck()
    {
        var poll = AuditTests.Tallied.Value;
        var report = await ElectionAudit.RunAsync(poll.Box, "box-sha", poll.Registrar, "registrar-sha");
        // The sources carry empty byte arrays, since only hashes and file names are rendered.
        var sources = new AuditSources(new(poll.Box, "box-sha", [], "box.json"), new(poll.Registrar, "registrar-sha", [], "registrar.json"));

        var html = await Render<ReportView>(new() { [nameof(ReportView.Report)] = report, [nameof(ReportView.Sources)] = sources });

        Assert.Contains("card verdict verdict--ok", html);
        Assert.Contains("width:60%", html);
        Assert.Contains("<code>registrar-sha</code>", html);
        // Every check must render as an ok card, so the count of ok cards equals the number of
        // checks.
        Assert.Equal(report.Checks.Count, Regex.Matches(html, "card check check--ok").Count);
    }

    [Fact]
    public async Task CardShowsProblemsTwentyAtATime()
    {
        // 47 problems on a failed check.
        var check = new AuditCheck("ballots", "Бюллетени", AuditStatus.Failed, "Нарушений: 47",
            Enumerable.Range(1, 47).Select(i => $"нарушение {i}").ToList(), "");

        var html = await Render<CheckCard>(new() { [nameof(CheckCard.Check)] = check });

        // Only the first 20 problems are listed. The button offers the next 20 of the remaining 27
        // (47 − 20).
        Assert.Equal(20, Regex.Matches(html, "<li>").Count);
        Assert.Contains("Показать ещё (20 из 27)", html);
        // A Failed status renders the fail badge.
        Assert.Contains("badge badge--fail", html);
    }
}
