/*
 * Renders the frame around the app's content: a static header with an inline SVG emblem, a title
 * and a subtitle, then a main element of class page that holds whatever ChildContent the parent
 * passes in. Routes passes the Home component, so the page appears inside this shell. The header
 * carries no data, so it is emitted as one fixed markup block and never changes between renders.
 */
namespace GallaBex.Observer.Components.Layout
{
    
    
    /// <summary>
    /// MainLayout component.
    /// </summary>
    /// <remarks>
    /// Source file: Components/Layout/MainLayout.razor
    /// </remarks>
    public partial class MainLayout : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        /// <summary>
        /// Sequence numbers 0 to 5 are fixed per call site so Blazor's diffing can match the same
        /// elements across renders; they must not be reused or reordered.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "shell");
            __builder.AddMarkupContent(2, "<header class=\"top\"><svg class=\"top-mark\" viewBox=\"0 0 456 456\" aria-hidden=\"true\"><path d=\"M228 108 L332 168 L332 288 L228 348 L124 288 L124 168 Z\" fill=\"none\" stroke=\"#F4F6FB\" stroke-width=\"22\" stroke-linejoin=\"round\"></path>\n            <circle cx=\"214\" cy=\"214\" r=\"50\" fill=\"none\" stroke=\"#FBBF24\" stroke-width=\"24\"></circle>\n            <path d=\"M251 251 L290 290\" fill=\"none\" stroke=\"#FBBF24\" stroke-width=\"28\" stroke-linecap=\"round\"></path>\n            <path d=\"M192 214 L207 229 L236 199\" fill=\"none\" stroke=\"#34D399\" stroke-width=\"16\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></path></svg>\n        <div><div class=\"top-title\">Наблюдатель</div>\n            <div class=\"top-sub\">Проверка тайного голосования по открытым журналам — без доверия порталу и хранилищу бюллетеней</div></div></header>\n\n    ");
            __builder.OpenElement(3, "main");
            __builder.AddAttribute(4, "class", "page");
            // The parent's content renders inside main, below the header.
            __builder.AddContent(5, ChildContent);
            // Closes main, then the outer div; closes must mirror the opens in reverse order.
            __builder.CloseElement();
            __builder.CloseElement();
        }
        #pragma warning restore 1998
        /// <summary>
        /// Marked as a parameter so the parent, here Routes, can set it.
        /// </summary>
        [global::Microsoft.AspNetCore.Components.ParameterAttribute()]
        public Microsoft.AspNetCore.Components.RenderFragment ChildContent { get; set; } = default!;
    }
}
