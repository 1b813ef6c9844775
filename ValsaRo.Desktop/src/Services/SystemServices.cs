namespace ValsaRo.Desktop.Services;

// Lo que las pantallas piden al sistema. Las implementaciones de Avalonia están en
// AppBootstrapper; las pantallas solo conocen estas interfaces.

/// <summary>Guardar a un fichero que elige el usuario.</summary>
public interface IFileSaveService
{
    /// <summary>Null si se cancela; si no, el llamador es dueño del flujo abierto.</summary>
    Task<SavedFile?> SaveAsync(string title, string suggestedName, string extension, string description);
}

/// <summary>El portapapeles.</summary>
public interface IClipboardService
{
    Task SetTextAsync(string text);
}

/// <summary>Elegir rutas: un archivo existente, uno nuevo o una carpeta. Null si se cancela.</summary>
public interface IPathPicker
{
    Task<string?> PickFileAsync(string title, string description, IReadOnlyList<string> patterns);

    Task<string?> PickNewFileAsync(string title, string description, string extension);

    Task<string?> PickFolderAsync(string title);
}

/// <summary>Volver al hilo de la interfaz desde un trabajo en segundo plano.</summary>
public interface IUiDispatcher
{
    void Post(Action action);
}
