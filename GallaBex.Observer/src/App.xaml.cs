/*
 * Starts the MAUI app: the constructor loads its XAML resources, and each requested window hosts
 * MainPage at a fixed initial size.
 */
using Microsoft.Maui.Controls;

namespace GallaBex.Observer;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Minimum sizes stop the window shrinking below 640 by 520.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState)
        => new Window(new MainPage())
        {
            Title = "Наблюдатель — проверка тайного голосования",
            Width = 1100,
            Height = 820,
            MinimumWidth = 640,
            MinimumHeight = 520
        };
}
