/*
 * Provides the row view models for the mapping step: table rows with an include flag and an
 * optional WHERE filter, column rows that show a computed mapping and turn user edits back into a
 * ColumnRule, and global type-rule rows with a remove command. Each row receives a callback from
 * its owner and passes itself to it. Table rows call it when inclusion changes, column rows when
 * name, type or size text change after construction, and global rule rows when Remove runs. After
 * the owner recalculates, it calls Update on column rows to refresh what they display.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ValsaRo.Abstractions;
using ValsaRo.Core.Mapping;
using ValsaRo.Desktop.Services;

namespace ValsaRo.Desktop.ViewModels;

/// <summary>Fila de la lista de tablas del paso Mapeo (incluir + filtro opcional).</summary>
public sealed partial class TableItemViewModel : LocalizedObject
{
    private readonly Action<TableItemViewModel> edited;

    /// <summary>
    /// The backing field is set directly rather than through the generated property, so a new row
    /// starts included without invoking the callback.
    /// </summary>
    public TableItemViewModel(TableModel model, Action<TableItemViewModel> changed)
    {
        edited = changed;
        Model = model;
        _isIncluded = true;
    }

    public TableModel Model { get; }
    public string Name => Model.Name;
    /// <summary>
    /// A null estimate shows as "0"; "N0" adds digit grouping in the es-SV culture and drops
    /// decimals.
    /// </summary>
    public string RowsText => Model.EstimatedRows.GetValueOrDefault().ToString("N0", Es);

    [ObservableProperty] private bool _isIncluded;

    /// <summary>Cláusula WHERE (sin la palabra WHERE) con la que se copia esta tabla; vacío copia completa.</summary>
    [ObservableProperty] private string? _where;

    private static readonly System.Globalization.CultureInfo Es = System.Globalization.CultureInfo.GetCultureInfo("es-SV");

    partial void OnIsIncludedChanged(bool value)
    {
        edited(this);
    }
}

/// <summary>Una fila de la tabla de columnas del paso Mapeo.</summary>
public sealed partial class ColumnRowViewModel : LocalizedObject
{
    /// <summary>
    /// Built once from the enum and shared by every row through TypeOptions.
    /// </summary>
    public static IReadOnlyList<CanonicalType> AllTypes { get; } = Enum.GetValues<CanonicalType>();

    private readonly Action<ColumnRowViewModel> _edited;

    [ObservableProperty] private string _targetName = string.Empty;
    [ObservableProperty] private CanonicalType _targetType;
    [ObservableProperty] private string _sizeText = string.Empty;
    [ObservableProperty] private string _targetNative = string.Empty;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isDirect;
    [ObservableProperty] private bool _isConverted;
    [ObservableProperty] private bool _isReview;
    [ObservableProperty] private string _ruleText = string.Empty;
    /// <summary>
    /// Stays true until the constructor finishes, so the initial property assignments do not report
    /// edits.
    /// </summary>
    private bool _loading = true;

    public ColumnRowViewModel(ColumnMapping mapping, Action<ColumnRowViewModel> edited)
    {
        _edited = edited;
        SourceName = mapping.Source.Name;
        SourceType = mapping.Source.SourceNativeType ?? string.Empty;
        TargetName = mapping.Target.Name;
        TargetType = mapping.Target.Type;
        SizeText = FormatSize(mapping.Target);
        Update(mapping);
        _loading = false;
    }

    public string SourceName { get; }
    public string SourceType { get; }

    public IReadOnlyList<CanonicalType> TypeOptions => AllTypes;

    /// <summary>Refresca el estado, tipo nativo y regla mostrados tras un recálculo.</summary>
    internal void Update(ColumnMapping mapping)
    {
        TargetNative = mapping.Target.SourceNativeType ?? string.Empty;
        IsDirect = mapping.Status == MappingStatus.Direct;
        IsConverted = mapping.Status == MappingStatus.Converted;
        IsReview = mapping.Status == MappingStatus.Review;
        StatusText = mapping.Status switch
        {
            MappingStatus.Direct => L.T("Directo"),
            MappingStatus.Converted => L.T("Convertido"),
            _ => L.T("Revisar"),
        };
        RuleText = mapping.AppliedRule;
    }

    /// <summary>Serializa el tamaño/precisión/escala editado a una <see cref="ColumnRule"/>, interpretado según el tipo destino.</summary>
    internal ColumnRule ToRule()
    {
        // A trimmed name that is blank or ordinally equal to the source name becomes a null
        // TargetName. For example, "  Id " with source "Id" yields null.
        var (length, precision, scale) = ParseSize(TargetType, SizeText);
        var name = TargetName.Trim();
        return new ColumnRule(
            TargetName: string.Equals(name, SourceName, StringComparison.Ordinal) || name.Length == 0 ? null : name,
            TargetType: TargetType,
            Length: length,
            Precision: precision,
            Scale: scale);
    }

    /// <summary>
    /// Reads the size text according to the target type, and any part that fails to parse becomes
    /// null. For example, String with "50" gives (50, null, null), DateTime with "3" gives (null,
    /// null, 3), and Boolean-like or other types ignore the text entirely.
    /// </summary>
    internal static (int? Length, int? Precision, int? Scale) ParseSize(CanonicalType type, string? text)
    {
        var t = text?.Trim() ?? string.Empty;
        if (t.Length == 0) return (null, null, null);
        switch (type)
        {
            // Precision and scale may be separated by a comma, dot or space, so "10.2" and "10 2"
            // both give (null, 10, 2). "10" alone gives (null, 10, null).
            case CanonicalType.Decimal:
            {
                // "10,2" -> (null, 10, 2)
                var parts = t.Split([',', '.', ' '], StringSplitOptions.RemoveEmptyEntries);
                return (null,
                        parts.Length > 0 && int.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var p) ? p : null,
                        parts.Length > 1 && int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var s) ? s : null);
            }
            case CanonicalType.String:
            case CanonicalType.FixedString:
                // "max" moderna (NVARCHAR(MAX)) se codifica como Length=0 (ambiente sin tope asumido).
                if (t.Equals("max", StringComparison.OrdinalIgnoreCase)) return (0, null, null);
                return (int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var l) ? l : null, null, null);
            case CanonicalType.DateTime:
            case CanonicalType.Time:
            case CanonicalType.DateTimeOffset:
                return (null, null, int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : null);
            default:
                return (null, null, null);
        }
    }

    /// <summary>
    /// Produces text that ParseSize reads back. Decimal with precision 10 and no scale shows
    /// "10,0", and Decimal without precision shows nothing. A string with null or zero length shows
    /// "max", which ParseSize turns into Length 0.
    /// </summary>
    private static string FormatSize(ColumnModel c) => c.Type switch
    {
        CanonicalType.Decimal when c.Precision is { } => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{c.Precision},{c.Scale ?? 0}"),
        CanonicalType.String or CanonicalType.FixedString
            => c.Length is > 0 and var l ? l.ToString(System.Globalization.CultureInfo.InvariantCulture) : "max",
        CanonicalType.DateTime or CanonicalType.Time or CanonicalType.DateTimeOffset
            when c.Scale is { } => c.Scale.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => string.Empty,
    };

    /// <summary>
    /// All three edit hooks route through here so that construction-time changes are filtered by
    /// _loading.
    /// </summary>
    private void Edited()
    {
        if (!_loading) _edited(this);
    }

    partial void OnTargetNameChanged(string value) => Edited();
    partial void OnTargetTypeChanged(CanonicalType value) => Edited();
    partial void OnSizeTextChanged(string value) => Edited();
}

/// <summary>Una fila del editor de reglas globales del paso Mapeo.</summary>
public sealed partial class GlobalRuleViewModel : LocalizedObject
{
    private readonly Action<GlobalRuleViewModel> remove;

    public GlobalRuleViewModel(TypeRule rule, Action<GlobalRuleViewModel> remove)
    {
        this.remove = remove;
        Rule = rule;
    }

    public TypeRule Rule { get; }
    /// <summary>
    /// Length takes priority over precision. For example, Length 50 appends "(50)", while precision
    /// 18 with no scale appends "(18,0)". Without either, only the type pair is shown.
    /// </summary>
    public string Description
        => $"{Rule.MatchNativeType} → {Rule.TargetType}" +
           (Rule.Length is { } l ? $"({l})" : Rule.Precision is { } p ? $"({p},{Rule.Scale ?? 0})" : string.Empty);

    /// <summary>
    /// The generated RemoveCommand hands this row to the owner's callback, which decides how to
    /// drop it.
    /// </summary>
    [RelayCommand] private void Remove() => remove(this);
}
