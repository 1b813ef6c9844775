using ValsaRo.Abstractions;

namespace ValsaRo.Providers.Access;

/// <summary>SQL de Access (ACE): identificadores entre corchetes, de hasta 64 caracteres.</summary>
internal sealed class AccessDialect : IDialect
{
    /// <summary>
    /// Access does not allow ']' in a name and has no escape for it inside brackets, so it is
    /// dropped: a]b becomes [ab].
    /// </summary>
    public string QuoteIdentifier(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return $"[{name.Replace("]", string.Empty, StringComparison.Ordinal)}]";
    }

    public int MaxIdentifierLength => 64;
}
