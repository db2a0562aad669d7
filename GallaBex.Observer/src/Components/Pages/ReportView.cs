/*
 * Lays out a finished audit report: a verdict card, a summary card with poll facts, per-option
 * results with bars, the hashes and origins of the checked journals, a save button, and then one
 * CheckCard per check. It only reads its parameters. Saving is delegated to the parent through
 * OnSave, and the parent passes the saved path back through Saved. The static Css and Mark helpers
 * map a status to a class suffix and a symbol, and CheckCard uses them too, so the same status
 * looks the same everywhere.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GallaBex.EVoting.Audit;
using GallaBex.Observer.Services;

namespace GallaBex.Observer.Components.Pages;

public class ReportView : ComponentBase
{
    [Parameter, EditorRequired] public AuditReport Report { get; set; } = null!;
    [Parameter, EditorRequired] public AuditSources Sources { get; set; } = null!;
    /// <summary>
    /// Invoked by the save button. This component has no saving logic of its own.
    /// </summary>
    [Parameter] public EventCallback OnSave { get; set; }
    /// <summary>
    /// Path shown after a save. A null or empty value hides the note.
    /// </summary>
    [Parameter] public string? Saved { get; set; }

    /// <summary>
    /// Class suffix for a status. Any status other than Passed, Failed or Warning falls back to "skip".
    /// CheckCard uses this too.
    /// </summary>
    public static string Css(AuditStatus status) => status switch
    {
        AuditStatus.Passed => "ok",
        AuditStatus.Failed => "fail",
        AuditStatus.Warning => "warn",
        _ => "skip",
    };

    /// <summary>Знак статуса для кружка.</summary>
    public static string Mark(AuditStatus status) => status switch
    {
        AuditStatus.Passed => "✓",
        AuditStatus.Failed => "✕",
        AuditStatus.Warning => "!",
        _ => "…",
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Вердикт
        builder.OpenElement(0, "section");
        // The overall status sets the modifier class, so Failed gives "card verdict
        // verdict--fail".
        builder.AddAttribute(1, "class", "card verdict verdict--" + Css(Report.Overall));
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "verdict-mark");
        builder.AddContent(4, Mark(Report.Overall));
        builder.CloseElement();
        builder.OpenElement(6, "div");
        builder.OpenElement(7, "h2");
        builder.AddContent(8, Report.VerdictTitle);
        builder.CloseElement();
        builder.OpenElement(10, "p");
        builder.AddContent(11, Report.VerdictText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Сводка
        builder.OpenElement(13, "section");
        // The summary card stays open until after the save row. The list of checks below is
        // rendered outside it.
        builder.AddAttribute(14, "class", "card");

        builder.OpenElement(15, "h2");
        builder.AddAttribute(16, "class", "section-title");
        builder.AddContent(17, "№");
        builder.AddContent(18, Report.PollId);
        builder.AddContent(19, " · ");
        // An empty title falls back to the generic word for a poll.
        builder.AddContent(20, string.IsNullOrEmpty(Report.Title) ? "голосование" : Report.Title);
        builder.CloseElement();

        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "facts");

        builder.OpenElement(24, "div");
        builder.AddMarkupContent(25, "<span>Этап</span>");
        builder.OpenElement(26, "strong");
        builder.AddContent(27, Report.Stage);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(29, "div");
        builder.AddMarkupContent(30, "<span>Подано бюллетеней</span>");
        builder.OpenElement(31, "strong");
        builder.AddContent(32, Report.BallotsSubmitted);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(34, "div");
        builder.AddMarkupContent(35, "<span>Заменено переголосованием</span>");
        builder.OpenElement(36, "strong");
        builder.AddContent(37, Report.BallotsReplaced);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(39, "div");
        builder.AddMarkupContent(40, "<span>Учитывается</span>");
        builder.OpenElement(41, "strong");
        builder.AddContent(42, Report.BallotsCounted);
        builder.CloseElement();
        builder.CloseElement();

        // Registered voters and issued tokens are optional. Their rows appear only when the report
        // holds a value.
        if (Report.VotersRegistered is int registered)
        {
            builder.OpenElement(43, "div");
            builder.AddMarkupContent(44, "<span>Допущено</span>");
            builder.OpenElement(45, "strong");
            builder.AddContent(46, registered);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (Report.TokensIssued is int issued)
        {
            builder.OpenElement(47, "div");
            builder.AddMarkupContent(48, "<span>Выдано бюллетеней</span>");
            builder.OpenElement(49, "strong");
            builder.AddContent(50, issued);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // Итог
        if (Report.Results.Count > 0)
        {
            // Bars are relative to the sum of votes over all options, not to ballots counted:
            // votes of 30 and 10 give a total of 40 and bars of 75% and 25%. The floor of 1 avoids
            // dividing by zero when every option has zero votes, and all bars are then 0%.
            var total = Math.Max(1L, Report.Results.Sum(r => r.Votes));
            builder.AddMarkupContent(51, "<h3 class=\"sub-title\">Итог</h3>");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "results");
            foreach (var r in Report.Results)
            {
                builder.OpenElement(54, "div");
                builder.AddAttribute(55, "class", "result");

                builder.OpenElement(56, "div");
                builder.AddAttribute(57, "class", "result-head");
                builder.OpenElement(58, "span");
                builder.AddContent(59, r.Number);
                builder.AddContent(60, ". ");
                builder.AddContent(61, r.Text);
                builder.CloseElement();
                builder.AddMarkupContent(62, " ");
                builder.OpenElement(63, "strong");
                builder.AddContent(64, r.Votes);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(66, "div");
                builder.AddAttribute(67, "class", "bar");
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "bar-fill");
                // Invariant culture keeps the decimal separator a dot in the CSS value under any
                // UI culture. "0.##" keeps at most two decimals, so one of three equal options
                // gives "width:33.33%".
                builder.AddAttribute(70, "style",
                    "width:" + (100.0 * r.Votes / total).ToString("0.##", CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(72, "div");
                // The note text and its class depend on whether the decryption of this option's
                // result was verified.
                builder.AddAttribute(73, "class", "result-note " + (r.Verified ? "ok" : "warn"));
                builder.AddContent(74, r.Verified
                    ? "✓ Расшифровка подтверждена: сумма шифротекстов равна этому числу"
                    : "Расшифровка не подтверждена — см. проверку «Подсчёт итога»");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Проверенные файлы
        builder.AddMarkupContent(75, "<h3 class=\"sub-title\">Проверенные файлы</h3>");
        builder.OpenElement(76, "dl");
        builder.AddAttribute(77, "class", "files");

        builder.AddMarkupContent(78, "<dt>Журнал хранилища бюллетеней</dt>");
        builder.OpenElement(79, "dd");
        builder.OpenElement(80, "code");
        // The hash comes from the report and the origin from the loaded source, and both describe
        // the same ballot box journal.
        builder.AddContent(81, Report.BallotBoxFileHash);
        builder.CloseElement();
        builder.OpenElement(82, "span");
        builder.AddAttribute(83, "class", "muted");
        builder.AddContent(84, Sources.Box.Origin);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(86, "<dt>Журнал регистратора</dt>");
        builder.OpenElement(87, "dd");
        // Without a registrar journal, the row says there is nothing to compare against instead of
        // showing a hash.
        if (Sources.Registrar is { } registrar)
        {
            builder.OpenElement(88, "code");
            builder.AddContent(89, Report.RegistrarFileHash);
            builder.CloseElement();
            builder.OpenElement(90, "span");
            builder.AddAttribute(91, "class", "muted");
            builder.AddContent(92, registrar.Origin);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(93, "<span class=\"muted\">не загружен — паспорт и выдачу бюллетеней не с чем сверить</span>");
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.AddMarkupContent(95, "<p class=\"hint\">SHA-256 файлов: другой наблюдатель, проверив те же файлы, получит те же хеши и тот же итог.</p>");

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "row");
        builder.OpenElement(98, "button");
        builder.AddAttribute(99, "class", "btn btn-primary");
        // A click invokes the parent's OnSave callback.
        builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
        builder.AddContent(101, "Сохранить отчёт и журналы");
        builder.CloseElement();
        if (!string.IsNullOrEmpty(Saved))
        {
            builder.OpenElement(102, "span");
            builder.AddAttribute(103, "class", "muted");
            builder.AddContent(104, "Сохранено: ");
            builder.AddContent(105, Saved);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Closes the summary card that holds the poll facts, results, files and save row.
        builder.CloseElement();

        // Проверки
        builder.AddMarkupContent(107, "<h2 class=\"list-title\">Проверки</h2>");
        // Cards are emitted in the report's order under one sequence number and with no key. The
        // renderer therefore matches each CheckCard with the previous render by position, and a
        // card's expanded problem count stays with its position.
        foreach (var check in Report.Checks)
        {
            builder.OpenComponent<CheckCard>(108);
            builder.AddComponentParameter(109, nameof(CheckCard.Check), check);
            builder.CloseComponent();
        }
    }
}
