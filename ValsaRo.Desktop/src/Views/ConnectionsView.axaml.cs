/*
 * Builds a view in code that lets the user review two connection panels side by side and move on,
 * with no XAML involved. The constructor assembles the tree once. The builders return independent
 * subtrees, and all but the connections builder are static. Every changing value reaches the
 * controls through bindings on the inherited DataContext: footer text, error state, saved
 * connections, Source, Target, busy flag and the two commands. The one exception is the footer
 * title, which is read from the hosting Window. The view keeps no fields of its own, so whatever
 * is assigned as DataContext drives it completely.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using ValsaRo.Desktop.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValsaRo.Desktop.Views;

public partial class ConnectionsView : UserControl
{
    public ConnectionsView()
    {
        // Without this call Content stays null and the control shows nothing. The tree is built
        // only here, so later DataContext changes reach it through the bindings alone.
        InitializeLayout();
    }

    private void InitializeLayout()
    {
        // Registering the template on the view lets any descendant ContentControl holding a
        // ConnectionPanelViewModel, such as Source or Target, find it while walking up the tree.
        // The lambda ignores its item, so every card is built the same way and receives the item
        // only as its DataContext from the presenter.
        DataTemplates.Add(new FuncDataTemplate<ConnectionPanelViewModel>((_, _) => (Control)DetailTemplates.BuildConnectionCard(null!)));

        Content = new Grid
        {
            Children =
            {
                new DockPanel
                {
                    // Order matters here. DockPanel docks children in sequence, so the footer
                    // takes the bottom edge first, the status area stacks just above it, and the
                    // last child fills the remaining space because LastChildFill defaults to true.
                    // The overlay is added to the Grid after the DockPanel, so it draws over all
                    // three.
                    Children =
                    {
                        BuildFooter(),
                        BuildStatusArea(),
                        BuildConnectionsArea()
                    }
                },
                BuildLoadingOverlay()
            }
        };
    }

    /// <summary>
    /// Wraps TrExtension so a string can be attached with the same [!Property] indexer used for
    /// ordinary Binding objects elsewhere in the view.
    /// </summary>
    private static IBinding Tr(string text) => new TrExtension(text).ProvideValue(null!);

    private static Control BuildFooter() => new Border
    {
        Classes = { "footer" },
        [DockPanel.DockProperty] = Dock.Bottom,
        Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children =
            {
                new StackPanel
                {
                    // The "*,Auto" columns give the buttons exactly their natural width in column
                    // 1 and leave all remaining width to these two text lines.
                    VerticalAlignment = VerticalAlignment.Center,
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock
                        {
                            // Binds to the hosting Window's DataContext, not this view's, so the
                            // text stays empty until the view sits inside a Window. FooterText
                            // below comes from the view's own DataContext.
                            [!TextBlock.TextProperty] = new Binding("DataContext.CurrentPage.Title")
                            {
                                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                                {
                                    AncestorType = typeof(Window)
                                }
                            },
                            FontWeight = FontWeight.SemiBold
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            FontSize = 12.5,
                            [!TextBlock.TextProperty] = new Binding("FooterText")
                        }
                    }
                },
                new StackPanel
                {
                    [Grid.ColumnProperty] = 1,
                    Orientation = Orientation.Horizontal,
                    Spacing = 10,
                    Children =
                    {
                        new Button
                        {
                            // Button takes its enabled state from the bound command's CanExecute,
                            // so the view model decides when Cancel and Next can be pressed.
                            Classes = { "secondary" },
                            [!Button.CommandProperty] = new Binding("CancelCommand"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new Path
                                    {
                                        // DynamicResourceExtension resolves "Icon.X" from
                                        // resources up the tree and follows later changes to that
                                        // resource. If the key is absent, Data stays unset and no
                                        // icon is drawn.
                                        Classes = { "icon", "red" },
                                        [!Path.DataProperty] = new DynamicResourceExtension("Icon.X")
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = Tr("Cancelar")
                                    }
                                }
                            }
                        },
                        new Button
                        {
                            Classes = { "primary" },
                            [!Button.CommandProperty] = new Binding("NextCommand"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children =
                                {
                                    new TextBlock
                                    {
                                        // The arrow follows the text here, unlike Cancel's leading
                                        // icon, and the spacing is 8 instead of 6.
                                        [!TextBlock.TextProperty] = Tr("Siguiente: esquema y mapeo")
                                    },
                                    new Path
                                    {
                                        Classes = { "icon", "blue" },
                                        [!Path.DataProperty] = new DynamicResourceExtension("Icon.ArrowRight")
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    };

    /// <summary>
    /// Docked to the bottom but declared after the footer, so it sits directly above it. The
    /// 24-unit side margins line up with the scrolling content above.
    /// </summary>
    private static Control BuildStatusArea() => new StackPanel
    {
        [DockPanel.DockProperty] = Dock.Bottom,
        Margin = new Thickness(24, 0, 24, 8),
        Spacing = 8,
        Children =
        {
            new Border
            {
                // The Border collapses while HasError is false, so the status area then takes no
                // height and the connections area grows into that space.
                Classes = { "status", "error" },
                [!Visual.IsVisibleProperty] = new Binding("HasError"),
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("ErrorMessage")
                }
            }
        }
    };

    /// <summary>
    /// Disabling horizontal scrolling makes the ScrollViewer measure its content at the viewport
    /// width, so the Source and Target columns shrink with the window instead of scrolling
    /// sideways.
    /// </summary>
    private Control BuildConnectionsArea() => new ScrollViewer
    {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Content = new StackPanel
        {
            Margin = new Thickness(24, 12, 24, 24),
            Spacing = 16,
            Children =
            {
                new StackPanel
                {
                    // While HasSavedConnections is false, the heading and chip list take no space
                    // and the Source/Target grid moves to the top.
                    Spacing = 8,
                    [!Visual.IsVisibleProperty] = new Binding("HasSavedConnections"),
                    Children =
                    {
                        new TextBlock
                        {
                            // BuildProfilesPanel runs once per ItemsControl to supply its panel,
                            // and its result is cast to Panel. BuildProfileChip builds one chip
                            // per SavedConnectionItemViewModel, with the item again arriving only
                            // as DataContext.
                            Classes = { "label" },
                            [!TextBlock.TextProperty] = Tr("CONEXIONES GUARDADAS")
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("SavedConnections"),
                            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildProfilesPanel()),
                            ItemTemplate = new FuncDataTemplate<SavedConnectionItemViewModel>((_, _) => BuildProfileChip(null!))
                        }
                    }
                },
                new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                    Children =
                    {
                        new ContentControl
                        {
                            // Columns 0 and 2 are both "*", so Source and Target always get equal
                            // widths. The middle Auto column takes the 40-unit circle plus 12
                            // units of margin on each side, 64 in total. For a 1000-wide viewport,
                            // the 24-unit margins leave 952, and subtracting 64 leaves 888, so
                            // each panel is 444 wide.
                            [!ContentControl.ContentProperty] = new Binding("Source")
                        },
                        new Border
                        {
                            [Grid.ColumnProperty] = 1,
                            Width = 40,
                            Height = 40,
                            CornerRadius = new CornerRadius(20),
                            Margin = new Thickness(12, 0, 12, 0),
                            [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.InfoBack"),
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Child = new Path
                            {
                                Classes = { "icon", "accent" },
                                Width = 18,
                                Height = 18,
                                HorizontalAlignment = HorizontalAlignment.Center,
                                [!Path.DataProperty] = new DynamicResourceExtension("Icon.ArrowRight")
                            }
                        },
                        new ContentControl
                        {
                            [Grid.ColumnProperty] = 2,
                            [!ContentControl.ContentProperty] = new Binding("Target")
                        }
                    }
                }
            }
        }
    };

    /// <summary>
    /// Shown only while IsBusy is true. Its background border is hit-testable, so it takes
    /// pointer input meant for the footer buttons and connection panels under it.
    /// </summary>
    private static Control BuildLoadingOverlay() => new Panel
    {
        [!Visual.IsVisibleProperty] = new Binding("IsBusy"),
        Children =
        {
            new Border
            {
                // This backdrop fills the whole Grid at 75% opacity, so the content beneath stays
                // faintly visible while IsBusy is true.
                [!Border.BackgroundProperty] = new DynamicResourceExtension("Brush.Background"),
                Opacity = 0.75
            },
            new Border
            {
                Classes = { "card" },
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(32, 26, 32, 26),
                MinWidth = 320,
                Child = new StackPanel
                {
                    Spacing = 14,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Children =
                    {
                        new Panel
                        {
                            // The Ellipse and both Arcs have no size, stroke or angles set here,
                            // so the loader's appearance depends entirely on styles matching the
                            // "loader", "top" and "bottom" classes.
                            Classes = { "loader" },
                            HorizontalAlignment = HorizontalAlignment.Center,
                            Children =
                            {
                                new Ellipse(),
                                new Arc { Classes = { "top" } },
                                new Arc { Classes = { "bottom" } }
                            }
                        },
                        new TextBlock
                        {
                            [!TextBlock.TextProperty] = Tr("Leyendo el esquema de origen…"),
                            FontWeight = FontWeight.SemiBold,
                            FontSize = 15,
                            HorizontalAlignment = HorizontalAlignment.Center
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            FontSize = 12.5,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            TextAlignment = TextAlignment.Center,
                            TextWrapping = TextWrapping.Wrap,
                            MaxWidth = 300,
                            [!TextBlock.TextProperty] = Tr("Tablas, columnas, llaves e índices. En bases grandes puede tardar un poco.")
                        }
                    }
                }
            }
        }
    };

    // TrExtension, which the pieces built from DetailTemplates and the chips use, doesn't read its
    // service provider, so those pieces are given null. An option shows its translated Text.
    private static Control BuildOptionItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding("Text") };
}
