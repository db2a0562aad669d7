/*
 * Windows application class that builds the MAUI app through MauiProgram.
 */
#nullable enable

namespace GallaBex.Observer.WinUI;

public partial class App : MauiWinUIApplication
{
    public App() => InitializeComponent();

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
