using ValsaRo.Abstractions;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace ValsaRo.Core;

/// <summary>
/// Registry of <see cref="IDbProvider">database providers</see>: the built-in ones plus those
/// loaded from <c>providers\</c> at runtime. Resolves a provider by its id (the value stored in
/// settings and in project files).
/// </summary>
/// <remarks>
/// Integrity note: plugins are NOT signed and are loaded without sandbox. Being able to drop an
/// assembly into that folder is arbitrary code execution with the user's privileges.
/// </remarks>
public sealed class ProviderRegistry : IProviderRegistry
{
    /// <summary>
    /// Ids compare case-insensitively, so two providers whose ids differ only in case collide and
    /// the second is rejected.
    /// </summary>
    private readonly Dictionary<string, IDbProvider> _byId = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _byId: plugin loading can register providers while other threads read All, Get or
    /// TryGet.
    /// </summary>
    private readonly Lock _gate = new();

    /// <summary>Built-in providers are registered first; plugins cannot shadow them.</summary>
    public ProviderRegistry(IEnumerable<IDbProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);
        foreach (var provider in providers) Register(provider);
    }

    /// <summary>Registry with built-in providers plus the plugins in <paramref name="pluginDirectory"/>.</summary>
    public static ProviderRegistry Create(IEnumerable<IDbProvider> builtIn, string pluginDirectory,
        ILogger? logger = null)
    {
        var registry = new ProviderRegistry(builtIn);
        if (!string.IsNullOrWhiteSpace(pluginDirectory)) registry.LoadFromDirectory(pluginDirectory, logger);
        return registry;
    }

    public IReadOnlyList<IDbProvider> All
    {
        // Returns a sorted copy taken under the lock, so callers can enumerate it without holding
        // the gate.
        get { lock (_gate) return _byId.Values.OrderBy(p => p.DisplayName, StringComparer.CurrentCulture).ToList(); }
    }

    /// <summary>
    /// Registers a provider. A provider whose id is already in use — a plugin trying to shadow a
    /// built-in (or vice versa) — is rejected without touching the existing one.
    /// </summary>
    public bool Register(IDbProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // First registration wins; a taken id returns false and leaves the existing provider in
        // place.
        lock (_gate) return _byId.TryAdd(provider.Id, provider);
    }

    /// <summary>The provider with that id; <see cref="MigrationException"/> if it doesn't exist.</summary>
    public IDbProvider Get(string id)
    {
        if (TryGet(id, out var provider)) return provider;
        string known;
        // Listing the known ids in the message lets the user spot a typo or a missing plugin.
        lock (_gate) known = string.Join(", ", _byId.Keys.Order(StringComparer.OrdinalIgnoreCase));
        throw new MigrationException(
            $"No existe el proveedor '{id}'. Proveedores disponibles: {known}. " +
            "Verifique el identificador o instale el plugin en la carpeta 'providers'.");
    }

    public bool TryGet(string id, [NotNullWhen(true)] out IDbProvider? provider)
    {
        lock (_gate) return _byId.TryGetValue(id, out provider);
    }

    /// <summary>True when the provider declares support for the OS the process is running on.</summary>
    public static bool IsSupportedOnCurrentPlatform(IDbProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);
        // A provider whose Platforms list is empty is never supported.
        return provider.Platforms.Any(RuntimeInformation.IsOSPlatform);
    }

    /// <summary>
    /// Loads plugins from <paramref name="directory"/>: every <c>ValsaRo.Providers.*.dll</c>.
    /// Returns the number of providers added; a broken plugin doesn't
    /// hinder the set — it's skipped with a warning. Plugin assemblies are loaded into the runtime's
    /// default context (they live for the whole process anyway), identified by file path, and are
    /// NOT unloadable; a plugin that merely references another assembly simply shares it with the rest.
    /// </summary>
    public int LoadFromDirectory(string directory, ILogger? logger = null)
    {
        // A missing folder is not an error; it simply yields zero plugins.
        if (!Directory.Exists(directory)) return 0;

        // Names already in the default context (host and its dependencies): they aren't loaded again.
        var shared = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetName().Name).Where(n => n is not null).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var added = 0;
        // Non-recursive: only files directly inside the folder match the pattern.
        foreach (var file in Directory.EnumerateFiles(directory, "ValsaRo.Providers.*.dll"))
        {
            try
            {
                // Reads only the assembly name from the file, so host assemblies are skipped
                // before anything is loaded.
                var name = AssemblyName.GetAssemblyName(file).Name;
                if (name is not null && shared.Contains(name)) continue; // an assembly from the host app doesn't count as a plugin

                // LoadFromAssemblyPath requires an absolute path.
                var assembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
                // Only public, concrete classes with a parameterless constructor qualify; other
                // types are ignored without a warning.
                foreach (var type in assembly.GetExportedTypes()
                             .Where(t => t is { IsClass: true, IsAbstract: false } &&
                                         typeof(IDbProvider).IsAssignableFrom(t) &&
                                         t.GetConstructor(Type.EmptyTypes) is not null))
                {
                    if (Activator.CreateInstance(type) is not IDbProvider provider) continue;
                    // On an id collision the new instance is discarded and not counted.
                    if (!Register(provider)) continue;

                    added++;
                    logger?.LogInformation("Proveedor cargado: {Proveedor} ({Id}) desde {Archivo}.",
                        provider.DisplayName, provider.Id, Path.GetFileName(file));
                }
            }
            catch (Exception ex) when (ex is BadImageFormatException or FileLoadException or FileNotFoundException
                or ReflectionTypeLoadException or TypeLoadException
                or MissingMethodException or TargetInvocationException)
            {
                // A constructor failure arrives as TargetInvocationException; the file is skipped
                // and the loop continues with the next one.
                logger?.LogWarning(ex, "No se pudo cargar el proveedor desde {Archivo}. Se omite.", file);
            }
        }

        // Counts registered providers, not files or types found.
        return added;
    }
}
