using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Abstractions;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

public sealed partial class FieldViewModel : LocalizedObject
{
    private readonly Action _changed;
    private readonly IPathPicker? _paths;
    /// <summary>
    /// Built on the first read and then reused, so SelectedOption hands back instances that are in
    /// the bound list.
    /// </summary>
    private IReadOnlyList<OptionItemViewModel>? _optionItems;

    /// <summary>
    /// When paths is null, the picker buttons are hidden and the picker commands do nothing.
    /// </summary>
    public FieldViewModel(ConnectionField definition, Action changed, IPathPicker? paths = null)
    {
        _changed = changed;
        _paths = paths;
        Field = definition;
        // Setting the backing field skips OnValueChanged, so building the field doesn't notify the
        // owner.
        _value = definition.DefaultValue;
    }

    public ConnectionField Field { get; }
    public string Key => Field.Key;
    public string Label => Field.Required ? L.T(Field.Label) + " *" : L.T(Field.Label);
    public bool IsText => Field.Kind is ConnectionFieldKind.Text or ConnectionFieldKind.Number or ConnectionFieldKind.FilePath;
    public bool IsPassword => Field.Kind == ConnectionFieldKind.Password;
    public bool IsSelect => Field.Kind == ConnectionFieldKind.Select;
    public bool IsBoolean => Field.Kind == ConnectionFieldKind.Boolean;
    public bool ShowLabel => !IsBoolean;
    public IReadOnlyList<string> Options => Field.Options ?? Array.Empty<string>();

    // Una opción con su texto traducido, para pintarla. Es lo que bindea el
    // desplegable, no la cadena cruda: su Value es la misma de siempre, así
    // que lo que se guarda no cambia de traducción en traducción.
    public IReadOnlyList<OptionItemViewModel> OptionItems => _optionItems ??=
        Options.Select((value, i) => new OptionItemViewModel(
                value,
                Field.OptionLabels is { } labels && i < labels.Count ? labels[i] : value))
            .ToList();

    // La opción en curso. El desplegable liga ahí y no a `Value`: si ligara
    // directamente, la traducción no le llegaría y se pintaría el valor en
    // crudo, que es justo lo que no queremos. Necesita setter, o el
    // desplegable se queda de solo lectura y no hay quien lo mueva.
    public OptionItemViewModel? SelectedOption
    {
        // The match ignores case, so a stored value in any casing still selects its option. It is
        // null when no option matches, and the dropdown then shows nothing.
        get => OptionItems.FirstOrDefault(o => string.Equals(o.Value, Value, StringComparison.OrdinalIgnoreCase));
        set
        {
            // A null is ignored, so clearing the selection never wipes the stored value.
            if (value is not null)
            {
                Value = value.Value;
            }
        }
    }

    public string? Help => Field.Help is { } h ? L.T(h) : null;
    public bool HasHelp => !string.IsNullOrEmpty(Field.Help);

    public bool IsChecked
    {
        // "true" in any casing checks the box; anything else, including null, leaves it unchecked.
        // Writing always stores lowercase.
        get => string.Equals(Value, "true", StringComparison.OrdinalIgnoreCase);
        set => Value = value ? "true" : "false";
    }

    // Caminos. Solo se ofrecen los diálogos cuando hay quien los abra.
    public bool IsPath => Field.Kind == ConnectionFieldKind.FilePath && _paths is not null;
    public bool CanPickFile => IsPath && PathFilter.Parse(Field.FileFilter).AllowsFile;
    public bool CanPickFolder => IsPath && PathFilter.Parse(Field.FileFilter).AllowsFolder;

    [RelayCommand]
    private async Task PickFileAsync()
    {
        if (_paths is null)
        {
            return;
        }
        var filter = PathFilter.Parse(Field.FileFilter);
        var picked = await _paths.PickFileAsync(Field.Label, filter.Description, filter.Patterns);
        if (picked is not null)
        {
            Value = picked;
        }
    }

    [RelayCommand]
    private async Task NewFileAsync()
    {
        var filter = PathFilter.Parse(Field.FileFilter);
        // With no pattern there is no extension for the new file, so the command does nothing.
        if (_paths is null || filter.Patterns.Count == 0)
        {
            return;
        }
        // Only the first pattern counts: "*.accdb" becomes "accdb".
        var patterns = filter.Patterns[0].TrimStart('*', '.');
        var picked = await _paths.PickNewFileAsync(Field.Label, filter.Description, patterns);
        if (picked is not null)
        {
            Value = picked;
        }
    }

    [RelayCommand]
    private async Task PickFolderAsync()
    {
        if (_paths is null)
        {
            return;
        }
        var picked = await _paths.PickFolderAsync(Field.Label);
        if (picked is not null)
        {
            Value = picked;
        }
    }

    // Al cambiar avisa a su dueño, que recalcula lo que falta del formulario.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsChecked), nameof(SelectedOption))]
    private string? _value;

    /// <summary>
    /// This fires on every change, including those from the pickers, the checkbox and the dropdown.
    /// </summary>
    partial void OnValueChanged(string? value) => _changed();
}
