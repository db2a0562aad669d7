/*
 * Drives the observer's main page: the user gives a poll address or picks journal files,
 * ChainSource loads the journals, ElectionAudit checks them, and the report is shown through
 * ReportView and can be saved through ReportStore. Every run goes through RunAsync, which clears
 * the previous outcome, holds a CancellationTokenSource for the length of the run and reports
 * progress through Show. Busy is derived from that token source. It both disables every input and
 * shows the progress card with its stop button. Files handed over at startup are checked
 * automatically after the first render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GallaBex.EVoting.Audit;
using GallaBex.Observer.Services;

namespace GallaBex.Observer.Components.Pages;

public class Home : ComponentBase, IDisposable
{
    [Inject] private ReportStore Store { get; set; } = null!;
    [Inject] private ChainSource Source { get; set; } = null!;

    /// <summary>
    /// Selects the active tab: false shows the address form, true the file picker.
    /// </summary>
    private bool _fromFiles;

    private string _url = "";
    private string _stage = "";
    /// <summary>
    /// Progress counters for the bar. A total of zero means the current stage has no countable
    /// steps, and the markup then hides both the counts and the bar.
    /// </summary>
    private int _done, _total;
    private string? _error;

    // Последнее состояние, чтобы его можно было сохранить и открыть папку с отчётом.
    private AuditReport? _report;
    private AuditSources? _sources;
    private string? _savedTo;

    /// <summary>
    /// Non-null exactly while a run is in progress. RunAsync creates it, and its finally block
    /// disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Time of the last repaint requested by Show, used to throttle progress updates.
    /// </summary>
    private DateTime _lastPaint;

    private bool Busy => _cts is not null;
    /// <summary>
    /// Truncated integer percentage: 37 of 200 gives 18.5, shown as 18. A zero total yields 0
    /// instead of dividing by zero.
    /// </summary>
    private int Percent => _total == 0 ? 0 : (int)(100.0 * _done / _total);

    // ── запуск ───────────────────────────────────────────────────────────────

    private Task DownloadAndCheck() => RunAsync(token =>
        Source.DownloadAsync(_url, new Progress<string>(stage => Show(stage)), token));

    /// <summary>
    /// The picker is given no cancellation token. The run's token is still passed to the audit that
    /// follows.
    /// </summary>
    private Task PickAndCheck() => RunAsync(_ => Source.PickFilesAsync());

    /// <summary>
    /// Файлы, переданные при запуске, проверяются сразу после первой отрисовки.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Startup files come from a static list on ChainSource and are loaded only on the first
        // render. The file tab is switched on so the page matches where the report came from.
        if (firstRender && ChainSource.StartupFiles.Count > 0)
        {
            _fromFiles = true;
            await RunAsync(_ => Source.LoadFilesAsync(ChainSource.StartupFiles));
            // Finishing OnAfterRenderAsync does not re-render the component, unlike a UI event
            // handler, so the finished report or error has to be pushed to the screen explicitly.
            StateHasChanged();
        }
    }

    /// <summary>Журналы → проверка → последнее состояние. Ошибки — в плашку, без фреймворковых диагностик.</summary>
    private async Task RunAsync(Func<CancellationToken, Task<AuditSources>> load)
    {
        // Clearing the previous outcome first means a failed or stopped run never leaves an older
        // report on screen next to the new error.
        _error = null;
        _report = null;
        _savedTo = null;
        // Creating the token source turns Busy on. That disables the tabs, input and buttons and
        // shows the progress card with the stop button.
        _cts = new CancellationTokenSource();
        // Called with no counts, so done equals total and this first stage is always painted at
        // once.
        Show("Загружаем журналы…");

        // Failures become the banner text. Source errors show their own message, cancellation from
        // Cancel or Dispose shows a fixed message, and anything else gets a prefix. The finally
        // block ends Busy in every case.
        try
        {
            var sources = await load(_cts.Token);
            // A null result ends the run without an error and leaves _report null, so no report is
            // shown.
            if (sources is null) return;
            _sources = sources;

            // Each audit progress report becomes a stage label with an ellipsis, plus counts for
            // the bar.
            var progress = new Progress<AuditProgress>(p => Show(p.Stage + "…", p.Done, p.Total));
            // The registrar journal is optional. When the sources have none, a null file and hash
            // are passed.
            _report = await ElectionAudit.RunAsync(
                sources.Box.File, sources.Box.Sha256,
                sources.Registrar?.File, sources.Registrar?.Sha256,
                progress, _cts.Token);
        }
        catch (SourceException ex) { _error = ex.Message; }
        catch (OperationCanceledException) { _error = "Проверка остановлена"; }
        catch (Exception ex) { _error = "Проверка прервалась: " + ex.Message; }
        finally { _cts.Dispose(); _cts = null; }
    }

    /// <summary>Не чаще десятка раз в секунду, а на последнем шаге — всегда.</summary>
    private void Show(string stage, int done = 0, int total = 0)
    {
        // The values are stored on every call, even when no repaint follows, so the next repaint
        // for any reason shows the latest stage and counts.
        _stage = stage;
        _done = done;
        _total = total;
        // A repaint is requested when done equals total, which covers the last step and every call
        // without counts, or when more than 100 ms have passed since the previous repaint.
        if (done == total || (DateTime.UtcNow - _lastPaint).TotalMilliseconds > 100)
        {
            _lastPaint = DateTime.UtcNow;
            // InvokeAsync runs StateHasChanged on the renderer's dispatcher, whichever thread Show
            // is called from. The returned task is not awaited.
            InvokeAsync(StateHasChanged);
        }
    }

    private void Cancel() => _cts?.Cancel();

    private async Task Save()
    {
        // Saving needs both the report and the journals it was built from. Without them the click
        // does nothing.
        if (_report is null || _sources is null) return;
        try
        {
            // _savedTo is set before the folder is opened. If opening fails with an I/O or access
            // error, the saved path is still shown next to the error.
            _savedTo = await Store.SaveAsync(_report, _sources);
            await ReportStore.OpenFolderAsync(_savedTo);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a banner message. Other exceptions from saving
            // propagate.
            _error = "Отчёт не сохранён: " + ex.Message;
        }
    }

    /// <summary>
    /// Cancels a run that is still going when the page is torn down. The token source itself is
    /// disposed by RunAsync's finally block.
    /// </summary>
    public void Dispose() => _cts?.Cancel();

    // ── разметка ─────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card");
        builder.AddMarkupContent(2, "<h1>Что проверить</h1>");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "tabs");
        builder.AddAttribute(5, "role", "tablist");

        builder.OpenElement(6, "button");
        // The tab handlers only flip _fromFiles. Both tabs are disabled during a run, so the
        // visible form cannot change under it.
        builder.AddAttribute(7, "class", "tab " + (_fromFiles ? "" : "active"));
        builder.AddAttribute(8, "role", "tab");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _fromFiles = false; }));
        builder.AddAttribute(10, "disabled", Busy);
        builder.AddContent(11, "По адресу голосования");
        builder.CloseElement();

        builder.AddMarkupContent(12, " ");

        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "tab " + (_fromFiles ? "active" : ""));
        builder.AddAttribute(15, "role", "tab");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _fromFiles = true; }));
        builder.AddAttribute(17, "disabled", Busy);
        builder.AddContent(18, "Из файлов");
        builder.CloseElement();

        builder.CloseElement();

        if (!_fromFiles)
        {
            builder.AddMarkupContent(19,
                "<p class=\"hint\">Вставьте адрес голосования с портала. Журнал регистратора скачается с портала, " +
                "а журнал хранилища бюллетеней — прямо из хранилища, по адресу, который сообщит регистратор. " +
                "Для корпоративного голосования нужна ссылка с ключом (<code>?k=…</code>).</p>");

            builder.OpenElement(20, "form");
            builder.AddAttribute(21, "class", "row");
            builder.AddAttribute(22, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, DownloadAndCheck));
            // Stops the browser's default form submission, so pressing Enter or the button runs
            // DownloadAndCheck without reloading the page.
            builder.AddEventPreventDefaultAttribute(23, "onsubmit", true);

            builder.OpenElement(24, "input");
            builder.AddAttribute(25, "class", "input");
            builder.AddAttribute(26, "type", "url");
            builder.AddAttribute(27, "placeholder", "https://elections.example/polls/2041");
            builder.AddAttribute(28, "spellcheck", "false");
            builder.AddAttribute(29, "disabled", Busy);
            builder.AddAttribute(30, "value", BindConverter.FormatValue(_url));
            // Updates _url on every keystroke rather than on change, so the submit button's
            // enabled state follows the text as it is typed. SetUpdatesAttributeName tells the
            // renderer that this handler updates value.
            builder.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this, value => { _url = value; }, _url));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            builder.AddMarkupContent(32, " ");

            builder.OpenElement(33, "button");
            builder.AddAttribute(34, "class", "btn btn-primary");
            builder.AddAttribute(35, "type", "submit");
            // A blank or whitespace-only address keeps the button disabled.
            builder.AddAttribute(36, "disabled", Busy || string.IsNullOrWhiteSpace(_url));
            builder.AddContent(37, "Скачать журналы и проверить");
            builder.CloseElement();

            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(38,
                "<p class=\"hint\">Выберите файлы журналов, скачанные со страницы «Блокчейн голосования»: " +
                "<code>poll-…-ballot-box.json</code> (обязательно) и <code>poll-…-registrar.json</code> " +
                "(чтобы сверить с регистратором). Можно оба сразу.</p>");

            builder.OpenElement(39, "button");
            builder.AddAttribute(40, "class", "btn btn-primary");
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PickAndCheck));
            builder.AddAttribute(42, "disabled", Busy);
            builder.AddContent(43, "Выбрать файлы и проверить");
            builder.CloseElement();
        }

        builder.CloseElement();

        if (Busy)
        {
            builder.OpenElement(44, "section");
            builder.AddAttribute(45, "class", "card progress-card");

            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "progress-head");
            builder.AddMarkupContent(48, "<span class=\"spinner\"></span>");
            builder.OpenElement(49, "strong");
            builder.AddContent(50, _stage);
            builder.CloseElement();
            // Counts and the bar appear only for stages with a known total. Other stages show just
            // the spinner and label.
            if (_total > 0)
            {
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "muted");
                builder.AddContent(53, _done);
                builder.AddContent(54, " из ");
                builder.AddContent(55, _total);
                builder.CloseElement();
            }
            builder.OpenElement(56, "button");
            builder.AddAttribute(57, "class", "btn btn-ghost btn-sm");
            builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            builder.AddContent(59, "Остановить");
            builder.CloseElement();
            builder.CloseElement();

            if (_total > 0)
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "bar");
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "bar-fill");
                // A Percent of 18 gives "width:18%".
                builder.AddAttribute(64, "style", "width:" + Percent + "%");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (!string.IsNullOrEmpty(_error))
        {
            builder.OpenElement(65, "section");
            builder.AddAttribute(66, "class", "alert alert-error");
            builder.AddAttribute(67, "role", "alert");
            builder.AddContent(68, _error);
            builder.CloseElement();
        }

        // Both must be set, because _sources can remain from an earlier run while _report was
        // cleared.
        if (_report is not null && _sources is not null)
        {
            builder.OpenComponent<ReportView>(69);
            builder.AddComponentParameter(70, nameof(ReportView.Report), _report);
            builder.AddComponentParameter(71, nameof(ReportView.Sources), _sources);
            // Save is handed down as the handler for ReportView's button, and the saved path comes
            // back through Saved once it is set.
            builder.AddComponentParameter(72, nameof(ReportView.OnSave), EventCallback.Factory.Create(this, Save));
            builder.AddComponentParameter(73, nameof(ReportView.Saved), _savedTo);
            builder.CloseComponent();
        }
    }
}
