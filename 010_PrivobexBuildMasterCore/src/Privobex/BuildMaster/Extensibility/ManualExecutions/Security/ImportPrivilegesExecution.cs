/*
 * Imports security roles and privileges from a JSON payload in three passes: roles, then
 * privileges, then removals when Mirror is set. Roles are compared by their task sets and written
 * through this installation's task ids. Each privilege is reduced to a string key of its fields
 * and added only when no current privilege has that key. No transaction is opened here: each
 * change is saved as it is made, and a dry run just skips the writes. The user cache is
 * invalidated at the end of a run that is not a dry run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Users;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions.Security
{
    /// <summary>
    /// Imports roles (tasks) and privileges from the JSON of <see cref="AllPrivilegesJsonModel"/>: roles are created or
    /// given the file's tasks, missing privileges are added; with <see cref="Mirror"/> roles and privileges that the
    /// file lacks are removed; with <see cref="DryRun"/> the changes are only logged.
    /// </summary>
    public sealed class ImportPrivilegesExecution : GeneralExecution
    {
        [Persistent]
        public byte[] PrivilegesJson { get; set; }
        [Persistent]
        public bool Mirror { get; set; }
        [Persistent]
        public bool DryRun { get; set; }

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            var log = context.Log;
            AllPrivilegesJsonModel model;
            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(this.PrivilegesJson ?? []), PrivobexLib.UTF8Encoding)))
                model = new JsonSerializer().Deserialize<AllPrivilegesJsonModel>(reader) ?? throw new FormatException("The privileges JSON is empty.");
            model.ValidateForImport();

            if (this.DryRun)
                log.LogInformation("Dry run: no changes are saved.");

            // Case-insensitive maps from names; roleIds starts with the current roles and gains
            // the ids of created roles, so privileges can refer to roles from the same file.
            var taskIds = DB.Security_GetTasks().ToDictionary(t => t.Task_Name, t => t.Task_Id, StringComparer.OrdinalIgnoreCase);
            var roles = DB.Security_GetRoles().ToDictionary(r => r.Role_Name, StringComparer.OrdinalIgnoreCase);
            var roleIds = roles.ToDictionary(r => r.Key, r => (int?)r.Value.Role_Id, StringComparer.OrdinalIgnoreCase);
            // Indexing the lookup with a role that has no tasks returns an empty sequence, so a
            // new role compares without error.
            var existingRoleTasks = (await DB.Security_GetRoleTasksAsync()).ToLookup(t => t.Role_Name, t => t.Task_Name, StringComparer.OrdinalIgnoreCase);

            foreach (var role in model.Roles)
            {
                // Duplicate task names collapse ignoring case, so ["Deploy", "deploy"] counts as
                // one task.
                var tasks = (role.Tasks ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                roles.TryGetValue(role.Name, out var existing);
                // An existing role with exactly these tasks, in any order, is left unchanged.
                if (existing != null && new HashSet<string>(existingRoleTasks[role.Name], StringComparer.OrdinalIgnoreCase).SetEquals(tasks))
                    continue;

                // A role naming a task unknown here is skipped as a whole; a new role skipped this
                // way has no id, so its privileges are skipped later with a warning.
                var missingTask = tasks.FirstOrDefault(t => !taskIds.ContainsKey(t));
                if (missingTask != null)
                {
                    log.LogWarning($"Role {role.Name} is skipped: the task {missingTask} is not in this installation.");
                    continue;
                }

                log.LogInformation((existing == null ? "Creating role " : "Updating the tasks of role ") + role.Name + ": " + string.Join(", ", tasks));
                if (!this.DryRun)
                    roleIds[role.Name] = DB.Security_CreateOrUpdateRole(existing?.Role_Id, role.Name, existing?.Role_Description, string.Join(",", tasks.Select(t => taskIds[t])));
            }

            var groups = DB.ApplicationGroups_GetApplicationGroups().ToDictionary(g => g.ApplicationGroup_Name, g => g.ApplicationGroup_Id, StringComparer.OrdinalIgnoreCase);
            var applications = (await DB.Applications_GetApplicationsAsync()).ToDictionary(a => a.Application_Name, a => a.Application_Id, StringComparer.OrdinalIgnoreCase);
            var environments = DB.Environments_GetEnvironments().ToDictionary(e => e.Environment_Name, e => e.Environment_Id, StringComparer.OrdinalIgnoreCase);

            var current = await DB.Security_GetPrivilegesAsync();
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in model.Privileges)
            {
                // Principal and privilege types become the row codes: "User" gives U and anything
                // else G; "Deny" gives D and anything else G. Example: Key("R", "U", "p", null,
                // "App", null, "G") gives "R\nU\np\n\nApp\n\nG".
                var key = Key(p.Role, p.PrincipalType == "User" ? "U" : "G", p.PrincipalName, p.ApplicationGroup, p.Application, p.Environment, p.Type == "Deny" ? "D" : "G");
                // A privilege repeated in the file is handled once.
                if (!wanted.Add(key))
                    continue;
                // A privilege is skipped when its key equals that of any current privilege,
                // ignoring case.
                if (current.Any(c => string.Equals(Key(c.Role_Name, c.PrincipalType_Code, c.Principal_Name, c.ApplicationGroup_Name, c.Application_Name, c.Environment_Name, c.PrivilegeType_Code), key, StringComparison.OrdinalIgnoreCase)))
                    continue;

                int? groupId = null, applicationId = null, environmentId = null;
                // Short-circuits: the first named group, application or environment that does not
                // exist logs a warning and skips the privilege; empty names leave the id null.
                if (!Lookup(groups, p.ApplicationGroup, "application group", ref groupId, p, log)
                    || !Lookup(applications, p.Application, "application", ref applicationId, p, log)
                    || !Lookup(environments, p.Environment, "environment", ref environmentId, p, log))
                    continue;

                log.LogInformation($"Adding {p.Type} of {p.Role} to {p.PrincipalType} {p.PrincipalName}.");
                if (!this.DryRun)
                {
                    // Checked only outside a dry run, so a dry run logs an add even for a role
                    // that would not exist.
                    if (!roleIds.TryGetValue(p.Role, out var roleId) || roleId == null)
                    {
                        log.LogWarning($"The privilege of {p.PrincipalName} is skipped: role {p.Role} was not created.");
                        continue;
                    }

                    DB.Security_AddPrivilege(null, p.PrincipalName, p.PrincipalType == "User" ? "U" : "G", roleId, groupId, applicationId, environmentId, p.Type == "Deny" ? "D" : "G");
                }
            }

            if (this.Mirror)
            {
                foreach (var c in current)
                {
                    // wanted holds the key of every privilege in the file, including those skipped
                    // for missing targets, so a matching current privilege is not removed either.
                    if (wanted.Contains(Key(c.Role_Name, c.PrincipalType_Code, c.Principal_Name, c.ApplicationGroup_Name, c.Application_Name, c.Environment_Name, c.PrivilegeType_Code)))
                        continue;

                    log.LogInformation($"Removing {(c.PrivilegeType_Code == "D" ? "Deny" : "Grant")} of {c.Role_Name} from {c.Principal_Name}.");
                    if (!this.DryRun)
                        await DB.Security_RemovePrivilegeAsync(c.Privilege_Id);
                }

                var fileRoles = new HashSet<string>(model.Roles.Select(r => r.Name), StringComparer.OrdinalIgnoreCase);
                // roles is the snapshot taken at the start, so roles created in this run never
                // appear here, and roles named in the file are kept even if they were skipped.
                foreach (var role in roles.Values.Where(r => !fileRoles.Contains(r.Role_Name)))
                {
                    log.LogInformation("Deleting role " + role.Role_Name);
                    if (!this.DryRun)
                        DB.Security_DeleteRole(role.Role_Id);
                }
            }

            // Cleared only when changes may have been written.
            if (!this.DryRun)
                UserContext.InvalidateCache();
            log.LogInformation("Privileges imported.");
        }

        /// <summary>
        /// Joins the fields with a newline and maps null to empty, so a null field and an empty
        /// field give the same key.
        /// </summary>
        private static string Key(params string[] parts) => string.Join("\n", parts.Select(p => p ?? string.Empty));

        /// <summary>
        /// Returns true with id unchanged for an empty name (no scope), true with the found id, and
        /// false with a warning when the name does not exist.
        /// </summary>
        private static bool Lookup(Dictionary<string, int> ids, string name, string kind, ref int? id, AllPrivilegesJsonModel.PrivilegeModel p, ILogSink log)
        {
            if (string.IsNullOrEmpty(name))
                return true;
            if (ids.TryGetValue(name, out var found))
            {
                id = found;
                return true;
            }

            log.LogWarning($"The privilege of {p.PrincipalName} is skipped: {kind} {name} does not exist.");
            return false;
        }
    }
}
