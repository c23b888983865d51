/*
 * Imports the built-in directory's users and groups from a JSON payload. Groups missing from the
 * database are created first, before any user's group list is saved. Each user is compared with
 * the current row by display name, email, group set and password bytes, and is written only if
 * something differs. With Mirror, users and groups outside the file are deleted. No transaction is
 * opened here; writes are made one by one, and a dry run logs the same messages and skips them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Users;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions.Security
{
    /// <summary>
    /// Imports the built-in directory's users and groups from the JSON of <see cref="AllUsersJsonModel"/>: groups are
    /// created, users created or updated with their groups and, where given, their password hash and salt; with
    /// <see cref="Mirror"/> users and groups that the file lacks are deleted; with <see cref="DryRun"/> the changes are only logged.
    /// </summary>
    public sealed class ImportUsersAndGroupsExecution : GeneralExecution
    {
        [Persistent]
        public byte[] UsersJson { get; set; }
        [Persistent]
        public bool Mirror { get; set; }
        [Persistent]
        public bool DryRun { get; set; }

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            var log = context.Log;
            AllUsersJsonModel model;
            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(this.UsersJson ?? []), PrivobexLib.UTF8Encoding)))
                model = new JsonSerializer().Deserialize<AllUsersJsonModel>(reader) ?? throw new FormatException("The users JSON is empty.");
            model.ValidateForImport();

            if (this.DryRun)
                log.LogInformation("Dry run: no changes are saved.");

            // Snapshot taken before any group is created, so Mirror later deletes only groups that
            // already existed and are absent from the file.
            var existingGroups = (await DB.Users_GetGroupsAsync()).Select(g => g.Group_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var group in model.Groups.Where(g => !existingGroups.Contains(g)))
            {
                log.LogInformation("Creating group " + group);
                if (!this.DryRun)
                    DB.Users_CreateGroup(group);
            }

            var existingUsers = await DB.Users_GetUsersAsync();
            // Memberships keyed by user name, ignoring case; a user with none gets an empty
            // sequence.
            var memberships = existingUsers.UserGroups.ToLookup(g => g.User_Name, g => g.Group_Name, StringComparer.OrdinalIgnoreCase);
            foreach (var user in model.Users)
            {
                var current = existingUsers.Users.FirstOrDefault(u => string.Equals(u.User_Name, user.Name, StringComparison.OrdinalIgnoreCase));
                var groups = (user.Groups ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Display name and email are compared exactly, with null equal to null; groups are
                // compared as a case-insensitive set.
                bool sameDetails = current != null
                    && current.Display_Name == user.DisplayName
                    && current.Email_Address == user.Email
                    && memberships[user.Name].ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(groups);
                // A user without PasswordBytes in the file keeps the current password; otherwise
                // hash and salt must both match byte for byte, so a new user with a password
                // always counts as changed.
                bool samePassword = user.PasswordBytes == null
                    || (current?.Password_Bytes != null && current.Password_Bytes.AsSpan().SequenceEqual(user.PasswordBytes) && current.Salt_Bytes.AsSpan().SequenceEqual(user.SaltBytes));
                if (sameDetails && samePassword)
                    continue;

                // The "(with password)" suffix marks a password write.
                log.LogInformation((current == null ? "Creating user " : "Updating user ") + user.Name + (samePassword ? "" : " (with password)"));
                if (this.DryRun)
                    continue;

                // Groups are passed as compact XML, for example
                // <groups><group>Dev</group></groups>.
                var groupsXml = new XElement("groups", groups.Select(g => new XElement("group", g))).ToString(SaveOptions.DisableFormatting);
                DB.Users_CreateOrUpdateUser(user.Name, user.DisplayName, user.Email, groupsXml);
                // Stored after the user row is saved, and only when hash or salt differs.
                if (!samePassword)
                    BuiltInDirectory.StorePasswordBytes(user.Name, user.PasswordBytes, user.SaltBytes);
            }

            if (this.Mirror)
            {
                var fileUsers = model.Users.Select(u => u.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                // existingUsers is the snapshot taken before this run, so users created here are
                // never deleted.
                foreach (var user in existingUsers.Users.Where(u => !fileUsers.Contains(u.User_Name)))
                {
                    log.LogInformation("Deleting user " + user.User_Name);
                    if (!this.DryRun)
                        DB.Users_DeleteUser(user.User_Name);
                }

                var fileGroups = model.Groups.ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Groups created in this run are not in existingGroups, so they are never deleted
                // here.
                foreach (var group in existingGroups.Where(g => !fileGroups.Contains(g)))
                {
                    log.LogInformation("Deleting group " + group);
                    if (!this.DryRun)
                        DB.Users_DeleteGroup(group);
                }
            }

            log.LogInformation("Users and groups imported.");
        }
    }
}
