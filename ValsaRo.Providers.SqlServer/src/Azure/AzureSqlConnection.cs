using System.Collections.Concurrent;
using Microsoft.Data.SqlClient;
using ValsaRo.Abstractions;

namespace ValsaRo.Providers.SqlServer.Azure;

/// <summary>
/// Builds the connections of the Azure SQL provider: the same bulk-copy and
/// identity-reseed mechanics as SQL Server, pointed at a managed engine and
/// authenticated with Entra ([spec/providers.md §2 M3](../../spec/providers.md)).
/// </summary>
/// <remarks>
/// <see cref="IsSqlDatabase"/> answers the feature probes that Azure SQL
/// Managed Instance fails.
/// </remarks>
internal static class AzureSqlConnection
{
    /// <summary>
    /// Transient errors of the platform, not of the driver, for which a retry
    /// after a backoff is the documented answer.
    /// </summary>
    /// <remarks>
    /// <c>40501</c>, <c>10928</c> and <c>10929</c> are the throttling classes of
    /// [spec/providers.md §EO.2](../../spec/providers.md); <c>4060</c> and
    /// <c>4221</c> are the database itself coming online. <c>-2</c> is the command
    /// timeout, which on these services is more often a blocked host than dead SQL.
    /// </remarks>
    public static readonly IReadOnlyList<int> TransientErrors =
    [
        40613, 40197, 40501, 49918, 49919, 49920, 10928, 10929,
        4060, 233, -2, 4221, 40143, 40540, 64, 10053, 10054, 10060,
    ];

    /// <summary>
    /// The throttling subset of <see cref="TransientErrors"/>: the ones the target
    /// answered for by saying it is busy, which are the only ones that argue for a
    /// smaller batch.
    /// </summary>
    public static readonly IReadOnlyList<int> ThrottlingErrors = [40501, 10928, 10929];

    /// <summary>
    /// The value "database" also serves as the settings key for the database name, in FromFields
    /// and in the fallback cache key.
    /// </summary>
    public const string VariantDatabase = "database";
    public const string VariantManagedInstance = "managedinstance";

    public const string AuthSql = "sql";
    public const string AuthEntraPassword = "entra-password";
    public const string AuthEntraInteractive = "entra-interactive";
    public const string AuthEntraServicePrincipal = "entra-sp";

    /// <summary>Azure SQL Database, as opposed to a managed instance.</summary>
    public const int EngineEditionDatabase = 5;
    /// <summary>
    /// Only EngineEditionDatabase is compared in IsSqlDatabase. Any other remembered edition, this
    /// one included, answers "not a database".
    /// </summary>
    public const int EngineEditionManagedInstance = 8;

    // Engine editions detected, per server and database.
    private static readonly ConcurrentDictionary<string, int> DetectedEditions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The connection string for <paramref name="settings"/>: the raw one when the
    /// DBA sent it verbatim, otherwise a builder-standard string assembled from
    /// the fields, always with full encryption and no certificate shortcut.
    /// </summary>
    public static string Build(ConnectionSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // A raw connection string wins outright. The server, database and authentication fields
        // are then ignored.
        var raw = settings.Get("ConnectionString");
        var builder = raw is null
            ? FromFields(settings)
            : new SqlConnectionStringBuilder(raw);

        // An Azure target that can be reached in plain text is not a service this
        // provider talks to; whatever the string said about encryption is ignored.
        builder.Encrypt = SqlConnectionEncryptOption.Mandatory;
        // These two assignments come after both paths so a raw string cannot opt out of encryption
        // or certificate validation.
        builder.TrustServerCertificate = false;

        // Replaces only an empty name or the driver's default one. A name the caller set is kept.
        if (string.IsNullOrEmpty(builder.ApplicationName)
            || builder.ApplicationName == "Core Microsoft SqlClient Data Provider")
        {
            builder.ApplicationName = "ValsaRo";
        }

        return builder.ConnectionString;
    }

    private static SqlConnectionStringBuilder FromFields(ConnectionSettings settings)
    {
        var server = Clean(settings.Require("server", "Servidor"));
        // The port field is used only for a bare server name: "srv" becomes "tcp:srv,1433".
        // "tcp:srv" and "srv,1444" are kept as written.
        var port = settings.Get("port") ?? "1433";

        var builder = new SqlConnectionStringBuilder
        {
            // A DBA naming an instance or a non-standard port does not change what
            // an Azure endpoint is; a port already in the Data Source wins over the
            // separate field, and a bare address gets the TDS port.
            DataSource = server.Contains(',', StringComparison.Ordinal)
                || server.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase)
                ? server
                : $"tcp:{server},{port}",
            InitialCatalog = Clean(settings.Require(VariantDatabase, "Base de datos")),

            // 30s would turn a cold Azure SQL of an idle tier into a provider
            // failure.
            ConnectTimeout = 90,
        };

        // Any unrecognised method falls through to SQL authentication.
        var method = settings.Get("authentication") ?? AuthSql;
        switch (method)
        {
            case AuthEntraPassword:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryPassword;
                builder.UserID = Required(settings, "user", method, "Field_User");
                builder.Password = Required(settings, "password", method, "Field_Password");
                break;

            case AuthEntraInteractive:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryInteractive;
                // Under interactive sign-in the user is optional. It is passed on only when given.
                if (settings.Get("user") is { } user)
                {
                    builder.UserID = user;
                }

                break;

            case AuthEntraServicePrincipal:
                builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryServicePrincipal;
                builder.UserID = Required(settings, "clientId", method, "Field_ClientId");
                builder.Password = Required(settings, "clientSecret", method, "Field_ClientSecret");
                break;

            default:
                builder.Authentication = SqlAuthenticationMethod.SqlPassword;
                builder.UserID = Required(settings, "user", AuthSql, "Field_User");
                // Under SQL authentication a missing password becomes an empty string rather than
                // an error. Only the user is required.
                builder.Password = settings.Get("password") ?? string.Empty;
                break;
        }

        return builder;
    }

    /// <summary>
    /// Strips spaces and trailing semicolons: " srv; ;" becomes "srv".
    /// </summary>
    private static string Clean(string value) =>
        value.Trim().TrimEnd(';').Trim();

    /// <summary>
    /// Throws ArgumentException naming the method and field in the UI language, before any
    /// connection is opened.
    /// </summary>
    private static string Required(ConnectionSettings settings, string key, string method, string fieldText) =>
        settings.Get(key)
        ?? throw new ArgumentException(AzureSqlText.Format("MissingValue", MethodText(method), AzureSqlText.Get(fieldText)));

    /// <summary>The display text of an authentication method (uses AzureSqlText).</summary>
    public static string MethodText(string method) => method switch
    {
        AuthEntraPassword => AzureSqlText.Get("Auth_EntraPassword"),
        AuthEntraInteractive => AzureSqlText.Get("Auth_EntraInteractive"),
        AuthEntraServicePrincipal => AzureSqlText.Get("Auth_EntraServicePrincipal"),
        _ => AzureSqlText.Get("Auth_Sql"),
    };

    /// <summary>The connection string with its password masked, for any diagnostic.</summary>
    public static string Mask(string connectionString)
    {
        // The builder re-serialises the string, so the key order and spelling may differ from the
        // input. An unparseable string throws here.
        var builder = new SqlConnectionStringBuilder(connectionString);
        if (!string.IsNullOrEmpty(builder.Password))
        {
            builder.Password = "********";
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// The retry provider every connection of the provider shares: six tries with
    /// exponential back-off and jitter, capped at thirty seconds, on the transient
    /// errors above. Jitter is what keeps a fleet of clients that hit a throttle
    /// together from retrying together.
    /// </summary>
    public static SqlRetryLogicBaseProvider CreateRetryProvider() =>
        SqlConfigurableRetryFactory.CreateExponentialRetryProvider(new SqlRetryLogicOption
        {
            NumberOfTries = AzureSqlBulkWriter.MaxAttempts,
            DeltaTime = TimeSpan.FromSeconds(2),
            MaxTimeInterval = TimeSpan.FromSeconds(30),
            TransientErrors = TransientErrors,
        });

    /// <summary>
    /// Static fields initialise in textual order. This field must stay below TransientErrors, or
    /// the retry options would receive a null list.
    /// </summary>
    private static readonly SqlRetryLogicBaseProvider SharedRetry = CreateRetryProvider();

    /// <summary>A connection with the retry logic attached.</summary>
    public static SqlConnection Create(ConnectionSettings settings, SqlRetryLogicBaseProvider? retry = null) =>
        new(Build(settings)) { RetryLogicProvider = retry ?? SharedRetry };

    /// <summary>
    /// Attaches the retry logic to a command too: transient errors of a command
    /// are raised by the command, not the connection.
    /// </summary>
    public static void Configure(SqlCommand command) => command.RetryLogicProvider = SharedRetry;

    /// <summary>
    /// Remembers what an endpoint turned out to be, so later reads of its
    /// capabilities can answer without a round trip.
    /// </summary>
    public static void RememberEdition(ConnectionSettings settings, int engineEdition) =>
        DetectedEditions[Key(settings)] = engineEdition;

    /// <summary>
    /// Whether the target is Azure SQL Database: as detected per endpoint and
    /// database once an edition has been remembered, and as declared by the
    /// DBA before that; only a declared managed instance answers "not a database".
    /// </summary>
    public static bool IsSqlDatabase(ConnectionSettings settings)
    {
        // A remembered edition overrides whatever variant the DBA declared.
        if (DetectedEditions.TryGetValue(Key(settings), out var engine))
        {
            return engine == EngineEditionDatabase;
        }

        // An absent or unrecognised variant counts as Azure SQL Database.
        return !string.Equals(settings.Get("variant"), VariantManagedInstance, StringComparison.OrdinalIgnoreCase);
    }

    private static string Key(ConnectionSettings settings)
    {
        try
        {
            // Keys come from the built string, so the cache matches on data source and catalog
            // rather than on how the settings were written.
            var builder = new SqlConnectionStringBuilder(Build(settings));
            // For example, "tcp:srv,1433|sales". The dictionary compares keys ignoring case.
            return $"{builder.DataSource}|{builder.InitialCatalog}";
        }
        catch (ArgumentException)
        {
            // An unparseable connection string fails at connect with a message of
            // its own; the key only decides caching, never validation.
            return $"{settings.Get("server")}|{settings.Get(VariantDatabase)}";
        }
    }
}
