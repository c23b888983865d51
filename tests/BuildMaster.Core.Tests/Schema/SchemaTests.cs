/*
 * Runs the schema updater's console host against an empty database and checks the schema it leaves
 * behind. It compares a catalog text taken after a first and a second run, and confirms the second
 * run executes nothing. It then fills each view from a small chain of rows and reads every view
 * into the row class of the same name, one property per column. Mismatches are gathered into one
 * list, so a single run reports every view's problems together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using Privobex.Data;
using Privobex.DbUpdater;
using Xunit;
using Tables = Privobex.BuildMaster.Data.Tables;

namespace BuildMaster.Core.Tests.Schema;

[Collection("Database")]
public sealed class SchemaTests : IAsyncLifetime
{
    private readonly TestDatabase db = new();

    /// <summary>
    /// Unlike the other test classes, no scripts are applied here; each test runs the updater
    /// itself.
    /// </summary>
    public Task InitializeAsync() => this.db.InitializeAsync();
    public Task DisposeAsync() => this.db.DisposeAsync();

    /// <summary>
    /// The scripts zip is expected beside the test assembly. A nonzero exit code fails the test
    /// with the updater's error output as the message, and standard output is returned for the
    /// caller to inspect.
    /// </summary>
    private async Task<string> UpdateAsync()
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var zip = Path.Combine(AppContext.BaseDirectory, "SqlScriptsPostgres.zip");
        Assert.True(await ConsoleHost.RunAsync(["update", zip, "--platform=pgsql", "--connection-string=" + this.db.ConnectionString], output, error) == 0, error.ToString());
        return output.ToString();
    }

    /// <summary>
    /// The query builds one line per column of every table and view in the public schema, giving
    /// the name, column, formatted type and not-null flag. The lines are ordered by table name and
    /// column position, so two runs produce identical text when nothing changed.
    /// </summary>
    private async Task<string> CatalogAsync() => (string)await this.db.ScalarAsync(
        """
        SELECT string_agg(format('%s.%s %s %s', c.relname, a.attname, format_type(a.atttypid, a.atttypmod), a.attnotnull), E'\n' ORDER BY c.relname, a.attnum)
          FROM pg_class c JOIN pg_attribute a ON a.attrelid = c.oid
         WHERE c.relnamespace = 'public'::regnamespace AND c.relkind IN ('r', 'v') AND a.attnum > 0 AND NOT a.attisdropped
        """);

    [Fact]
    public async Task UpdaterCreatesTheWholeSchemaOnceAndASecondRunChangesNothing()
    {
        await this.UpdateAsync();
        var schema = await this.CatalogAsync();
        // The first run also seeds the raft with id 1, named Default.
        Assert.Equal("Default", await this.db.ScalarAsync("SELECT \"Raft_Name\" FROM \"Rafts\" WHERE \"Raft_Id\" = 1"));

        var second = await this.UpdateAsync();

        Assert.Contains("0 script(s) executed", second);
        Assert.Equal(schema, await this.CatalogAsync());
        // The second run must not insert the seed raft again.
        Assert.Equal(1L, await this.db.ScalarAsync("SELECT count(*) FROM \"Rafts\""));
    }

    /// <summary>
    /// Reads every view once into its row class with the DB layer's own conversion: each column
    /// needs a member of a fitting type, and each member a column. A small deployment is inserted
    /// first, so that the views over builds, releases and executions return a row to convert.
    /// </summary>
    [Fact]
    public async Task EachViewReadsIntoItsRowClass()
    {
        await this.UpdateAsync();
        // The rows form one chain, from application and environment through release, build and
        // promotion to an execution. The chain is completed by a test result and a manual action,
        // so each view checked by count below has one row.
        await this.db.ExecuteAsync(
            """
            INSERT INTO "Applications" ("Application_Id", "Application_Name") VALUES (1, 'App');
            INSERT INTO "Environments" ("Environment_Id", "Environment_Name") VALUES (1, 'Test');
            INSERT INTO "Releases" ("Release_Id", "Application_Id", "Release_Number", "Release_Sequence", "CreatedOn_Date") VALUES (1, 1, '1.0', 1, now());
            INSERT INTO "Builds" ("Build_Id", "Application_Id", "Release_Id", "Build_Number", "Build_Sequence", "CreatedOn_Date", "GitCommit_Hash") VALUES (1, 1, 1, '1', 1, now(), '\x0a0b');
            INSERT INTO "BuildPromotions" ("Promotion_Id", "Build_Id", "PipelineStage_Name", "PromotionStatus_Name", "Promoted_Date") VALUES (1, 1, 'Integration', 'Completed', now());
            INSERT INTO "Executions" ("Execution_Id", "ExecutionMode_Code", "ExecutionRunState_Code", "ExecutionStatus_Code", "Application_Id", "Environment_Id", "CreatedOn_Date", "Start_Date")
                 VALUES (1, 'B', 'X', NULL, 1, 1, now(), now());
            INSERT INTO "PipelineStageTargetExecutions" ("Execution_Id", "Promotion_Id", "PipelineStageTarget_Index") VALUES (1, 1, 0);
            INSERT INTO "BuildTestResults" ("Execution_Id", "Test_Sequence", "Group_Name", "Test_Name", "TestStatus_Code", "TestStarted_Date", "TestEnded_Date") VALUES (1, 1, 'Unit', 'T1', 'P', now(), now());
            INSERT INTO "ManualActions" ("Execution_Id", "ManualAction_Sequence", "ActionStarted_Date") VALUES (1, 1, now());
            """);

        var views = new List<string>();
        await using (var conn = new NpgsqlConnection(this.db.ConnectionString))
        {
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand("SELECT table_name FROM information_schema.views WHERE table_schema = 'public' ORDER BY 1", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                views.Add(reader.GetString(0));
        }
        // Requiring a known view guards against an empty list, which would make the loop below
        // pass without checking anything.
        Assert.Contains("Builds_Extended", views);

        var problems = new List<string>();
        var rowsRead = new Dictionary<string, int>();
        foreach (var view in views)
        {
            // The row class is looked up by the view's exact name in the assembly that holds
            // Tables.Builds.
            var rowType = typeof(Tables.Builds).Assembly.GetType("Privobex.BuildMaster.Data.Tables." + view);
            if (rowType is null)
            {
                problems.Add($"{view}: no row class");
                continue;
            }

            await using var conn = new NpgsqlConnection(this.db.ConnectionString);
            await conn.OpenAsync();
            await using var cmd = new NpgsqlCommand($"SELECT * FROM \"{view}\"", conn);
            await using var reader = await cmd.ExecuteReaderAsync();
            var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            // a column's member is a settable property of a plain type; the others are computed from the columns
            var properties = rowType.GetProperties().Where(p => p.SetMethod?.IsPublic == true && IsColumnType(p.PropertyType)).ToDictionary(p => p.Name);
            problems.AddRange(properties.Keys.Except(columns).Select(p => $"{view}.{p}: no column"));
            for (int i = 0; i < columns.Count; i++)
            {
                if (!properties.TryGetValue(columns[i], out var property))
                {
                    problems.Add($"{view}.{columns[i]}: no member");
                    continue;
                }

                var memberType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var columnType = reader.GetFieldType(i);
                // A YNIndicator member is allowed over a string column; every other pair of column
                // and member must have the same type once Nullable is unwrapped.
                if (memberType != columnType && !(memberType == typeof(YNIndicator) && columnType == typeof(string)))
                    problems.Add($"{view}.{columns[i]}: {columnType.Name} column, {property.PropertyType.Name} member");
            }

            int count = 0;
            while (await reader.ReadAsync())
            {
                var row = Activator.CreateInstance(rowType);
                for (int i = 0; i < columns.Count; i++)
                {
                    if (properties.TryGetValue(columns[i], out var property))
                    {
                        var value = reader.GetValue(i);
                        // A database null read into a non-nullable value type is reported, not
                        // set, because it cannot be stored.
                        if (value is DBNull && property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) is null)
                            problems.Add($"{view}.{columns[i]}: null in a non-nullable member");
                        else
                            property.SetValue(row, StrongDataReader.ConvertTo(value, property.PropertyType));
                    }
                }
                count++;
            }
            rowsRead[view] = count;
        }

        Assert.Empty(problems);
        Assert.Equal(1, rowsRead["PipelineStageTargetExecutions_Extended"]);
        Assert.Equal(1, rowsRead["Releases_Extended"]);
        Assert.Equal(1, rowsRead["BuildTestResults_TestGroupResults"]);
        Assert.Equal(1, rowsRead["ManualActionsInProgress_Extended"]);
        Assert.Equal(1, rowsRead["DatabaseInfo_Extended"]);
    }

    private static bool IsColumnType(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        // Nullable is unwrapped first, so int? counts as int. A collection or other complex
        // property returns false and is treated as computed rather than as a column.
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid) || type == typeof(byte[]) || type == typeof(YNIndicator);
    }
}
