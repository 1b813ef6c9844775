using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValsaRo.Desktop.Views;

public partial class MappingView : UserControl
{
    /// <summary>
    /// Both templates build a new row for every item and ignore their arguments. Bindings resolve
    /// against the row's DataContext by name only, so items must expose IsIncluded, Name and
    /// RowsText (the table list), or Description and RemoveCommand (the global rules).
    /// </summary>
    internal static readonly FuncDataTemplate<object> SelectableTableTemplate =
        new((_, _) => BuildSelectableTableRow());

    internal static readonly FuncDataTemplate<object> RemovableItemTemplate =
        new((_, _) => BuildRemovableItemRow());

    private static Control BuildSelectableTableRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Height = 30
        };

        // MinWidth 0 lets the Auto column shrink to the box itself.
        var check = new CheckBox
        {
            MinWidth = 0,
            Margin = new Thickness(0, 0, 6, 0)
        };
        // IsChecked binds two-way by default, so ticking writes IsIncluded back to the item.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("IsIncluded"));
        grid.Children.Add(check);

        var name = new TextBlock();
        Grid.SetColumn(name, 1);
        name.Classes.Add("mono");
        name.Classes.Add("td");
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var rows = new TextBlock
        {
            FontSize = 11.5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(rows, 2);
        rows.Classes.Add("muted");
        rows.Bind(TextBlock.TextProperty, new Binding("RowsText"));
        grid.Children.Add(rows);

        return grid;
    }

    private static Control BuildRemovableItemRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Classes.Add("mono");
        text.Bind(TextBlock.TextProperty, new Binding("Description"));
        grid.Children.Add(text);

        var button = new Button();
        Grid.SetColumn(button, 1);
        button.Classes.Add("secondary");
        button.Classes.Add("small");
        button.Bind(Button.CommandProperty, new Binding("RemoveCommand"));

        var icon = new Path
        {
            Width = 12,
            Height = 12
        };
        icon.Classes.Add("icon");
        icon.Classes.Add("red");
        // The dynamic resource is looked up from the row's place in the tree and follows later
        // resource changes; if no "Icon.X" is found, the icon draws nothing.
        icon.Bind(Path.DataProperty, new DynamicResourceExtension("Icon.X"));
        button.Content = icon;
        grid.Children.Add(button);

        return grid;
    }
}
