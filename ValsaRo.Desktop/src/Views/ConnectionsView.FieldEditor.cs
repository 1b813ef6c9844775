/*
 * Adds file and folder pickers to the connections view and builds, in code, the template that
 * edits one connection field. The three picker methods ask the storage provider of the view's
 * TopLevel for a choice and turn it into a local path, giving null when there is no TopLevel, the
 * user cancels or no local path exists. BuildFieldEditor stacks a label, one editor per field
 * kind, a row of path buttons and a help line. Each part binds by property name to the field's
 * DataContext and is shown or hidden by a flag there.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using ValsaRo.Desktop.ViewModels;

namespace ValsaRo.Desktop.Views;

/// <summary>Code-behind: este diálogo necesita el <see cref="TopLevel"/> para los pickers de archivo.</summary>
public partial class ConnectionsView : UserControl
{
    /// <summary>
    /// Returns null before the window exists, on cancel (empty list) or when the chosen item has no
    /// local path; the "*.*" filter lets any file be picked.
    /// </summary>
    private async Task<string?> PickFileAsync(string title)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title, AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("Archivos") { Patterns = new[] { "*.*" } } },
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    /// <summary>Crear un archivo nuevo para el destino (selector de guardar).</summary>
    private async Task<string?> CreateFileAsync(string defaultName)
    {
        // SaveFilePickerAsync yields null on cancel, so the null-conditional below covers cancel
        // as well as a missing local path.
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            { Title = "Archivo nuevo", SuggestedFileName = defaultName });
        return file?.TryGetLocalPath();
    }

    /// <summary>Elegir una carpeta para el destino.</summary>
    private async Task<string?> PickFolderAsync()
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;
        var folders = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            { Title = "Elegir carpeta", AllowMultiple = false });
        // Any exception while resolving the local path is treated like a cancel and returns null.
        try { return folders.Count > 0 ? folders[0].TryGetLocalPath() : null; }
        catch { return null; }   // no se pudo resolver la ruta local → cancelar
    }

    /// <summary>Plantilla de un campo de conexión: etiqueta, editor según el tipo y ayuda.</summary>
    private static Control BuildFieldEditor()
    {
        // The bottom margin of 10 separates one field's block from the next.
        var panel = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 10) };

        // The label is hidden whenever ShowLabel is false, independent of which editor is visible.
        var label = new TextBlock();
        label.Classes.Add("label");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(Visual.IsVisibleProperty, new Binding("ShowLabel"));
        panel.Children.Add(label);

        // The plain text box and the password box below bind the same Value, so either one reads
        // and writes the same field value.
        var text = new TextBox();
        text.Bind(TextBox.TextProperty, new Binding("Value"));
        text.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
        panel.Children.Add(text);

        var pickers = new WrapPanel();
        // This row needs IsPath, and each button inside also needs CanPickFile or CanPickFolder,
        // so a button shows only when both hold.
        pickers.Bind(Visual.IsVisibleProperty, new Binding("IsPath"));
        pickers.Children.Add(PickerButton("PickFileCommand", "CanPickFile", "blue", "Icon.Search", "Buscar archivo…"));
        // Shares CanPickFile with the search button, so both file buttons appear or hide together;
        // this one only names a target.
        var newFile = PickerButton("NewFileCommand", "CanPickFile", "teal", "Icon.FilePlus", "Archivo nuevo…");
        newFile.Bind(ToolTip.TipProperty, Tr("Para un destino que todavía no existe."));
        pickers.Children.Add(newFile);
        pickers.Children.Add(PickerButton("PickFolderCommand", "CanPickFolder", "amber", "Icon.Folder", "Elegir carpeta…"));
        panel.Children.Add(pickers);

        var password = new TextBox();
        password.Bind(TextBox.TextProperty, new Binding("Value"));
        password.Bind(Visual.IsVisibleProperty, new Binding("IsPassword"));
        // Masks every typed character with a bullet while Value keeps the real text.
        password.PasswordChar = '•';
        panel.Children.Add(password);

        var options = new ComboBox();
        options.Bind(ComboBox.ItemsSourceProperty, new Binding("OptionItems"));
        options.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedOption"));
        options.Bind(Visual.IsVisibleProperty, new Binding("IsSelect"));
        options.HorizontalAlignment = HorizontalAlignment.Stretch;
        // Each option's visual comes from BuildOptionItem; the template ignores both the item and
        // name-scope arguments.
        options.ItemTemplate = new FuncDataTemplate<OptionItemViewModel>((_, _) => BuildOptionItem());
        panel.Children.Add(options);

        var flag = new CheckBox();
        flag.Bind(CheckBox.IsCheckedProperty, new Binding("IsChecked"));
        // The checkbox shows Label as its own content next to the box.
        flag.Bind(ContentControl.ContentProperty, new Binding("Label"));
        flag.Bind(Visual.IsVisibleProperty, new Binding("IsBoolean"));
        panel.Children.Add(flag);

        // Help text is smaller, muted and wrapped, and hidden when HasHelp is false.
        var help = new TextBlock { FontSize = 11.5 };
        help.Classes.Add("muted");
        help.Bind(TextBlock.TextProperty, new Binding("Help"));
        help.Bind(Visual.IsVisibleProperty, new Binding("HasHelp"));
        help.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(help);

        return panel;
    }

    /// <summary>Botón pequeño con icono y texto traducido para los selectores de ruta.</summary>
    private static Button PickerButton(string command, string visible, string color, string icon, string text)
    {
        // command and visible are binding paths resolved on the field's DataContext, not values;
        // the button stays hidden unless that flag holds.
        var button = new Button { Margin = new Thickness(0, 2, 6, 0) };
        button.Classes.Add("secondary");
        button.Classes.Add("small");
        button.Bind(Button.CommandProperty, new Binding(command));
        button.Bind(Visual.IsVisibleProperty, new Binding(visible));

        var glyph = new Avalonia.Controls.Shapes.Path { Width = 14, Height = 14 };
        glyph.Classes.Add("icon");
        glyph.Classes.Add(color);
        // The icon key is looked up as a dynamic resource, so the glyph follows changes to that
        // resource.
        glyph.Bind(Avalonia.Controls.Shapes.Path.DataProperty, new DynamicResourceExtension(icon));

        var caption = new TextBlock();
        // The caption binds to the translated form of the text rather than the literal string.
        caption.Bind(TextBlock.TextProperty, Tr(text));

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        content.Children.Add(glyph);
        content.Children.Add(caption);
        button.Content = content;
        return button;
    }
}
