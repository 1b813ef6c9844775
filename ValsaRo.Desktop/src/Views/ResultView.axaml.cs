/*
 * Code-behind for an Avalonia user control with no logic of its own.
 */
using Avalonia.Controls;

namespace ValsaRo.Desktop.Views;

public partial class ResultView : UserControl
{
    public ResultView()
    {
        // Loads the paired XAML markup, so child controls exist only after this.
        InitializeComponent();
    }
}
