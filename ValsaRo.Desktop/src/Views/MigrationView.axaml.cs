/*
 * Avalonia user control whose constructor builds its layout from the paired markup through
 * InitializeComponent.
 */
using Avalonia.Controls;
using ValsaRo.Desktop.ViewModels;

namespace ValsaRo.Desktop.Views;

public partial class MigrationView : UserControl
{
    public MigrationView()
    {
        InitializeComponent();
    }
}
