using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using ValsaRo.Core;
using Serilog;

namespace ValsaRo.Desktop.Services;

/// <summary>
/// Preferencias que se guardan entre sesiones en <c>preferencias.json</c>,
/// como pares clave-valor; cada pantalla pregunta por su clave.
/// </summary>
public static class AppPreferences
{
    private static readonly string FilePath = Path.Combine(
        AppPaths.DataDirectory, "preferencias.json");

    /// <summary>
    /// Serializes the read-modify-write in Set within this process.
    /// </summary>
    private static readonly object Gate = new();

    public static string? Get(string key)
    {
        lock (Gate)
            return Read().TryGetValue(key, out var v) ? v : null;
    }

    public static void Set(string key, string value)
    {
        lock (Gate)
        {
            try
            {
                // The whole file is rewritten; if it could not be read, it is replaced by one
                // holding only this key.
                var all = Read();
                all[key] = value;
                Directory.CreateDirectory(AppPaths.DataDirectory);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Una preferencia que no se pudo guardar se olvida sola; no
                // debe tumbar la pantalla que la estaba leyendo.
                Log.Warning(e, "No se pudo guardar la preferencia {Key}", key);
            }
        }
    }

    private static Dictionary<string, string> Read()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    ?? new Dictionary<string, string>()
                : new Dictionary<string, string>();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // An unreadable or malformed file behaves as empty, so Get returns null as if nothing
            // were saved.
            return new Dictionary<string, string>();
        }
    }
}
