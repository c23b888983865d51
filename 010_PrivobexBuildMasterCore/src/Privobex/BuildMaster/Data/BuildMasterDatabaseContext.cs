/*
 * Runs PostgreSQL routines through Npgsql and manages the connection and transaction they share.
 * Each public sync and async method calls a private async one with a sync flag, so one code path
 * either blocks on Npgsql's synchronous calls or awaits its async ones. BeginTransaction pins one
 * connection until CommitTransaction or RollbackTransaction, which then release it unless the
 * context keeps it open. Outside a transaction, a context that doesn't keep its connection gives
 * each call a pooled connection of its own. Disposing closes whatever transaction and connection
 * remain.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Npgsql;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

/// <summary>
/// Calls the database's routines by name with positional arguments: procedures with
/// <c>CALL "Name"($1,…)</c>, functions with <c>SELECT * FROM "Name"($1,…)</c>. Results are read
/// whole and handed back as a <see cref="StrongDataReader"/>.
/// </summary>
public abstract class BuildMasterDatabaseContext : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Set at construction; decides whether calls reuse the shared connection and whether
    /// ReleaseAsync may close it.
    /// </summary>
    private readonly bool keepConnectionOpen;
    /// <summary>
    /// The shared connection, opened lazily by OpenAsync. Explicit transactions use it, and so does
    /// every call when keepConnectionOpen is true.
    /// </summary>
    private NpgsqlConnection connection;
    /// <summary>
    /// The open explicit transaction, null when there is none; only one can be open at a time.
    /// </summary>
    private NpgsqlTransaction transaction;

    /// <param name="keepConnectionOpen">When true, one connection serves every call until the
    /// context is disposed; when false, each call takes a pooled connection and returns it, unless a
    /// transaction is open.</param>
    protected BuildMasterDatabaseContext(bool keepConnectionOpen)
    {
        this.keepConnectionOpen = keepConnectionOpen;
    }

    /// <summary>Command timeout in seconds; null keeps the connection's default.</summary>
    public int? Timeout { get; set; }

    /// <summary>
    /// Read each time a new connection opens, so a missing connection string fails when a
    /// connection is first needed, not at construction.
    /// </summary>
    protected virtual string ConnectionString => string.IsNullOrEmpty(SharedConfig.PostgresConnectionString)
        ? throw new InvalidOperationException("No PostgreSQL connection string is configured.")
        : SharedConfig.PostgresConnectionString;

    /// <summary>
    /// These synchronous wrappers pass sync=true, so the shared code calls Npgsql's blocking
    /// methods and GetResult does not wait on real asynchronous work.
    /// </summary>
    public void BeginTransaction(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted) => this.BeginTransactionAsync(isolationLevel, true, default).GetAwaiter().GetResult();
    public Task BeginTransactionAsync(IsolationLevel isolationLevel = IsolationLevel.ReadCommitted, CancellationToken cancellationToken = default) => this.BeginTransactionAsync(isolationLevel, false, cancellationToken);
    public void CommitTransaction() => this.EndTransactionAsync(true, true).GetAwaiter().GetResult();
    public Task CommitTransactionAsync() => this.EndTransactionAsync(true, false);
    public void RollbackTransaction() => this.EndTransactionAsync(false, true).GetAwaiter().GetResult();
    public Task RollbackTransactionAsync() => this.EndTransactionAsync(false, false);

    public StrongDataReader Execute(string name, GenericDbParameter[] parameters, DatabaseCommandReturnType returnType) => this.ExecuteAsync(name, parameters, returnType, true, default).GetAwaiter().GetResult();
    public Task<StrongDataReader> ExecuteAsync(string name, GenericDbParameter[] parameters, DatabaseCommandReturnType returnType, CancellationToken cancellationToken = default) => this.ExecuteAsync(name, parameters, returnType, false, cancellationToken);

    private async Task BeginTransactionAsync(IsolationLevel isolationLevel, bool sync, CancellationToken cancellationToken)
    {
        // Nested transactions are rejected.
        if (this.transaction is not null)
            throw new InvalidOperationException("A transaction is already open.");
        // The transaction's connection becomes the shared connection, so every call made inside
        // the transaction runs on it.
        var conn = await this.OpenAsync(sync, cancellationToken);
        this.transaction = sync ? conn.BeginTransaction(isolationLevel) : await conn.BeginTransactionAsync(isolationLevel, cancellationToken);
    }

    private async Task EndTransactionAsync(bool commit, bool sync)
    {
        // The field is cleared before commit or rollback, so even a failing commit leaves the
        // context with no transaction, and a new one can begin.
        var tran = this.transaction ?? throw new InvalidOperationException("No transaction is open.");
        this.transaction = null;
        try
        {
            if (commit)
            {
                if (sync) tran.Commit(); else await tran.CommitAsync();
            }
            else
            {
                if (sync) tran.Rollback(); else await tran.RollbackAsync();
            }
        }
        finally
        {
            // Whatever the outcome, the transaction is disposed, and ReleaseAsync then closes the
            // connection unless it is kept open.
            await tran.DisposeAsync();
            await this.ReleaseAsync();
        }
    }

    private async Task<NpgsqlConnection> OpenAsync(bool sync, CancellationToken cancellationToken)
    {
        // Reuses the shared connection when one exists and opens one only on first need.
        if (this.connection is null)
            this.connection = await this.OpenNewAsync(sync, cancellationToken);
        return this.connection;
    }

    private async Task<NpgsqlConnection> OpenNewAsync(bool sync, CancellationToken cancellationToken)
    {
        var conn = new NpgsqlConnection(this.ConnectionString);
        if (sync) conn.Open(); else await conn.OpenAsync(cancellationToken);
        return conn;
    }

    private async ValueTask ReleaseAsync()
    {
        // The connection is kept while the context holds it open or a transaction still needs it,
        // and there is nothing to do when none is open.
        if (this.keepConnectionOpen || this.transaction is not null || this.connection is null)
            return;
        var conn = this.connection;
        this.connection = null;
        await conn.DisposeAsync();
    }

    private async Task<StrongDataReader> ExecuteAsync(string name, GenericDbParameter[] parameters, DatabaseCommandReturnType returnType, bool sync, CancellationToken cancellationToken)
    {
        // Arguments are positional: three parameters give "$1, $2, $3", so a procedure Foo becomes
        // CALL "Foo"($1, $2, $3); no parameters give "Foo"().
        var args = string.Join(", ", parameters.Select((_, i) => "$" + (i + 1)));
        // NonQuery CALLs a procedure, Scalar selects a function's single value, and every other
        // return type reads a function's rows with SELECT * FROM.
        var sql = returnType switch
        {
            DatabaseCommandReturnType.NonQuery => $"CALL \"{name}\"({args})",
            DatabaseCommandReturnType.Scalar => $"SELECT \"{name}\"({args})",
            _ => $"SELECT * FROM \"{name}\"({args})"
        };

        // Without a transaction or a kept connection, each call has a pooled connection of its
        // own, so that one context (such as DB.Context.Default) can serve several threads.
        bool ownConnection = this.transaction is null && !this.keepConnectionOpen;
        // A connection of the call's own is opened fresh and disposed in the finally block; the
        // shared one is reused and left open.
        var conn = ownConnection ? await this.OpenNewAsync(sync, cancellationToken) : await this.OpenAsync(sync, cancellationToken);
        // Refcursors live only inside a transaction, so a result-set call without one gets its own.
        NpgsqlTransaction localTransaction = null;
        // Only ReaderSet calls made outside an explicit transaction get a local one; inside an
        // explicit transaction, the cursors use that transaction.
        if (returnType == DatabaseCommandReturnType.ReaderSet && this.transaction is null)
            localTransaction = sync ? conn.BeginTransaction() : await conn.BeginTransactionAsync(cancellationToken);

        try
        {
            // The command joins the explicit transaction when there is one, else the local one,
            // else none.
            await using var cmd = new NpgsqlCommand(sql, conn, this.transaction ?? localTransaction);
            if (this.Timeout.HasValue)
                cmd.CommandTimeout = this.Timeout.Value;
            // Parameters are added unnamed and in order, matching the $n placeholders.
            foreach (var p in parameters)
                cmd.Parameters.Add(new NpgsqlParameter { Value = ToDbValue(p.Value) });

            StrongDataReader result;
            if (returnType == DatabaseCommandReturnType.NonQuery)
            {
                if (sync) cmd.ExecuteNonQuery(); else await cmd.ExecuteNonQueryAsync(cancellationToken);
                // A non-query gives back an empty reader.
                result = new StrongDataReader([]);
            }
            else if (returnType == DatabaseCommandReturnType.Scalar)
            {
                var value = sync ? cmd.ExecuteScalar() : await cmd.ExecuteScalarAsync(cancellationToken);
                // A database NULL scalar comes back as null.
                result = new StrongDataReader([], value is DBNull ? null : value);
            }
            else
            {
                var first = await ReadSetAsync(cmd, sync, cancellationToken);
                var sets = new List<StrongDataReader.ResultSet>();
                // When a ReaderSet call returns a single refcursor column, each row names a
                // cursor, and FETCH ALL reads each cursor into its own result set in row order;
                // otherwise the first result is the only set.
                if (returnType == DatabaseCommandReturnType.ReaderSet && first.IsCursorList)
                {
                    foreach (var row in first.Set.Rows)
                    {
                        // The cursor name is quoted, with any double quote in it doubled, so the
                        // name stays one identifier.
                        await using var fetch = new NpgsqlCommand($"FETCH ALL FROM \"{((string)row[0]).Replace("\"", "\"\"")}\"", conn, this.transaction ?? localTransaction);
                        sets.Add((await ReadSetAsync(fetch, sync, cancellationToken)).Set);
                    }
                }
                else
                {
                    sets.Add(first.Set);
                }
                result = new StrongDataReader(sets);
            }

            // The local transaction is committed only after every cursor has been read; if
            // anything throws first, the finally block disposes it without committing.
            if (localTransaction is not null)
            {
                if (sync) localTransaction.Commit(); else await localTransaction.CommitAsync(cancellationToken);
            }
            return result;
        }
        finally
        {
            if (localTransaction is not null)
                await localTransaction.DisposeAsync();
            if (ownConnection)
                await conn.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads a command's whole result into memory: the column names, every row's values, and
    /// whether the result is a single refcursor column.
    /// </summary>
    private static async Task<(StrongDataReader.ResultSet Set, bool IsCursorList)> ReadSetAsync(NpgsqlCommand cmd, bool sync, CancellationToken cancellationToken)
    {
        await using var reader = sync ? cmd.ExecuteReader() : await cmd.ExecuteReaderAsync(cancellationToken);
        var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        // A single column of type refcursor marks a list of cursor names for ExecuteAsync to
        // fetch.
        bool isCursorList = reader.FieldCount == 1 && reader.GetDataTypeName(0) == "refcursor";
        var rows = new List<object[]>();
        while (sync ? reader.Read() : await reader.ReadAsync(cancellationToken))
        {
            var values = new object[reader.FieldCount];
            reader.GetValues(values);
            rows.Add(values);
        }
        return (new StrongDataReader.ResultSet(columns, rows), isCursorList);
    }

    /// <summary>
    /// Turns an argument into a value Npgsql sends: enums as their number, binary wrappers as
    /// bytes, XML as text, and any other type of the code's own as its string form.
    /// </summary>
    private static object ToDbValue(object value) => value switch
    {
        null => DBNull.Value,
        Enum e => Convert.ToInt32(e),
        VarBinaryInput b => (object)b.Bytes ?? DBNull.Value,
        char c => c.ToString(),
        // the routines take timestamp (without time zone): Npgsql would send a UTC DateTime as timestamptz
        DateTime d => DateTime.SpecifyKind(d, DateTimeKind.Unspecified),
        string or bool or byte or short or int or long or float or double or decimal or DateTimeOffset or TimeSpan or Guid or byte[] => value,
        XNode x => x.ToString(),
        _ => value.ToString()
    };

    /// <summary>
    /// Blocks until DisposeAsync completes.
    /// </summary>
    public void Dispose() => this.DisposeAsync().AsTask().GetAwaiter().GetResult();

    public async ValueTask DisposeAsync()
    {
        // Disposes any open transaction without committing, then closes the shared connection,
        // whatever keepConnectionOpen says.
        var tran = this.transaction;
        this.transaction = null;
        if (tran is not null)
            await tran.DisposeAsync();
        if (this.connection is not null)
        {
            await this.connection.DisposeAsync();
            this.connection = null;
        }
        GC.SuppressFinalize(this);
    }
}
