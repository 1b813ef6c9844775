/*
 * Builds, in code, the visual row for one mapping entry: a bordered six-column grid whose cells
 * bind by property name to the DataContext the returned Border inherits. Read-only cells show the
 * source name and type. Editable cells hold the target name, type and size. A badge and a notes
 * cell show status. The serviceProvider is used only to resolve the size box's watermark.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
#nullable disable
namespace ValsaRo.Desktop.Views;

public partial class MappingView : UserControl
{
    /// <summary>
    /// Each call returns a new control tree, so rows share no controls or state.
    /// </summary>
    private static Control BuildMappingRow(IServiceProvider serviceProvider)
    {
        var row = new Border();
        row.Classes.Add("rowline");

        // Columns 0–2 and 5 split the leftover width in the ratio 1.2:1:1.3:1, and columns 3 and 4
        // are fixed at 214 and 104 pixels. At 760 pixels wide, that leaves 442 for the star
        // columns, so column 0 gets about 118.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("1.2*,*,1.3*,214,104,*"),
            MinHeight = 40,
            MinWidth = 760
        };
        row.Child = grid;

        // With no Grid.SetColumn call, this cell stays in column 0.
        var sourceName = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
        sourceName.Classes.Add("mono");
        sourceName.Classes.Add("td");
        sourceName.Bind(TextBlock.TextProperty, new Binding("SourceName"));
        sourceName.Bind(ToolTip.TipProperty, new Binding("SourceName"));
        grid.Children.Add(sourceName);

        var sourceType = new TextBlock { Margin = new Thickness(0, 0, 8, 0) };
        Grid.SetColumn(sourceType, 1);
        sourceType.Classes.Add("mono");
        sourceType.Classes.Add("td");
        sourceType.Classes.Add("muted");
        sourceType.Bind(TextBlock.TextProperty, new Binding("SourceType"));
        sourceType.Bind(ToolTip.TipProperty, new Binding("SourceType"));
        grid.Children.Add(sourceType);

        var targetName = new TextBox
        {
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(targetName, 2);
        targetName.Classes.Add("mono");
        targetName.Bind(TextBox.TextProperty, new Binding("TargetName"));
        grid.Children.Add(targetName);

        var typePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(typePanel, 3);
        // Shows the same TargetNative tooltip as the notes column.
        typePanel.Bind(ToolTip.TipProperty, new Binding("TargetNative"));
        grid.Children.Add(typePanel);

        // The 214-pixel column holds this 140-pixel box, 4 pixels of spacing and the 60-pixel size
        // box, 204 pixels in all.
        var targetType = new ComboBox { Width = 140 };
        targetType.Bind(ComboBox.ItemsSourceProperty, new Binding("TypeOptions"));
        targetType.Bind(ComboBox.SelectedItemProperty, new Binding("TargetType"));
        typePanel.Children.Add(targetType);

        var targetSize = new TextBox { Width = 60 };
        targetSize.Classes.Add("mono");
        // The watermark is the value a TrExtension for "tam." provides with the passed
        // serviceProvider, not a binding to the row's data.
        targetSize.Bind(TextBox.WatermarkProperty, new TrExtension("tam.").ProvideValue(serviceProvider));
        targetSize.Bind(TextBox.TextProperty, new Binding("SizeText"));
        typePanel.Children.Add(targetSize);

        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(badge, 4);
        badge.Classes.Add("badge");
        // The badge gets both classes when IsDirect and IsReview are both true, and only "badge"
        // when neither is.
        badge.BindClass("ok", new Binding("IsDirect"), null);
        badge.BindClass("warn", new Binding("IsReview"), null);
        grid.Children.Add(badge);

        var status = new TextBlock();
        status.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        badge.Child = status;

        var notes = new TextBlock { FontSize = 12 };
        Grid.SetColumn(notes, 5);
        notes.Classes.Add("td");
        notes.Classes.Add("muted");
        notes.Bind(TextBlock.TextProperty, new Binding("RuleText"));
        notes.Bind(ToolTip.TipProperty, new Binding("TargetNative"));
        grid.Children.Add(notes);

        return row;
    }
}
