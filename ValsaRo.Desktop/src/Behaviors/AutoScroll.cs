using Avalonia;
using Avalonia.Controls;

namespace ValsaRo.Desktop.Behaviors;

/// <summary>
/// Mantiene un <see cref="ScrollViewer"/> anclado al final cuando su contenido crece — para los
/// registros en vivo. Declarativo: solo se consulta una propiedad adjunta; el comportamiento no
/// necesita interacción con el código detrás.
/// </summary>
public sealed class AutoScroll
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<AutoScroll, ScrollViewer, bool>("IsEnabled", false);

    static AutoScroll()
    {
        IsEnabledProperty.Changed.AddClassHandler<ScrollViewer, bool>((viewer, e) =>
        {
            // Changed is raised only when the value actually changes. Setting true twice therefore
            // does not subscribe twice, and setting false detaches the handler so the viewer stops
            // following new content.
            if (e.NewValue.GetValueOrDefault())
                viewer.PropertyChanged += OnViewerPropertyChanged;
            else
                viewer.PropertyChanged -= OnViewerPropertyChanged;
        });
    }

    private AutoScroll() { }

    public static bool GetIsEnabled(ScrollViewer viewer) => viewer.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(ScrollViewer viewer, bool value) => viewer.SetValue(IsEnabledProperty, value);

    // Cada crecimiento del contenido cambia el Extent del ScrollViewer; entonces se recoloca al final.
    private static void OnViewerPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Any change of Extent, growing or shrinking, moves the view to the end, even when the
        // user had scrolled up.
        if (sender is ScrollViewer viewer && e.Property == ScrollViewer.ExtentProperty)
            viewer.ScrollToEnd();
    }
}
