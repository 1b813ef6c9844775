/*
 * Builds in code the controls that show saved connection profiles: an empty wrap panel to hold
 * them, a plain name label, and a pill-shaped chip button. The label and chip both bind to Name on
 * their data context. The chip's flyout items bind to commands by path. Icons are vector paths
 * that take their geometry from resources by key and their color from style classes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using ValsaRo.Desktop.ViewModels;
using ValsaRo.Desktop.Services;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValsaRo.Desktop.Views;

public partial class ConnectionsView : UserControl
{
    private static Control BuildProfileNameItem()
    {
        // The binding reads Name from whatever data context the TextBlock ends up with; nothing
        // here sets that context.
        return new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") };
    }

    private static Control BuildProfilesPanel()
    {
        return new WrapPanel();
    }

    private static Control BuildProfileChip(IServiceProvider serviceProvider)
    {
        // A radius of 999 exceeds half the height of any small button, so both ends render fully
        // round.
        var button = new Button
        {
            Margin = new Thickness(0, 0, 8, 8),
            CornerRadius = new CornerRadius(999)
        };
        button.Classes.Add("secondary");
        button.Classes.Add("small");

        var flyout = new MenuFlyout();
        flyout.Items.Add(CreateMenuItem(serviceProvider, "Usar como origen", "UseAsSourceCommand", "blue", "Icon.Source"));
        flyout.Items.Add(CreateMenuItem(serviceProvider, "Usar como destino", "UseAsTargetCommand", "green", "Icon.Target"));
        flyout.Items.Add(new Separator());
        flyout.Items.Add(CreateMenuItem(serviceProvider, "Eliminar", "DeleteCommand", "red", "Icon.Trash"));
        button.Flyout = flyout;

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        content.Children.Add(CreateIcon("blue", "Icon.Database"));
        content.Children.Add(new TextBlock { [!TextBlock.TextProperty] = new Binding("Name") });
        button.Content = content;

        return button;
    }

    private static MenuItem CreateMenuItem(IServiceProvider serviceProvider, string header, string commandPath, string iconColor, string iconKey)
    {
        var item = new MenuItem
        {
            [!MenuItem.HeaderProperty] = new TrExtension(header).ProvideValue(serviceProvider),
            [!MenuItem.CommandProperty] = new Binding(commandPath),
            Icon = CreateIcon(iconColor, iconKey)
        };
        return item;
    }

    private static Path CreateIcon(string color, string resourceKey)
    {
        var icon = new Path
        {
            Width = 14,
            Height = 14,
            [!Path.DataProperty] = new DynamicResourceExtension(resourceKey)
        };
        icon.Classes.Add("icon");
        // The color argument becomes a style class name such as "blue", not a brush.
        icon.Classes.Add(color);
        return icon;
    }
}
