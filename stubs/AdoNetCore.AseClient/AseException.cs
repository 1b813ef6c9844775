// Stand-in for the AdoNetCore.AseClient package, which no registry here serves: only the members
// ValsaRo's Sybase provider calls. The provider reads nothing but the message.
using System.Data.Common;

namespace AdoNetCore.AseClient;

/// <summary>An error reported by the ASE client.</summary>
public sealed class AseException : DbException
{
    public AseException(string message, Exception? inner = null) : base(message, inner)
    {
    }
}
