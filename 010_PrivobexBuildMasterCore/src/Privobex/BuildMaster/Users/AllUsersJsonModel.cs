using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Users
{
    /// <summary>
    /// The users and groups of the built-in user directory as JSON for export and import; the password hash
    /// and salt go with each user unless they are hidden.
    /// </summary>
    public sealed class AllUsersJsonModel
    {
        /// <summary>
        /// Parameterless for JSON deserialization; both lists start empty.
        /// </summary>
        public AllUsersJsonModel()
        {
        }

        public AllUsersJsonModel(IEnumerable<Data.Tables.Users> users, IEnumerable<UserGroups> userGroups, IEnumerable<Groups> groups, bool hidePasswordBytes)
        {
            // Memberships are matched to users case-insensitively. A user with no membership rows
            // gets an empty list, not null.
            var memberships = userGroups.ToLookup(g => g.User_Name, g => g.Group_Name, StringComparer.OrdinalIgnoreCase);
            this.Users = users.Select(u => new UserModel
            {
                Name = u.User_Name,
                DisplayName = u.Display_Name,
                Email = u.Email_Address,
                Groups = memberships[u.User_Name].ToList(),
                PasswordBytes = hidePasswordBytes ? null : u.Password_Bytes,
                SaltBytes = hidePasswordBytes ? null : u.Salt_Bytes
            }).ToList();
            this.Groups = groups.Select(g => g.Group_Name).ToList();
        }

        public List<UserModel> Users { get; set; } = [];
        public List<string> Groups { get; set; } = [];

        /// <summary>Throws <see cref="FormatException"/> at the first thing that an import could not apply.</summary>
        public void ValidateForImport()
        {
            if (this.Users == null || this.Groups == null)
                throw new FormatException("Both Users and Groups must be given.");
            // Checked before the set is built, so a blank group name fails here rather than
            // counting as a name.
            if (this.Groups.Any(string.IsNullOrWhiteSpace))
                throw new FormatException("Every group needs a name.");

            // Group and user names are compared case-insensitively, so "Dev" and "dev" count as
            // one.
            var groups = new HashSet<string>(this.Groups, StringComparer.OrdinalIgnoreCase);
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var user in this.Users)
            {
                if (string.IsNullOrWhiteSpace(user?.Name))
                    throw new FormatException("Every user needs a name.");
                if (!names.Add(user.Name))
                    throw new FormatException($"The user {user.Name} is given more than once.");
                // Only both or neither is accepted; a hash without its salt, or a salt alone, is
                // rejected.
                if ((user.PasswordBytes == null) != (user.SaltBytes == null))
                    throw new FormatException($"The user {user.Name} needs both PasswordBytes and SaltBytes, or neither.");
                var unknown = user.Groups?.FirstOrDefault(g => !groups.Contains(g ?? string.Empty));
                if (unknown != null)
                    throw new FormatException($"The user {user.Name} is in a group that is not in the file: {unknown}.");
            }
        }

        public void Write(TextWriter writer, bool indented)
        {
            var serializer = new JsonSerializer { Formatting = indented ? Formatting.Indented : Formatting.None, NullValueHandling = NullValueHandling.Ignore };
            serializer.Serialize(writer, this);
        }

        public override string ToString()
        {
            using var writer = new StringWriter();
            this.Write(writer, true);
            return writer.ToString();
        }

        public sealed class UserModel
        {
            public string Name { get; set; }
            public string DisplayName { get; set; }
            public string Email { get; set; }
            public List<string> Groups { get; set; } = [];
            public byte[] PasswordBytes { get; set; }
            public byte[] SaltBytes { get; set; }
        }
    }
}
