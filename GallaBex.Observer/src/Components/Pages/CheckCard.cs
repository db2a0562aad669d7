/*
 * Renders one audit check as a card with a status mark, the title with a status badge, the
 * summary, a list of problems and a collapsible explanation. Status classes and symbols come from
 * ReportView's shared helpers, so a check and the overall verdict look alike for the same status.
 * Long problem lists are paged on the client. Only the first _shown entries are rendered, and each
 * click on the button raises _shown and re-renders a larger slice.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using GallaBex.EVoting.Audit;

namespace GallaBex.Observer.Components.Pages;

public class CheckCard : ComponentBase
{
    [Parameter, EditorRequired] public AuditCheck Check { get; set; } = null!;

    /// <summary>
    /// Page size for the problem list. It is also the number shown at first and the step added by
    /// each "show more" click.
    /// </summary>
    private const int Page = 20;
    private int _shown = Page;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "card check check--" + ReportView.Css(Check.Status));

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "check-head");

        builder.OpenElement(4, "span");
        builder.AddAttribute(5, "class", "check-mark");
        builder.AddContent(6, ReportView.Mark(Check.Status));
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "check-body");

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "check-title");
        builder.OpenElement(12, "strong");
        builder.AddContent(13, Check.Title);
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "badge badge--" + ReportView.Css(Check.Status));
        builder.AddContent(17, AuditReport.StatusText(Check.Status));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(19, "p");
        builder.AddContent(20, Check.Summary);
        builder.CloseElement();

        // With no problems, both the list and the button are left out, so a passing check shows
        // only its summary and explanation.
        if (Check.Problems.Count > 0)
        {
            builder.OpenElement(21, "ul");
            builder.AddAttribute(22, "class", "problems");
            foreach (var p in Check.Problems.Take(_shown))
            {
                builder.OpenElement(23, "li");
                builder.AddContent(24, p);
                builder.CloseElement();
            }
            builder.CloseElement();

            // With 45 problems, the first render shows 20 and the label reads (20 из 25). After
            // one click _shown is 40 and it reads (5 из 5). After another click _shown is 60,
            // which is not below 45, so the button disappears.
            if (_shown < Check.Problems.Count)
            {
                builder.OpenElement(25, "button");
                builder.AddAttribute(26, "class", "btn btn-ghost btn-sm");
                builder.AddAttribute(27, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _shown += Page; }));
                builder.AddContent(28, "Показать ещё (");
                // The first number is how many the next click adds, capped at what remains. The
                // second is how many are still hidden.
                builder.AddContent(29, Math.Min(Page, Check.Problems.Count - _shown));
                builder.AddContent(30, " из ");
                builder.AddContent(31, Check.Problems.Count - _shown);
                builder.AddContent(32, ")");
                builder.CloseElement();
            }
        }

        builder.OpenElement(33, "details");
        builder.AddMarkupContent(34, "<summary>Что это доказывает</summary>");
        builder.OpenElement(35, "p");
        builder.AddContent(36, Check.Explanation);
        builder.CloseElement();
        builder.CloseElement();

        // These three closes end, in order, the check-body div, the check-head div and the
        // section.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
