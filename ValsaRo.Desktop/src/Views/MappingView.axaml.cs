using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using ValsaRo.Desktop.ViewModels;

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
        // Las filas se arman en código (MappingView.ListRows/.MappingRow); TrExtension no lee el proveedor.
        TableList.ItemTemplate = SelectableTableTemplate;
        ColumnList.ItemTemplate = new FuncDataTemplate<ColumnRowViewModel>((_, _) => BuildMappingRow(null!));
        RuleList.ItemTemplate = RemovableItemTemplate;
    }
}
