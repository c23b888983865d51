/*
 * Imports infrastructure from a JSON payload. It deserializes and validates the model, opens a
 * transaction and reads the current infrastructure. It then creates missing environments, sets
 * environment parents, creates missing roles and creates or updates servers; after that it
 * optionally sets scoped variables and optionally deletes what the file lacks. Case-insensitive
 * name-to-id dictionaries built from the current state gain each new id as items are created, so
 * later steps resolve names created earlier in the same run. A dry run walks the same path and
 * logs each change, storing 0 or the old id in place of new ids, and rolls the transaction back at
 * the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Infrastructure;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// Imports servers, environments and roles from the JSON of <see cref="AllInfrastructureJsonModel"/> in one
    /// transaction: missing ones are created, changed ones updated, and with <see cref="IncludeVariables"/> their
    /// variables set; with <see cref="Mirror"/> whatever the JSON lacks is deleted; with <see cref="DryRun"/> the
    /// changes are only logged.
    /// </summary>
    public sealed class ImportInfrastructureExecution : GeneralExecution
    {
        [Persistent]
        public byte[] InfrastructureJson { get; set; }
        [Persistent]
        public bool IncludeVariables { get; set; }
        [Persistent]
        public bool Mirror { get; set; }
        [Persistent]
        public bool DryRun { get; set; }

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            var log = context.Log;
            AllInfrastructureJsonModel model;
            // A null payload becomes an empty stream; if deserialization yields null, the import
            // stops here with a FormatException.
            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(this.InfrastructureJson ?? []), PrivobexLib.UTF8Encoding)))
                model = new JsonSerializer().Deserialize<AllInfrastructureJsonModel>(reader) ?? throw new FormatException("The infrastructure JSON is empty.");
            // Runs before the transaction opens, so a rejected file ends the execution before any
            // database work.
            model.ValidateForImport();

            if (this.DryRun)
                log.LogInformation("Dry run: no changes are saved.");

            await using var db = new DB.Context();
            // All creates, updates and deletes below share this transaction, and the commit is the
            // last step, so an exception midway skips the commit.
            await db.BeginTransactionAsync(cancellationToken: context.CancellationToken);

            var infrastructure = await db.Infrastructure_GetInfrastructureAsync();
            // The current state is put into the same model shape as the file, so servers can be
            // compared by their serialized JSON and names mapped to ids.
            var current = new AllInfrastructureJsonModel(infrastructure);
            // Keys compare case-insensitively, matching every name comparison below; ToDictionary
            // throws if two current items share a name when case is ignored.
            var environmentIds = current.Environments.ToDictionary(e => e.Name, e => e.Id, StringComparer.OrdinalIgnoreCase);
            var roleIds = current.Roles.ToDictionary(r => r.Name, r => r.Id, StringComparer.OrdinalIgnoreCase);
            var serverIds = current.Servers.ToDictionary(s => s.Name, s => s.Id, StringComparer.OrdinalIgnoreCase);

            // New environments are created first without a parent, so every environment name is in
            // environmentIds before the next loop sets parents.
            foreach (var env in model.Environments.Where(e => !environmentIds.ContainsKey(e.Name)))
            {
                log.LogInformation("Creating environment " + env.Name);
                // In a dry run the id is 0; it is never written, because every later write is also
                // skipped in a dry run.
                environmentIds[env.Name] = this.DryRun ? 0 : (await db.Environments_CreateOrUpdateEnvironmentAsync(env.Name, null, null, null, null)).Value;
            }
            foreach (var env in model.Environments)
            {
                var old = current.Environments.FirstOrDefault(e => string.Equals(e.Name, env.Name, StringComparison.OrdinalIgnoreCase));
                // Null and empty parents count as equal, and a new environment has no old entry.
                // Example: file parent "Prod" against no current parent leads to an update, while
                // two empty parents are skipped.
                if (string.Equals(old?.ParentEnvironmentName ?? string.Empty, env.ParentEnvironmentName ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    continue;

                log.LogInformation($"Setting the parent of environment {env.Name} to {(string.IsNullOrEmpty(env.ParentEnvironmentName) ? "(none)" : env.ParentEnvironmentName)}");
                if (!this.DryRun)
                {
                    // The parent name must already be in environmentIds, from the database or from
                    // the creation loop above; the indexer throws otherwise.
                    int? parentId = string.IsNullOrEmpty(env.ParentEnvironmentName) ? null : environmentIds[env.ParentEnvironmentName];
                    await db.Environments_CreateOrUpdateEnvironmentAsync(env.Name, null, parentId, null, environmentIds[env.Name]);
                }
            }

            foreach (var role in model.Roles.Where(r => !roleIds.ContainsKey(r.Name)))
            {
                log.LogInformation("Creating role " + role.Name);
                roleIds[role.Name] = this.DryRun ? 0 : (await db.ServerRoles_CreateOrUpdateServerRoleAsync(role.Name, null, null)).Value;
            }

            // Each file server is compared with the current one by its JSON without variables, and
            // an unchanged server is skipped.
            foreach (var server in model.Servers)
            {
                // Only rows that are not marked deleted are matched, so a deleted server with the
                // same name is ignored.
                var row = infrastructure.Servers.FirstOrDefault(s => !s.Deleted_Indicator && string.Equals(s.Server_Name, server.Name, StringComparison.OrdinalIgnoreCase));
                // Given the existing row, which is null for a new server, before the model is
                // compared and serialized.
                server.SetDefaultAgentConfig(row);
                var old = current.Servers.FirstOrDefault(s => string.Equals(s.Name, server.Name, StringComparison.OrdinalIgnoreCase));
                // An unchanged server is skipped, but its id is already in serverIds from the
                // current state, so the variable step can still use it.
                if (old != null && WithoutVariables(old) == WithoutVariables(server))
                    continue;

                log.LogInformation((old == null ? "Creating server " : "Updating server ") + server.Name);
                if (this.DryRun)
                {
                    // A dry run keeps the existing id, or 0 for a server that would be created, so
                    // the variable step below matches only variables that exist.
                    serverIds[server.Name] = old?.Id ?? 0;
                    continue;
                }

                // Environments and roles are sent as comma-joined ids; a null list is passed as
                // null, and a name found in neither dictionary throws from the indexer.
                serverIds[server.Name] = (await db.Servers_CreateOrUpdateServerAsync(
                    server.Name,
                    server.GetAgentXml(),
                    server.Active is bool active ? (YNIndicator)active : (YNIndicator?)null,
                    null,
                    server.Environments == null ? null : string.Join(",", server.Environments.Select(n => environmentIds[n])),
                    server.Roles == null ? null : string.Join(",", server.Roles.Select(n => roleIds[n])),
                    null,
                    old?.Id
                )).Value;
            }

            // Runs after all environments, roles and servers are handled, so every scope id is
            // known; each call sees only variables scoped to exactly that one entity.
            if (this.IncludeVariables)
            {
                foreach (var env in model.Environments)
                    await this.SetVariablesAsync(db, log, "environment " + env.Name, env.Variables, infrastructure.Variables.Where(v => v.Environment_Id == environmentIds[env.Name] && v.ServerRole_Id == null && v.Server_Id == null), environmentIds[env.Name], null, null);
                foreach (var role in model.Roles)
                    await this.SetVariablesAsync(db, log, "role " + role.Name, role.Variables, infrastructure.Variables.Where(v => v.ServerRole_Id == roleIds[role.Name] && v.Environment_Id == null && v.Server_Id == null), null, roleIds[role.Name], null);
                foreach (var server in model.Servers)
                    await this.SetVariablesAsync(db, log, "server " + server.Name, server.Variables, infrastructure.Variables.Where(v => v.Server_Id == serverIds[server.Name] && v.Environment_Id == null && v.ServerRole_Id == null), null, null, serverIds[server.Name]);
            }

            // Names are compared case-insensitively with the file, and ids come from the state
            // read at the start; deletion runs servers first, then roles, then environments.
            if (this.Mirror)
            {
                foreach (var server in current.Servers.Where(s => !model.Servers.Any(m => string.Equals(m.Name, s.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    log.LogInformation("Deleting server " + server.Name);
                    if (!this.DryRun)
                        await db.Servers_DeleteServerAsync(server.Id);
                }
                foreach (var role in current.Roles.Where(r => !model.Roles.Any(m => string.Equals(m.Name, r.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    log.LogInformation("Deleting role " + role.Name);
                    if (!this.DryRun)
                        await db.ServerRoles_DeleteServerRoleAsync(role.Id);
                }
                foreach (var env in current.Environments.Where(e => !model.Environments.Any(m => string.Equals(m.Name, e.Name, StringComparison.OrdinalIgnoreCase))))
                {
                    log.LogInformation("Deleting environment " + env.Name);
                    if (!this.DryRun)
                        await db.Environments_DeleteEnvironmentAsync(env.Id);
                }
            }

            if (this.DryRun)
            {
                // Discards the transaction, so the closing "imported" message is not logged.
                await db.RollbackTransactionAsync();
                return;
            }

            await db.CommitTransactionAsync();
            log.LogInformation("Infrastructure imported.");
        }

        /// <summary>Sets the variables of one environment, role or server (only its own scope); with Mirror deletes the others of that scope.</summary>
        private async Task SetVariablesAsync(DB.Context db, ILogSink log, string owner, Dictionary<string, VariableValueJsonModel> wanted, IEnumerable<Data.Tables.Variables> existing, int? environmentId, int? roleId, int? serverId)
        {
            // Only rows not tied to an application, application group or deployable are managed
            // here; any such row is neither updated nor deleted.
            var rows = existing.Where(v => v.Application_Id == null && v.ApplicationGroup_Id == null && v.Deployable_Id == null).ToList();
            // A null dictionary means there is nothing to set; with Mirror on, every managed row
            // of the scope is then deleted.
            foreach (var (name, value) in wanted ?? [])
            {
                var row = rows.FirstOrDefault(v => string.Equals(v.Variable_Name, name, StringComparison.OrdinalIgnoreCase));
                // Names match case-insensitively, and a row whose value model equals the file's is
                // skipped.
                if (row != null && new VariableValueJsonModel(row).Equals(value))
                    continue;

                log.LogInformation($"Setting variable {name} of {owner}");
                // The value is stored as UTF-8 bytes, with null stored as empty; row?.Variable_Id
                // is null for a variable not yet present in this scope.
                if (!this.DryRun)
                    await db.Variables_CreateOrUpdateVariableAsync(name, value.TypeCode, PrivobexLib.UTF8Encoding.GetBytes(value.Value ?? string.Empty), environmentId, roleId, serverId, null, null, (YNIndicator)value.Sensitive, (YNIndicator)false, row?.Variable_Id);
            }

            if (!this.Mirror)
                return;

            // With a null wanted every managed row of the scope is deleted; otherwise it deletes
            // the rows whose names are missing from wanted.
            foreach (var row in rows.Where(v => wanted == null || !wanted.ContainsKey(v.Variable_Name)))
            {
                log.LogInformation($"Deleting variable {row.Variable_Name} of {owner}");
                if (!this.DryRun)
                    await db.Variables_DeleteVariableAsync(row.Variable_Id);
            }
        }

        /// <summary>
        /// Serializes a server without its Variables so servers compare on everything else; the
        /// property is restored in finally, even if serialization throws, because the same model is
        /// used again in the variable step.
        /// </summary>
        private static string WithoutVariables(ServerJsonModel server)
        {
            var variables = server.Variables;
            server.Variables = null;
            try
            {
                return JsonConvert.SerializeObject(server);
            }
            finally
            {
                server.Variables = variables;
            }
        }
    }
}
