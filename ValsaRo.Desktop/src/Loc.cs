using System.ComponentModel;
using System.Globalization;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop;

/// <summary>Idioma de la interfaz: español de serie, inglés opcional.</summary>
public static class Loc
{
    public const string Spanish = "es";
    public const string English = "en";

    private const string PreferenceKey = "idioma";

    private static readonly Dictionary<string, LocEntry> Entries = new(StringComparer.Ordinal);

    // Referencias débiles: estar registrado no mantiene vivo a ningún objeto.
    private static readonly List<WeakReference<LocalizedObject>> Objects = [];
    private static readonly object Gate = new();

    /// <summary>Idioma actual de la interfaz.</summary>
    public static string Language { get; private set; } = ApplyCulture(Initial());

    public static bool IsEnglish => Language == English;

    /// <summary>Se lanza después de cambiar el idioma.</summary>
    public static event EventHandler? Changed;

    public static string Translate(string spanish)
    {
        // The Spanish text is its own key, so Spanish needs no lookup. A text with no English
        // version stays in Spanish.
        if (string.IsNullOrEmpty(spanish) || !IsEnglish) { return spanish; }
        return EnglishTexts.Texts.TryGetValue(spanish, out var english) ? english : spanish;
    }

    public static void SetLanguage(string language)
    {
        // Any value other than "en" becomes Spanish, so an unknown code is never applied or saved.
        language = language == English ? English : Spanish;
        // If the language is unchanged, nothing is saved or refreshed and Changed is not raised.
        if (language == Language) { return; }

        Language = ApplyCulture(language);
        AppPreferences.Set(PreferenceKey, language);

        LocEntry[] entries;
        List<LocalizedObject> owners = [];
        // Copies are taken under the lock and notified outside it, so no handler runs while Gate
        // is held.
        lock (Gate)
        {
            entries = Entries.Values.ToArray();
            Objects.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var weak in Objects)
            {
                if (weak.TryGetTarget(out var target)) { owners.Add(target); }
            }
        }

        // Notification runs after Language is set, so each refreshed Value reads the new language.
        // Entries go first, then view models, then Changed.
        foreach (var entry in entries) { entry.Refresh(); }
        foreach (var owner in owners) { owner.Relocalize(); }
        Changed?.Invoke(null, EventArgs.Empty);
    }

    public static LocEntry Entry(string spanish)
    {
        lock (Gate)
        {
            // There is one shared entry per exact text, and entries are never removed.
            if (!Entries.TryGetValue(spanish, out var entry))
            {
                entry = new LocEntry(spanish);
                Entries[spanish] = entry;
            }
            return entry;
        }
    }

    internal static void Register(LocalizedObject target)
    {
        lock (Gate)
        {
            // Quita las referencias muertas para que la lista no crezca sin límite.
            if (Objects.Count > 512) { Objects.RemoveAll(w => !w.TryGetTarget(out _)); }
            Objects.Add(new WeakReference<LocalizedObject>(target));
        }
    }

    // Solo cambia la cultura de la interfaz; el formato de fechas y números sigue la cultura actual.
    private static string ApplyCulture(string language)
    {
        var culture = CultureInfo.GetCultureInfo(language == English ? English : Spanish);
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentUICulture = culture;
        return language;
    }

    // Sin preferencia guardada: español si el sistema está en español; si no, inglés.
    private static string Initial()
    {
        var saved = AppPreferences.Get(PreferenceKey);
        // A saved value counts only if it is exactly "es" or "en". Otherwise the system culture
        // decides.
        if (saved is Spanish or English) { return saved!; }
        return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Spanish ? Spanish : English;
    }
}

/// <summary>El texto de una clave se consulta al mostrarse, no al crearse, así que sigue el idioma activo.</summary>
public sealed class LocEntry : INotifyPropertyChanged
{
    private static readonly PropertyChangedEventArgs ValueChanged = new(nameof(Value));
    private readonly string key;

    public LocEntry(string spanish) => key = spanish;

    public string Value => Loc.Translate(key);

    public event PropertyChangedEventHandler? PropertyChanged;

    internal void Refresh() => PropertyChanged?.Invoke(this, ValueChanged);
}
