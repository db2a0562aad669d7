/*
 * Content page whose layout InitializeComponent loads from its XAML.
 */
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui.Controls;

namespace GallaBex.Observer;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
