/*
 * Builds the app's root tree: the MainLayout shell with the Home page as its only content, so
 * whatever the URL, Home is shown.
 */
namespace GallaBex.Observer.Components
{
    
    
    /// <summary>
    /// Routes component.
    /// </summary>
    /// <remarks>
    /// Source file: Components/Routes.razor
    /// </remarks>
    public partial class Routes : Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<GallaBex.Observer.Components.Layout.MainLayout>(0);
            // The fragment gets its own builder and runs only when MainLayout renders
            // ChildContent, placing Home inside main.
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenComponent<GallaBex.Observer.Components.Pages.Home>(2);
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
        #pragma warning restore 1998

    }
}
