using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace Privobex.BuildMaster.Data;

/// <summary>
/// Looks over the database's tables for the database tables page: each table's rows and size, and whether it is a
/// legacy table, one that the shipped schema scripts (SqlScriptsPostgres.zip beside the program) no longer create.
/// </summary>
public sealed partial class DbCleanupMan : IDisposable
{
    private readonly NpgsqlConnection connection;

    private DbCleanupMan(NpgsqlConnection connection) => this.connection = connection;

    public static DbCleanupMan Create() => new(DatabaseMan.OpenAsync(CancellationToken.None).GetAwaiter().GetResult());

    public async Task<IReadOnlyList<TableInfo>> GetAllTableRowsAsync(CancellationToken cancellationToken = default)
    {
        var schemaTables = ReadSchemaTableNames();
        var tables = new List<TableInfo>();
        await using var cmd = new NpgsqlCommand(
            """
            SELECT c.relname, GREATEST(c.reltuples, 0)::bigint, pg_total_relation_size(c.oid)
              FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
             WHERE c.relkind = 'r' AND n.nspname = current_schema()
            """, this.connection);
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            var name = reader.GetString(0);
            tables.Add(new TableInfo(name, reader.GetInt64(1), reader.GetInt64(2), schemaTables != null && !schemaTables.Contains(name)));
        }

        return tables;
    }

    /// <summary>
    /// The tables the schema scripts create; null when the scripts are not beside the program.
    /// </summary>
    private static HashSet<string> ReadSchemaTableNames()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip");
        if (!File.Exists(path))
            return null;

        var names = new HashSet<string>(StringComparer.Ordinal);
        using var zip = ZipFile.OpenRead(path);
        foreach (var entry in zip.Entries.Where(e => e.Name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)))
        {
            using var text = new StreamReader(entry.Open());
            foreach (Match m in CreateTableRegex().Matches(text.ReadToEnd()))
                names.Add(m.Groups[1].Value);
        }

        return names;
    }

    public void Dispose() => this.connection.Dispose();

    [GeneratedRegex("CREATE\\s+TABLE\\s+(?:IF\\s+NOT\\s+EXISTS\\s+)?\"([^\"]+)\"", RegexOptions.IgnoreCase)]
    private static partial Regex CreateTableRegex();

    /// <summary>
    /// A table: its name, estimated row count, size in bytes (indexes included) and whether it is legacy.
    /// </summary>
    public sealed record TableInfo(string Name, long Rows, long Size, bool Legacy);
}
