using ValsaRo.Abstractions;
using ValsaRo.Core;
using ValsaRo.Core.Engine;
using ValsaRo.Core.Projects;

namespace ValsaRo.Cli;

/// <summary>
/// Ejecuta un proyecto guardado: <c>valsaro proyecto.omproj [source.CLAVE=VALOR ...] [target.CLAVE=VALOR ...]</c>.
/// Los proyectos no guardan secretos, así que las contraseñas llegan como argumentos.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0 || args.Skip(1).Any(a => !a.Contains('=') ||
            !(a.StartsWith("source.", StringComparison.OrdinalIgnoreCase) || a.StartsWith("target.", StringComparison.OrdinalIgnoreCase))))
        {
            Console.Error.WriteLine("Uso: valsaro <proyecto.omproj> [source.CLAVE=VALOR ...] [target.CLAVE=VALOR ...]");
            return 2;
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // The run stops at the next batch; a second Ctrl+C ends the process.
            e.Cancel = !cts.IsCancellationRequested;
            cts.Cancel();
            Console.Error.WriteLine("Cancelando...");
        };

        try
        {
            var project = await MigrationProject.LoadAsync(args[0], cts.Token);
            // The same built-in list as the desktop, plus plug-ins from the "providers" folder.
            var providers = ProviderRegistry.Create(new IDbProvider[]
            {
                new ValsaRo.Providers.Sqlite.SqliteProvider(),
                new ValsaRo.Providers.SqlServer.SqlServerProvider(),
                new ValsaRo.Providers.SqlServer.AzureSqlProvider(),
                new ValsaRo.Providers.Oracle.OracleProvider(),
                new ValsaRo.Providers.Files.FilesProvider(),
                new ValsaRo.Providers.Sybase.SybaseProvider(),
                new ValsaRo.Providers.Db2Luw.Db2LuwProvider(),
                new ValsaRo.Providers.Db2i.Db2iProvider(),
                new ValsaRo.Providers.Access.AccessProvider(),
                new ValsaRo.Providers.Informix.InformixProvider(),
                new ValsaRo.Providers.ActianZen.ActianZenProvider(),
                new ValsaRo.Providers.Firebird.FirebirdProvider(),
                new ValsaRo.Providers.PostgreSql.PostgreSqlProvider(),
                new ValsaRo.Providers.MySql.MySqlProvider(),
                new ValsaRo.Providers.Dbf.DbfProvider(),
            }, Path.Combine(AppContext.BaseDirectory, "providers"));

            var request = new MigrationRequest
            {
                SourceProviderId = project.Source.ProviderId,
                Source = Settings(project.Source, "source.", args),
                SourceSchema = project.Source.Schema ?? string.Empty,
                TargetProviderId = project.Target.ProviderId,
                Target = Settings(project.Target, "target.", args),
                TargetSchema = project.Target.Schema,
                IncludeTables = project.IncludeTables,
                Rules = project.ToRules(),
                Options = project.Options,
            };
            Console.WriteLine($"{project.Name}: {project.Source.ProviderId} → {project.Target.ProviderId}");
            var result = await new MigrationEngine(providers)
                .RunAsync(request, ConsoleProgressPrinter.Create(), null, cts.Token);
            ResultPrinter.Print(result);
            return result.Status == MigrationStatus.Failed ? 1 : 0;
        }
        catch (OperationCanceledException)
        {
            Console.Error.WriteLine("Migración cancelada.");
            return 130;
        }
        catch (Exception ex)
        {
            // Any failure to load or run the project (a bad file or setting, a provider's error)
            // ends in its message, not a stack trace.
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }
    }

    /// <summary>The project's values for one side, with the <c>prefix</c>KEY=VALUE arguments on top.</summary>
    private static ConnectionSettings Settings(ProjectConnection connection, string prefix, string[] args)
    {
        var values = new Dictionary<string, string>(connection.Values, StringComparer.OrdinalIgnoreCase);
        foreach (var arg in args.Skip(1).Where(a => a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            var eq = arg.IndexOf('=');
            values[arg[prefix.Length..eq]] = arg[(eq + 1)..];
        }
        return new ConnectionSettings(connection.ProviderId, values);
    }
}
