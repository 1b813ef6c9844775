using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Desktop.Services;
using System.Collections.ObjectModel;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>
/// Pantalla 'Conexiones guardadas': las guardadas en este equipo, reutilizables
/// desde cualquier proyecto. Se crean y editan en 'Conexiones'; aquí se eligen
/// para usarlas como origen o destino, o se retiran de la lista.
/// </summary>
public sealed partial class SavedConnectionsPageViewModel : SectionViewModel
{
    /// <summary>
    /// Filled once when the page is created, then rebuilt after each deletion.
    /// </summary>
    public SavedConnectionsPageViewModel(ShellViewModel shell) : base(shell) => Refresh();

    public override string Title => L.T("Conexiones guardadas");

    public override string Subtitle => L.T("Las contraseñas se guardan cifradas en este equipo. Elige una para usarla como origen o destino.");

    public ObservableCollection<SavedConnectionRowViewModel> Items { get; } = new();

    public bool IsEmpty => Items.Count == 0;

    [RelayCommand]
    private void NewConnection() => Shell.ShowConnections();

    /// <summary>
    /// IsEmpty is computed from Items, which raises no change for it, so it is notified by hand.
    /// </summary>
    private void Refresh()
    {
        Items.Clear();

        foreach (var item in Shell.Connections.SavedConnections)
        {
            Items.Add(new SavedConnectionRowViewModel(item, Use, DeleteAsync));
        }

        OnPropertyChanged(nameof(IsEmpty));
    }

    private void Use(SavedConnectionItemViewModel connection, bool asSource)
    {
        // Reutiliza el camino de la pantalla Conexiones: se carga en el lado elegido
        // y luego se muestra esa pantalla.
        if (asSource) connection.UseAsSourceCommand.Execute(null);
        else connection.UseAsTargetCommand.Execute(null);

        Shell.ShowConnections();
    }

    /// <summary>
    /// The deletion is awaited before rebuilding, so the new list no longer has it. The rebuild
    /// also makes new rows, so every row's ConfirmingDelete starts false again.
    /// </summary>
    private async Task DeleteAsync(SavedConnectionItemViewModel item)
    {
        await item.DeleteCommand.ExecuteAsync(null);
        Refresh();
    }
}

/// <summary>Fila de conexión guardada: usar como origen, usar como destino o quitar de la lista.</summary>
public sealed partial class SavedConnectionRowViewModel : LocalizedObject
{
    private readonly SavedConnectionItemViewModel item;
    private readonly Action<SavedConnectionItemViewModel, bool> use;
    private readonly Func<SavedConnectionItemViewModel, Task> delete;

    /// <summary>
    /// In the use action, true means source and false means target.
    /// </summary>
    public SavedConnectionRowViewModel(
        SavedConnectionItemViewModel item,
        Action<SavedConnectionItemViewModel, bool> use,
        Func<SavedConnectionItemViewModel, Task> delete)
    {
        this.item = item;
        this.use = use;
        this.delete = delete;
    }

    public string Name => item.Name;

    public string EngineName => item.EngineName;

    [ObservableProperty] private bool _confirmingDelete;

    [RelayCommand] private void UseAsSource() => use(item, true);

    [RelayCommand] private void UseAsTarget() => use(item, false);

    /// <summary>
    /// This only shows the confirmation; the deletion runs only from ConfirmDelete.
    /// </summary>
    [RelayCommand] private void AskDelete() => ConfirmingDelete = true;

    [RelayCommand] private void CancelDelete() => ConfirmingDelete = false;

    [RelayCommand] private Task ConfirmDeleteAsync() => delete(item);
}
