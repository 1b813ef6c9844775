using System;
using Microsoft.Data.SqlClient;

namespace ValsaRo.Providers.SqlServer
{
    /// <summary>Configures interactive Azure Active Directory sign-in for SQL Server connections.</summary>
    public static class AzureSqlInteractive
    {
        /// <summary>Registers an interactive authentication provider whose sign-in dialog is parented to the given window.</summary>
        /// <param name="windowHandle">Returns the handle of the parent window.</param>
        public static void UseParentWindow(Func<nint> windowHandle)
        {
            ArgumentNullException.ThrowIfNull(windowHandle, nameof(windowHandle));

            var provider = new ActiveDirectoryAuthenticationProvider();
            provider.SetParentActivityOrWindowFunc(() => windowHandle());
            SqlAuthenticationProvider.SetProvider(SqlAuthenticationMethod.ActiveDirectoryInteractive, provider);
        }
    }
}
