/*
 * Avalonia user control that holds no logic of its own.
 */
using Avalonia.Controls;

namespace ValsaRo.Desktop.Views;

public partial class SavedConnectionsView : UserControl
{
    public SavedConnectionsView()
    {
        // Loads the paired axaml markup that defines this view's layout.
        InitializeComponent();
    }
}
