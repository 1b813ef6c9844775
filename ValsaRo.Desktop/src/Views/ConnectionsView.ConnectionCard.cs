/*
 * Builds the detail card for the selected connection as an Avalonia control tree in code rather
 * than markup, and binds its parts by property name to whatever DataContext the card inherits. The
 * card shows a title and an engine picker. When HasEngine is true it also shows the field editors,
 * the connection string, the schema-only option, status and test-result boxes and the Test and
 * Save buttons; otherwise the "!HasEngine" binding shows a hint instead. Repeated parts come from
 * the sibling builders BuildProfilesPanel, CreateEngineButton and BuildFieldEditor through item
 * templates, and the style classes set here drive the look. The services provider is used only for
 * the TrExtension calls.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using Dravonix.Licencias.Cliente;
using ValsaRo.Desktop.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace ValsaRo.Desktop.Views;

/// <summary>
/// Detail panel for the selected connection.
/// </summary>
public partial class ConnectionsView : UserControl
{
    private partial class DetailTemplates
    {
        /// <summary>
        /// Returns the root Border typed as object. Each binding path is a string resolved at
        /// runtime, so renaming a view-model property breaks that binding without a compile error.
        /// </summary>
        public static object BuildConnectionCard(IServiceProvider services)
        {
            // The status and test-result boxes are built ahead of the tree because BindClass is a
            // method call and cannot go in an object initializer. This box is visible only when
            // StatusMessage is neither null nor empty, so an empty string hides it exactly like
            // null.
            var statusBorder = new Border
            {
                Classes = { "status" },
                [!Visual.IsVisibleProperty] = new Binding("StatusMessage") { Converter = StringConverters.IsNotNullOrEmpty },
                Child = new TextBlock
                {
                    [!TextBlock.TextProperty] = new Binding("StatusMessage"),
                    FontSize = 12.5
                }
            };
            // Adds the "error" class while IsStatusError is true and removes it when false, so one
            // box serves both normal and error messages.
            statusBorder.BindClass("error", new Binding("IsStatusError"), null);

            // Shown when HasTestResult is true. The copy button inside has its own visibility
            // binding to HasDiagnostic, so a result without a diagnostic shows only the message.
            var testResultBorder = new Border
            {
                Classes = { "status" },
                [!Visual.IsVisibleProperty] = new Binding("HasTestResult"),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock
                        {
                            // Wrapping keeps a long result message from widening the card.
                            [!TextBlock.TextProperty] = new Binding("TestResultMessage"),
                            TextWrapping = TextWrapping.Wrap
                        },
                        new Button
                        {
                            Classes = { "secondary", "small" },
                            HorizontalAlignment = HorizontalAlignment.Left,
                            [!Button.CommandProperty] = new Binding("CopyDiagnosticCommand"),
                            [!Visual.IsVisibleProperty] = new Binding("HasDiagnostic"),
                            Content = new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 6,
                                Children =
                                {
                                    new Path
                                    {
                                        // The geometry comes through a dynamic resource, so it is
                                        // looked up in the resource tree at runtime and follows
                                        // any change to "Icon.Copy", such as a theme switch.
                                        // Unlike the larger button icons below, this one has an
                                        // explicit 14 px size.
                                        Classes = { "icon", "purple" },
                                        Width = 14,
                                        Height = 14,
                                        [!Path.DataProperty] = new DynamicResourceExtension("Icon.Copy")
                                    },
                                    new TextBlock
                                    {
                                        [!TextBlock.TextProperty] = new Binding("CopyDiagnosticLabel")
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "mono" },
                                        [!TextBlock.TextProperty] = new Binding("Diagnostic")
                                    }
                                }
                            }
                        }
                    }
                }
            };
            // The two classes are bound separately. When TestSucceeded and TestFailed are both
            // false, the box keeps only the plain "status" styling.
            testResultBorder.BindClass("success", new Binding("TestSucceeded"), null);
            // Driven by TestFailed rather than by negating TestSucceeded, so the view model
            // decides when the error look applies.
            testResultBorder.BindClass("error", new Binding("TestFailed"), null);

            // Root card. After the title, the engines ItemsControl uses BuildProfilesPanel as its
            // layout panel and makes one CreateEngineButton per EngineOptionViewModel. The
            // template lambda ignores its arguments, so each button binds through the item it
            // receives as DataContext.
            return new Border
            {
                Classes = { "card" },
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children =
                    {
                        new TextBlock
                        {
                            // The "h2" class gives the title its heading style; its text comes
                            // from Title on the DataContext.
                            Classes = { "h2" },
                            [!TextBlock.TextProperty] = new Binding("Title")
                        },
                        new ItemsControl
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Engines"),
                            ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildProfilesPanel()),
                            ItemTemplate = new FuncDataTemplate<EngineOptionViewModel>((_, _) => (Control)CreateEngineButton())
                        },
                        new StackPanel
                        {
                            Spacing = 10,
                            [!Visual.IsVisibleProperty] = new Binding("HasEngine"),
                            Children =
                            {
                                new ItemsControl
                                {
                                    // Each FieldViewModel in Fields gets a fresh editor from
                                    // BuildFieldEditor. As with the engine buttons, the template
                                    // ignores the item argument and relies on DataContext, and
                                    // only items of that type match this template.
                                    [!ItemsControl.ItemsSourceProperty] = new Binding("Fields"),
                                    ItemTemplate = new FuncDataTemplate<FieldViewModel>((_, _) => (Control)BuildFieldEditor())
                                },
                                new StackPanel
                                {
                                    Spacing = 4,
                                    Children =
                                    {
                                        new TextBlock
                                        {
                                            // The label text comes from ConnectionStringLabel. The
                                            // TextBox below uses Avalonia's default two-way
                                            // binding for Text, so typing writes straight back to
                                            // ConnectionString.
                                            Classes = { "label" },
                                            [!TextBlock.TextProperty] = new Binding("ConnectionStringLabel")
                                        },
                                        new TextBox
                                        {
                                            Classes = { "mono" },
                                            [!TextBox.TextProperty] = new Binding("ConnectionString")
                                        }
                                    }
                                },
                                new StackPanel
                                {
                                    Spacing = 2,
                                    [!Visual.IsVisibleProperty] = new Binding("SupportsSchemaOnly"),
                                    Children =
                                    {
                                        new CheckBox
                                        {
                                            // The enclosing panel appears only when
                                            // SupportsSchemaOnly is true. The label is whatever
                                            // TrExtension.ProvideValue returns for the literal,
                                            // and IsChecked writes back to SchemaOnly through the
                                            // default two-way binding. The 28 px left margin on
                                            // the note below lines it up under the checkbox text.
                                            [!ContentControl.ContentProperty] = new TrExtension("No copiar datos (solo crear la estructura)").ProvideValue(services),
                                            [!CheckBox.IsCheckedProperty] = new Binding("SchemaOnly")
                                        },
                                        new TextBlock
                                        {
                                            Classes = { "muted" },
                                            FontSize = 12,
                                            TextWrapping = TextWrapping.Wrap,
                                            Margin = new Thickness(28, 0, 0, 0),
                                            [!TextBlock.TextProperty] = new TrExtension("Crea en el destino las tablas seleccionadas con sus llaves e índices, vacías.").ProvideValue(services)
                                        }
                                    }
                                },
                                statusBorder,
                                new Border
                                {
                                    Classes = { "status" },
                                    // Nothing in the app produces a connection suggestion
                                    // (ConnectionPanelViewModel has none), so the box stays hidden.
                                    IsVisible = false,
                                    Child = new StackPanel
                                    {
                                        Spacing = 8,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                // Same layout as the test-result box: wrapped text
                                                // and a small left-aligned button, here bound to
                                                // SuggestionText and ApplySuggestionCommand.
                                                [!TextBlock.TextProperty] = new Binding("SuggestionText"),
                                                TextWrapping = TextWrapping.Wrap
                                            },
                                            new Button
                                            {
                                                Classes = { "secondary", "small" },
                                                HorizontalAlignment = HorizontalAlignment.Left,
                                                [!Button.CommandProperty] = new Binding("ApplySuggestionCommand"),
                                                Content = new StackPanel
                                                {
                                                    Orientation = Orientation.Horizontal,
                                                    Spacing = 6,
                                                    Children =
                                                    {
                                                        new Path
                                                        {
                                                            // The arrow icon uses the "blue" class and the same
                                                            // 14 px size as the copy icon.
                                                            Classes = { "icon", "blue" },
                                                            Width = 14,
                                                            Height = 14,
                                                            [!Path.DataProperty] = new DynamicResourceExtension("Icon.ArrowRight")
                                                        },
                                                        new TextBlock
                                                        {
                                                            [!TextBlock.TextProperty] = new Binding("SuggestionActionText")
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                },
                                testResultBorder,
                                new StackPanel
                                {
                                    Orientation = Orientation.Horizontal,
                                    Spacing = 10,
                                    Children =
                                    {
                                        new Button
                                        {
                                            // The command binding also controls whether the button
                                            // is enabled, because an Avalonia Button disables
                                            // itself while the command's CanExecute returns false.
                                            // The button content is an icon followed by the text
                                            // from TrExtension.
                                            Classes = { "primary" },
                                            [!Button.CommandProperty] = new Binding("TestConnectionCommand"),
                                            Content = new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 8,
                                                Children =
                                                {
                                                    new Path
                                                    {
                                                        // No Width or Height is set here, so this icon's
                                                        // size comes from the "icon" style or the geometry,
                                                        // not the 14 px used by the small buttons.
                                                        Classes = { "icon", "purple" },
                                                        [!Path.DataProperty] = new DynamicResourceExtension("Icon.Plug")
                                                    },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new TrExtension("Probar conexión").ProvideValue(services)
                                                    }
                                                }
                                            }
                                        },
                                        new Button
                                        {
                                            Classes = { "secondary" },
                                            [!Button.CommandProperty] = new Binding("SaveConnectionCommand"),
                                            Content = new StackPanel
                                            {
                                                Orientation = Orientation.Horizontal,
                                                Spacing = 8,
                                                Children =
                                                {
                                                    new Path
                                                    {
                                                        // Save button icon. The button is bound to
                                                        // SaveConnectionCommand and uses the "secondary"
                                                        // class, which sets it apart from the primary test
                                                        // button beside it.
                                                        Classes = { "icon", "blue" },
                                                        [!Path.DataProperty] = new DynamicResourceExtension("Icon.Save")
                                                    },
                                                    new TextBlock
                                                    {
                                                        [!TextBlock.TextProperty] = new TrExtension("Guardar conexión").ProvideValue(services)
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            [!TextBlock.TextProperty] = new Binding("SelectEngineHint"),
                            TextWrapping = TextWrapping.Wrap,
                            [!Visual.IsVisibleProperty] = new Binding("!HasEngine")
                        }
                    }
                }
            };
        }
    }
}
