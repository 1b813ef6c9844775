using CommunityToolkit.Mvvm.ComponentModel;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Base for the wizard steps.
/// </summary>
public abstract class StepViewModel : LocalizedObject
{
    public abstract int Number { get; }
    public abstract string Title { get; }
    public abstract string Subtitle { get; }
}

/// <summary>
/// One badge in the wizard's stepper.
/// </summary>
public sealed partial class StepItemViewModel : LocalizedObject
{
    private readonly string _title;

    public StepItemViewModel(int number, string title)
    {
        this._title = title;
        Number = number;
    }

    public int Number { get; }
    public string Title => L.T(_title);
    /// <summary>
    /// Invariant culture keeps the badge digits the same whatever the UI language.
    /// </summary>
    public string NumberText => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// ShowNumber is derived from this flag, so bindings to it must be notified too.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNumber))]
    private bool _isCompleted;

    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>Shows the number until the step is completed.</summary>
    public bool ShowNumber => !IsCompleted;
}
