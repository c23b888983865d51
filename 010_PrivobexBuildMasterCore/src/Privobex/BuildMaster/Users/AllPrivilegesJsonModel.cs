using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Security;

namespace Privobex.BuildMaster.Users
{
    /// <summary>
    /// The roles with their tasks and the privileges that grant or deny them, as JSON for export and import;
    /// applications, groups and environments are named, so the file moves between installations.
    /// </summary>
    public sealed class AllPrivilegesJsonModel
    {
        /// <summary>
        /// Parameterless for JSON deserialization; both lists start empty.
        /// </summary>
        public AllPrivilegesJsonModel()
        {
        }

        public AllPrivilegesJsonModel(IEnumerable<RoleTasks_Extended> roleTasks, IEnumerable<Privileges_Extended> privileges)
        {
            // Roles come only from role-task rows, so a role with no tasks is not exported.
            this.Roles = roleTasks.GroupBy(t => t.Role_Name)
                .Select(g => new RoleModel { Name = g.Key, Tasks = g.Select(t => t.Task_Name).ToList() })
                .ToList();
            // Only "U" maps to User and only "D" to Deny; any other code becomes Group or Grant.
            this.Privileges = privileges.Select(p => new PrivilegeModel
            {
                Role = p.Role_Name,
                PrincipalType = p.PrincipalType_Code == "U" ? "User" : "Group",
                PrincipalName = p.Principal_Name,
                ApplicationGroup = p.ApplicationGroup_Name,
                Application = p.Application_Name,
                Environment = p.Environment_Name,
                Type = p.PrivilegeType_Code == "D" ? "Deny" : "Grant"
            }).ToList();
        }

        public List<RoleModel> Roles { get; set; } = [];
        public List<PrivilegeModel> Privileges { get; set; } = [];

        /// <summary>Throws <see cref="FormatException"/> at the first thing that an import could not apply.</summary>
        public void ValidateForImport()
        {
            // The lists default to empty, so they are null only when the JSON sets them to null
            // explicitly.
            if (this.Roles == null || this.Privileges == null)
                throw new FormatException("Both Roles and Privileges must be given.");

            // Role names are unique case-insensitively, so "Admin" and "admin" in one file are
            // rejected as a repeat.
            var roleNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var role in this.Roles)
            {
                if (string.IsNullOrWhiteSpace(role?.Name))
                    throw new FormatException("Every role needs a name.");
                if (!roleNames.Add(role.Name))
                    throw new FormatException($"The role {role.Name} is given more than once.");
                // Task names are case-sensitive. IsDefined also rejects a number such as "99",
                // which TryParse would accept for any enum. A null Tasks list passes.
                var unknown = role.Tasks?.FirstOrDefault(t => !Enum.TryParse<BuildMasterSecuredTask>(t, false, out var task) || !Enum.IsDefined(task));
                if (unknown != null)
                    throw new FormatException($"The role {role.Name} names an unknown task: {unknown}.");
            }

            foreach (var p in this.Privileges)
            {
                if (p == null || string.IsNullOrWhiteSpace(p.PrincipalName))
                    throw new FormatException("Every privilege needs a principal name.");
                // A null role is looked up as an empty name, which never matches, because blank
                // role names were rejected above.
                if (!roleNames.Contains(p.Role ?? string.Empty))
                    throw new FormatException($"The privilege of {p.PrincipalName} names a role that is not in the file: {p.Role}.");
                // Exact and case-sensitive: "user" fails here.
                if (p.PrincipalType is not ("User" or "Group"))
                    throw new FormatException($"The privilege of {p.PrincipalName} has a principal type other than User or Group: {p.PrincipalType}.");
                if (p.Type is not ("Grant" or "Deny"))
                    throw new FormatException($"The privilege of {p.PrincipalName} has a type other than Grant or Deny: {p.Type}.");
            }
        }

        public void Write(TextWriter writer, bool indented)
        {
            // Nulls are left out, so a privilege with no application, group or environment has no
            // such keys in the file.
            var serializer = new JsonSerializer { Formatting = indented ? Formatting.Indented : Formatting.None, NullValueHandling = NullValueHandling.Ignore };
            serializer.Serialize(writer, this);
        }

        public override string ToString()
        {
            using var writer = new StringWriter();
            this.Write(writer, true);
            return writer.ToString();
        }

        public sealed class RoleModel
        {
            public string Name { get; set; }
            public List<string> Tasks { get; set; } = [];
        }

        public sealed class PrivilegeModel
        {
            public string Role { get; set; }
            /// <summary>User or Group.</summary>
            public string PrincipalType { get; set; }
            public string PrincipalName { get; set; }
            public string ApplicationGroup { get; set; }
            public string Application { get; set; }
            public string Environment { get; set; }
            /// <summary>Grant or Deny.</summary>
            public string Type { get; set; }
        }
    }
}
