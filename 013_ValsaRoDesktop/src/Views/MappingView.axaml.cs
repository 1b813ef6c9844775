using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ValsaRo.Desktop.Views;

/// <summary>
/// Vista de construcción del mapping.
/// </summary>
public partial class MappingView : UserControl
{
    public MappingView()
    {
        // Loads the XAML content; named controls are null before this runs.
        InitializeComponent();
    }
}
