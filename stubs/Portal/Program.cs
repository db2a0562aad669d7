// Stand-in for the voting portal with its registrar and ballot box, which are not in this repository.
// It runs one poll from its command line (PollRun) and serves the routes the Observer downloads from:
//   --poll 2041 --title "…" --options "А;Б;В" --votes "anna=1 boris=2 anna=3" [--key K]
//   [--stage open|closed|tallied] --urls http://127.0.0.1:5090
using GallaBex.EVoting.Ledger;
using GallaBex.EVoting.Protocol;

namespace Portal;

public static class Program
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var config = builder.Configuration;
        var votes = (config["votes"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(v => v.Split('=')).Select(v => (v[0], int.Parse(v[1]))).ToList();
        var poll = PollRun.Run(int.Parse(config["poll"] ?? "2041"), config["title"] ?? "Голосование",
            (config["options"] ?? "За;Против").Split(';'), votes, config["stage"] ?? "tallied");
        var key = config["key"];

        var app = builder.Build();
        // Both portal routes answer 404 for another poll, and for a keyed poll asked without its key.
        bool Known(int pollId, string? k) => pollId == poll.Info.PollId && (key is null || k == key);

        app.MapGet("/api/evoting/registration/{pollId:int}", (int pollId, string? k, HttpRequest request) => Known(pollId, k)
            ? Results.Json(poll.Info with { BallotBoxUrl = BallotBoxRoutes.Session($"{request.Scheme}://{request.Host}", poll.Info.SessionId) })
            : Results.NotFound());
        app.MapGet("/api/evoting/ledger/{pollId:int}/download", (int pollId, string? k, HttpContext context) => Known(pollId, k)
            ? Download(poll.Registrar, context)
            : Results.NotFound().ExecuteAsync(context));
        app.MapGet(BallotBoxRoutes.LedgerDownload(BallotBoxRoutes.Session("", poll.Info.SessionId)),
            (HttpContext context) => Download(poll.Box, context));

        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"Адрес голосования: {app.Urls.First()}/polls/{poll.Info.PollId}{(key is null ? "" : "?k=" + Uri.EscapeDataString(key))}"));
        return app;
    }

    private static async Task Download(ChainFile ledger, HttpContext context)
    {
        var download = new ChainDownload(ledger with { ExportedAt = DateTimeOffset.UtcNow }, ledger.Blocks.ToAsyncEnumerable());
        context.Response.ContentType = "application/json";
        context.Response.Headers.ContentDisposition = $"attachment; filename={download.FileName}";
        await download.WriteAsync(context.Response.Body, context.RequestAborted);
    }
}
