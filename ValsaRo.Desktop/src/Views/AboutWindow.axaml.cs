using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace ValsaRo.Desktop.Views;

/// <summary>
/// Acerca de: producto, funciones, empresa y datos del sistema.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }
}
