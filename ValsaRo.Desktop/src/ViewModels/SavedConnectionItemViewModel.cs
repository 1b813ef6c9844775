using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

// Una fila de la lista de conexiones guardadas. Lleva las acciones dentro
// (pasarla a origen/destino, borrarla) para que la celda no tenga que andar
// preguntando quién es quién; la ventana le da las acciones al construirla.
public sealed partial class SavedConnectionItemViewModel : LocalizedObject
{
    private readonly SavedConnection _connection;
    private readonly Action<SavedConnection> _useAsSource;
    private readonly Action<SavedConnection> _useAsTarget;
    private readonly Func<SavedConnection, Task> _delete;

    /// <summary>
    /// Each command passes the connection given here; the row keeps no other state to decide with.
    /// </summary>
    public SavedConnectionItemViewModel(
        SavedConnection connection,
        string engineName,
        Action<SavedConnection> useAsSource,
        Action<SavedConnection> useAsTarget,
        Func<SavedConnection, Task> delete)
    {
        _connection = connection;
        _useAsSource = useAsSource;
        _useAsTarget = useAsTarget;
        _delete = delete;
        EngineName = engineName;
    }

    public string Name => _connection.Name;

    public string EngineName { get; }

    [RelayCommand]
    private void UseAsSource() => _useAsSource(_connection);

    [RelayCommand]
    private void UseAsTarget() => _useAsTarget(_connection);

    /// <summary>
    /// The task is returned so the generated async command waits for the deletion and won't start a
    /// second one while it runs.
    /// </summary>
    [RelayCommand]
    private Task DeleteAsync() => _delete(_connection);
}
