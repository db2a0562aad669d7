/*
 * Obtains voting journals either over HTTP from a poll's portal or from local JSON files, and
 * turns every source into the same AuditSources result. Each path produces raw bytes, which Load
 * parses with ElectionAudit.Load into a LoadedChain that keeps the bytes, their hash and their
 * origin. Classify then sorts the chains by the journal kind recorded inside each file, requiring
 * exactly one ballot-box journal and at most one registrar journal. Connection failures, timeouts,
 * HTTP error statuses and journals that fail parsing with the filtered exception types are turned
 * into SourceException with a message for the user.
 */
using System.Net.Http.Json;
using System.Text.Json;
using GallaBex.EVoting.Audit;
using GallaBex.EVoting.Ledger;
using GallaBex.EVoting.Protocol;

namespace GallaBex.Observer.Services;

/// <summary>
/// Где взять журналы голосования. Оба пути приводят к одному и тому же: загруженные цепочки,
/// разобранные на журнал хранилища бюллетеней и (если есть) журнал регистратора.
/// </summary>
public sealed class ChainSource(HttpClient http)
{
    /// <summary>
    /// Web defaults: camelCase names and case-insensitive property matching when reading the
    /// registrar's JSON response.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Файлы, переданные при запуске: через «Открыть с помощью» в проводнике Windows или
    /// ярлык на файле.
    /// </summary>
    public static IReadOnlyList<string> StartupFiles { get; } = Environment.GetCommandLineArgs()
        .Skip(1)
        .Where(a => a.EndsWith(".json", StringComparison.OrdinalIgnoreCase) && File.Exists(a))
        .ToArray();

    // ---------------------------------------------------------------------------------------
    // Сеть: журналы скачиваются прямо с портала и из его хранилища бюллетеней

    /// <summary>
    /// Адрес голосования целиком — тот самый, что открыл избиратель: <c>https://портал/polls/{id}</c>
    /// или с ключом корпоративного голосования: <c>…/polls/{id}?k={ключ}</c>. Портал сам сообщает
    /// адрес своего хранилища; ключ передаётся регистратору на каждом шаге — иначе по закрытому
    /// голосованию ничего не получить.
    /// </summary>
    public async Task<AuditSources> DownloadAsync(string pollUrl, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        // ParsePollUrl throws SourceException on a malformed address before any request is made.
        var (portal, pollId, key) = ParsePollUrl(pollUrl);
        // The key is escaped and appended as the only query parameter; with no key both registrar
        // URLs end at the path. Example: key a b&c becomes ?k=a%20b%26c.
        var keyed = key is null ? "" : $"?k={Uri.EscapeDataString(key)}";

        progress?.Report("Параметры голосования у регистратора…");
        // A 404 from the registrar is reported with the message passed here rather than the
        // generic status-code error from EnsureSuccess.
        var info = await GetJsonAsync<VotingSessionInfo>(
            new Uri(portal, $"api/evoting/registration/{pollId}{keyed}"),
            "Голосование не найдено или оно не тайное. Для корпоративного голосования нужна ссылка с ключом (?k=…)",
            cancellationToken);
        // The ballot-box address comes only from the registrar's answer; without it the second
        // journal cannot be located.
        if (string.IsNullOrEmpty(info.BallotBoxUrl))
        {
            throw new SourceException("Регистратор не сообщил адрес хранилища бюллетеней");
        }

        progress?.Report("Журнал регистратора…");
        var registrarUrl = new Uri(portal, $"api/evoting/ledger/{pollId}/download{keyed}");
        // The origin recorded for this chain is the path part only, so the key in the query string
        // is not stored with the chain.
        var registrar = Load(await GetBytesAsync(registrarUrl, cancellationToken), registrarUrl.GetLeftPart(UriPartial.Path));

        progress?.Report("Журнал хранилища бюллетеней…");
        // The ballot-box route is built from the address the registrar reported, and no key is
        // sent to it.
        var boxUrl = new Uri(BallotBoxRoutes.LedgerDownload(info.BallotBoxUrl));
        var box = Load(await GetBytesAsync(boxUrl, cancellationToken), boxUrl.ToString());

        // Classify checks each chain's kind from its content, so if a server returns a journal of
        // the wrong kind the download fails there instead of the two being mixed up.
        return Classify([box, registrar]);
    }

    /// <summary>Произвольный адрес голосования → адрес портала, номер голосования и ключ (если есть).</summary>
    public static (Uri Portal, int PollId, string? Key) ParsePollUrl(string text)
    {
        // Only absolute http or https addresses are accepted; a bare number or a relative path
        // fails here.
        if (!Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http"))
        {
            throw new SourceException("Вставьте адрес голосования целиком, например https://vote.portal.example/polls/2041");
        }

        // Номер голосования — сразу после сегмента polls/.
        var segments = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // The id is the segment right after the first polls segment, matched case-insensitively.
        // Example: path /ru/polls/2041/results splits into ru, polls, 2041, results, so at is 1
        // and id is 2041; a path ending in polls, or a non-numeric next segment, throws.
        var at = Array.FindIndex(segments, s => s.Equals("polls", StringComparison.OrdinalIgnoreCase));
        if (at < 0 || at + 1 >= segments.Length || !int.TryParse(segments[at + 1], out var id))
        {
            throw new SourceException("В адресе нет номера голосования — нужен адрес вида …/polls/2041");
        }
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        // The portal is scheme, host and port plus a trailing slash, so relative routes such as
        // api/evoting/... resolve from the site root whatever the poll path was. A missing or
        // whitespace-only k gives a null key.
        return (new Uri(uri.GetLeftPart(UriPartial.Authority) + "/"), id, string.IsNullOrWhiteSpace(query["k"]) ? null : query["k"]);
    }

    // ---------------------------------------------------------------------------------------
    // Из файлов: то, что выбрано в диалоге или передано при запуске, — всё сводится к LoadedChain;
    // вид журнала и название голосования берутся из самого файла, а не из его имени.

    /// <summary>
    /// Файлы, выбранные пользователем: содержимое читается сразу. Null — диалог закрыт без выбора.
    /// </summary>
    public async Task<AuditSources?> PickFilesAsync()
    {
        // A null result from the picker and null entries are both reduced to an empty list, which
        // is read as the dialog closed without a choice.
        var picked = (await FilePicker.Default.PickMultipleAsync(new PickOptions
        {
            PickerTitle = "Журналы голосования (poll-…-ballot-box.json и poll-…-registrar.json)",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.WinUI] = [".json"],
                [DevicePlatform.MacCatalyst] = ["public.json"],
            }),
        }))?.Where(f => f is not null).ToList() ?? [];
        if (picked.Count == 0)
        {
            return null;
        }
        // More than two files can never form a valid set, so they are rejected before anything is
        // read.
        if (picked.Count > 2)
        {
            throw new SourceException("Выберите не больше двух файлов: журнал хранилища и журнал регистратора");
        }

        var chains = new List<LoadedChain>();
        foreach (var file in picked)
        {
            // Each file is copied fully into memory because LoadedChain keeps the raw bytes, which
            // ReportStore later writes unchanged into the report folder.
            await using var stream = await file.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            // When FullPath is null, the bare file name serves as origin.
            chains.Add(Load(memory.ToArray(), file.FullPath ?? file.FileName));
        }
        return Classify(chains);
    }

    /// <summary>
    /// Пути из командной строки запуска: содержимое читается сразу.
    /// </summary>
    public async Task<AuditSources> LoadFilesAsync(IReadOnlyList<string> paths)
    {
        // Zero paths pass this check and then fail in Classify for lack of a ballot-box journal.
        if (paths.Count > 2)
        {
            throw new SourceException("Передайте не больше двух файлов: журнал хранилища и журнал регистратора");
        }
        var chains = new List<LoadedChain>();
        foreach (var path in paths)
        {
            // Relative paths are resolved against the current directory so the recorded origin is
            // absolute.
            chains.Add(Load(await File.ReadAllBytesAsync(path), Path.GetFullPath(path)));
        }
        return Classify(chains);
    }

    private static AuditSources Classify(List<LoadedChain> chains)
    {
        // Journal kind comes from each file's content, so file names and the order of the list do
        // not matter.
        var boxes = chains.Where(c => c.File.Journal == ChainFile.BallotBoxJournal).ToList();
        var registrars = chains.Where(c => c.File.Journal == ChainFile.RegistrarJournal).ToList();

        // Exactly one ballot-box journal is required; the registrar journal is optional and is
        // null in the result when absent.
        if (boxes.Count != 1)
        {
            throw new SourceException(boxes.Count == 0
                ? "Нужен журнал хранилища бюллетеней (файл poll-…-ballot-box.json) — без него проверять нечего"
                : "Выбраны два журнала хранилища — нужен один и, по желанию, журнал регистратора");
        }
        if (registrars.Count > 1)
        {
            throw new SourceException("Выбраны два журнала регистратора");
        }
        return new AuditSources(boxes[0], registrars.FirstOrDefault());
    }

    private static LoadedChain Load(byte[] bytes, string origin)
    {
        try
        {
            // Only the three exception types in the filter below are reported as not a journal;
            // any other exception from parsing propagates unchanged.
            var (file, sha256) = ElectionAudit.Load(bytes);
            return new LoadedChain(file, sha256, bytes, origin);
        }
        catch (Exception ex) when (ex is JsonException or InvalidDataException or NotSupportedException)
        {
            throw new SourceException($"Это не журнал голосования: {Path.GetFileName(origin)} — {ex.Message}");
        }
    }

    private async Task<T> GetJsonAsync<T>(Uri url, string notFound, CancellationToken cancellationToken)
    {
        // The response is disposed on return, after the body has been read.
        using var response = await SendAsync(url, cancellationToken);
        // 404 is checked before EnsureSuccess so the caller's specific message wins over the
        // generic status text.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new SourceException(notFound);
        }
        EnsureSuccess(response, url);
        try
        {
            // A body that deserializes to null, such as the literal null, is reported as an empty
            // response; a JsonException is reported as something other than the voting portal
            // answering.
            return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
                   ?? throw new SourceException($"{url.Host} вернул пустой ответ");
        }
        catch (JsonException)
        {
            throw new SourceException($"По адресу {url.GetLeftPart(UriPartial.Authority)} отвечает не портал голосования");
        }
    }

    private async Task<byte[]> GetBytesAsync(Uri url, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(url, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // The message shows the URL only up to the path, leaving out the query that carries
            // the key.
            throw new SourceException($"Журнал не найден: {url.GetLeftPart(UriPartial.Path)}");
        }
        EnsureSuccess(response, url);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(Uri url, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once headers arrive; the caller reads the body later
            // from the still-open response and disposes it.
            return await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        }
        catch (HttpRequestException)
        {
            throw new SourceException($"Нет связи с {url.GetLeftPart(UriPartial.Authority)} — проверьте адрес и подключение");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A TaskCanceledException with no cancellation requested on the token is treated as
            // the HttpClient timeout; a real cancellation request is left to propagate.
            throw new SourceException($"{url.Host} не ответил вовремя");
        }
    }

    private static void EnsureSuccess(HttpResponseMessage response, Uri url)
    {
        // Any non-2xx status becomes SourceException carrying the numeric code, for example 503.
        if (!response.IsSuccessStatusCode)
        {
            throw new SourceException($"{url.GetLeftPart(UriPartial.Authority)} ответил {(int)response.StatusCode}");
        }
    }
}
