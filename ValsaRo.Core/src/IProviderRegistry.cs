/*
 * Lists the registered database providers and looks one up by identifier.
 */
using System.Diagnostics.CodeAnalysis;
using ValsaRo.Abstractions;

namespace ValsaRo.Core;

public interface IProviderRegistry
{
    IReadOnlyList<IDbProvider> All { get; }

    IDbProvider Get(string id);

    bool TryGet(string id, [NotNullWhen(true)] out IDbProvider? provider);
}
