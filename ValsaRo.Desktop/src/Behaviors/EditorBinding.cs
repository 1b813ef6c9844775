using System;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using Avalonia;

namespace ValsaRo.Desktop.Behaviors;

/// <summary>
/// Expone <c>Text</c> y <c>Syntax</c> (nombre de la definición en <see cref="HighlightingManager"/>)
/// como propiedades enlazables sobre <see cref="TextEditor"/>, que como control de Avalonia no
/// trae propiedades de esa clase bindeables desde XAML.
/// </summary>
public sealed class EditorBinding
{
    public static readonly AttachedProperty<string> TextProperty =
        AvaloniaProperty.RegisterAttached<EditorBinding, TextEditor, string>("Text");

    public static readonly AttachedProperty<string> SyntaxProperty =
        AvaloniaProperty.RegisterAttached<EditorBinding, TextEditor, string>("Syntax");

    /// <summary>
    /// Runs once per type, so these handlers apply to every TextEditor that sets either property.
    /// </summary>
    static EditorBinding()
    {
        TextProperty.Changed.AddClassHandler<TextEditor, string>((editor, e) =>
        {
            // A null binding value clears the editor. Assigning only on an ordinal difference
            // keeps matching text from being written back into the editor.
            var value = e.NewValue.GetValueOrDefault() ?? string.Empty;
            if (!string.Equals(editor.Text, value, StringComparison.Ordinal))
                editor.Text = value;
        });

        SyntaxProperty.Changed.AddClassHandler<TextEditor, string>((editor, e) =>
        {
            var name = e.NewValue.GetValueOrDefault();
            // A null or empty name turns colouring off. A name unknown to HighlightingManager also
            // leaves the editor without colouring.
            editor.SyntaxHighlighting = string.IsNullOrEmpty(name) ? null : HighlightingManager.Instance.GetDefinition(name);
        });
    }

    private EditorBinding() { }

    public static string GetText(TextEditor editor) => editor.GetValue(TextProperty);
    public static void SetText(TextEditor editor, string value) => editor.SetValue(TextProperty, value);
    public static string GetSyntax(TextEditor editor) => editor.GetValue(SyntaxProperty);
    public static void SetSyntax(TextEditor editor, string value) => editor.SetValue(SyntaxProperty, value);
}
