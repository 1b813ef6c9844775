/*
 * Builds engine buttons for a list of engine choices in code, along with the wrap-panel layout
 * that holds them. The data template calls CreateEngineButton once per item. Each fixed-size
 * button binds its style classes, tooltip, logo or icon, and name to the item it displays.
 * Clicking a button runs SelectEngineCommand from the DataContext of the nearest enclosing
 * ItemsControl, with the item itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using ValsaRo.Desktop.ViewModels;

namespace ValsaRo.Desktop.Views;

public partial class ConnectionsView : UserControl
{
    /// <summary>
    /// A new WrapPanel is created for each use, so buttons flow in rows and wrap when the width
    /// runs out.
    /// </summary>
    private static ITemplate<Panel?> CreateEnginePanelTemplate() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static IDataTemplate CreateEngineTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateEngineButton());

    private static Button CreateEngineButton()
    {
        var button = new Button();
        button.Classes.Add("engine");
        button.BindClass("selected", new Binding("IsSelected"), null);
        // The leading "!" negates the value, so "unavailable" is applied only while IsAvailable is
        // false.
        button.BindClass("unavailable", new Binding("!IsAvailable"), null);
        button.Width = 132;
        button.Height = 52;
        button.Margin = new Thickness(0, 0, 8, 8);
        button.Bind(ToolTip.TipProperty, new Binding("Tooltip"));
        // The command is on the list's view model, not on the item, so the binding walks up to the
        // ItemsControl and reads its DataContext.
        button.Bind(Button.CommandProperty, new Binding("DataContext.SelectEngineCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        // A path-less binding passes the whole item as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());

        var glass = new Border();
        glass.Classes.Add("glass");
        button.Content = glass;

        var layers = new Panel();
        glass.Child = layers;

        var gloss = new Border();
        gloss.Classes.Add("gloss");
        // Children added earlier to a Panel draw beneath later ones, so the gloss sits behind the
        // grid.
        layers.Children.Add(gloss);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("36,*"),
            Margin = new Thickness(7, 0, 6, 0)
        };
        layers.Children.Add(grid);

        var chip = new Border
        {
            Width = 28,
            Height = 28,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        chip.Classes.Add("chip");
        grid.Children.Add(chip);

        var chipContent = new Panel();
        chip.Child = chipContent;

        var logo = new Image
        {
            Width = 20,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        logo.Bind(Image.SourceProperty, new Binding("Logo"));
        // The logo binds to HasLogo and the icon to its negation, so only one of the two shows at
        // a time.
        logo.Bind(Visual.IsVisibleProperty, new Binding("HasLogo"));
        RenderOptions.SetBitmapInterpolationMode(logo, BitmapInterpolationMode.HighQuality);
        chipContent.Children.Add(logo);

        var icon = new Avalonia.Controls.Shapes.Path
        {
            StrokeThickness = 2,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        icon.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new Binding("Icon"));
        icon.Bind(Visual.IsVisibleProperty, new Binding("!HasLogo"));
        icon.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new Binding("IconBrush"));
        chipContent.Children.Add(icon);

        var name = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF1F2937),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        return button;
    }
}
