using Avalonia.Controls;

namespace ValsaRo.Desktop.Views;

/// <summary>
/// Ventana principal: la barra lateral, los pasos del asistente y la página actual. Su
/// DataContext es el <see cref="ViewModels.ShellViewModel"/> que le pone App.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
