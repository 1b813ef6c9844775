/*
 * Empty Avalonia user control whose content comes from its paired markup.
 */
using Avalonia.Controls;

namespace ValsaRo.Desktop.Views;

public partial class HistoryView : UserControl
{
    public HistoryView()
    {
        // Loads the markup-defined control tree into this view.
        InitializeComponent();
    }
}
