/*
 * Avalonia user control whose constructor loads the layout declared in its XAML.
 */
using Avalonia.Controls;

namespace ValsaRo.Desktop.Views;

public partial class LicenseView : UserControl
{
    public LicenseView()
    {
        InitializeComponent();
    }
}
