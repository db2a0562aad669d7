namespace GallaBex.Observer.Components
{
    
    
    /// <summary>
    /// _Imports component.
    /// </summary>
    /// <remarks>
    /// Source file: Components/_Imports.razor
    /// </remarks>
    public partial class _Imports
    {
        #pragma warning disable 1998
        /// <summary>
        /// Empty: nothing here renders, and no shown code calls it.
        /// </summary>
        protected void Execute()
        {
        }
        #pragma warning restore 1998

    }
}
