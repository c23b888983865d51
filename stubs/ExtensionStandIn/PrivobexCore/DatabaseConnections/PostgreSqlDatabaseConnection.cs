// Stands in for the extension's PostgreSQL database connection of change scripts: it runs them on the database of its
// connection string with Npgsql (which the program itself uses), and keeps the database's record of run scripts in
// its table "__ChangeScripts".
using System.ComponentModel;
using Npgsql;
using Privobex.Diagnostics;
using Privobex.Extensibility.DatabaseConnections;

namespace PrivobexCore.DatabaseConnections;

[DisplayName("PostgreSQL")]
[Description("A PostgreSQL database, reached with an Npgsql connection string (Host=...;Database=...;Username=...;Password=...).")]
public sealed class PostgreSqlDatabaseConnection : DatabaseConnection
{
    public override async Task InitializeDatabaseAsync(CancellationToken cancellationToken)
    {
        await using var connection = await this.OpenAsync(cancellationToken);
        await new NpgsqlCommand("CREATE TABLE IF NOT EXISTS \"__ChangeScripts\" (\"Script_Guid\" UUID PRIMARY KEY, \"Script_Id\" INT NOT NULL, \"Script_Name\" TEXT NOT NULL, \"Executed_Date\" TIMESTAMP NOT NULL)", connection)
            .ExecuteNonQueryAsync(cancellationToken);
    }

    public override async Task<IReadOnlyCollection<Guid>> GetExecutedChangeScriptsAsync(CancellationToken cancellationToken)
    {
        await using var connection = await this.OpenAsync(cancellationToken);
        await using var reader = await new NpgsqlCommand("SELECT \"Script_Guid\" FROM \"__ChangeScripts\"", connection).ExecuteReaderAsync(cancellationToken);
        var guids = new List<Guid>();
        while (await reader.ReadAsync(cancellationToken))
            guids.Add(reader.GetGuid(0));
        return guids;
    }

    /// <summary>The script and its record run in one transaction, so a script that fails leaves neither.</summary>
    public override async Task ExecuteChangeScriptAsync(Guid scriptGuid, int scriptId, string scriptName, string scriptText, ILogSink log, CancellationToken cancellationToken)
    {
        await using var connection = await this.OpenAsync(cancellationToken);
        connection.Notice += (_, e) => log.LogInformation(e.Notice.MessageText);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        await new NpgsqlCommand(scriptText, connection, transaction).ExecuteNonQueryAsync(cancellationToken);
        await new NpgsqlCommand("INSERT INTO \"__ChangeScripts\" VALUES ($1, $2, $3, now() AT TIME ZONE 'UTC')", connection, transaction)
        {
            Parameters = { new() { Value = scriptGuid }, new() { Value = scriptId }, new() { Value = scriptName } }
        }.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    private async Task<NpgsqlConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new NpgsqlConnection(this.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
