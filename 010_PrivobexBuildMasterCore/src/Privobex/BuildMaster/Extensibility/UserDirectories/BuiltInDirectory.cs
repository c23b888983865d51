using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Extensibility.UserDirectories
{
    /// <summary>
    /// The user directory kept in BuildMaster's own database: users and groups of the Users, Groups and
    /// UserGroups tables, each user's password stored as a salted PBKDF2 hash.
    /// </summary>
    [DisplayName("Built-in")]
    [Description("Users and groups are managed in BuildMaster.")]
    public sealed class BuiltInDirectory : UserDirectory
    {
        private const int SaltLength = 16;
        private const int HashLength = 32;
        private const int Iterations = 100_000;

        /// <summary>The user of this name, or null when the directory has no such user.</summary>
        public static IUserDirectoryUser GetUser(string userName) => Read(userName).user;

        /// <summary>
        /// The user of this name when <paramref name="password"/> is its password; null for an unknown
        /// user, a wrong password, or a user that has no password set.
        /// </summary>
        public static IUserDirectoryUser GetUser(string userName, string password)
        {
            var (row, user) = Read(userName);
            if (row?.Password_Bytes == null || row.Salt_Bytes == null || password == null)
                return null;

            return CryptographicOperations.FixedTimeEquals(Hash(password, row.Salt_Bytes), row.Password_Bytes) ? user : null;
        }

        public override RichDescription GetDescription() => new("Users and groups managed in BuildMaster");

        /// <summary>Users and groups whose name contains <paramref name="searchTerm"/>, ignoring case; all of them for an empty term.</summary>
        public override async IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string searchTerm)
        {
            bool Matches(string name) => string.IsNullOrEmpty(searchTerm) || name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase);

            var users = await DB.Users_GetUsersAsync().ConfigureAwait(false);
            foreach (var u in users.Users.Where(u => Matches(u.User_Name)))
                yield return new BuiltInUser(u, users.UserGroups);
            foreach (var g in (await DB.Users_GetGroupsAsync().ConfigureAwait(false)).Where(g => Matches(g.Group_Name)))
                yield return new BuiltInGroup(g.Group_Name);
        }
        public override ValueTask<IUserDirectoryUser> TryGetUserAsync(string userName) => ValueTask.FromResult(GetUser(userName));
        public override ValueTask<IUserDirectoryUser> TryGetAndValidateUserAsync(string userName, string password) => ValueTask.FromResult(GetUser(userName, password));

        /// <summary>
        /// Stores a new salt and hash of <paramref name="password"/> for the existing user of this name,
        /// within <paramref name="transaction"/> when one is given.
        /// </summary>
        public static void SetPassword(string userName, string password, NpgsqlTransaction transaction = null)
        {
            ArgumentException.ThrowIfNullOrEmpty(userName);
            ArgumentNullException.ThrowIfNull(password);

            var salt = RandomNumberGenerator.GetBytes(SaltLength);
            if (StorePasswordBytes(userName, Hash(password, salt), salt, transaction) == 0)
                throw new ArgumentException($"There is no built-in user named {userName}.", nameof(userName));
        }

        /// <summary>
        /// Stores a password hash and its salt as they are for the user of this name, within
        /// <paramref name="transaction"/> when one is given; returns the number of users updated.
        /// </summary>
        internal static int StorePasswordBytes(string userName, byte[] hash, byte[] salt, NpgsqlTransaction transaction = null)
        {
            const string sql = "UPDATE \"Users\" SET \"Password_Bytes\" = $1, \"Salt_Bytes\" = $2 WHERE \"User_Name\" = $3";
            if (transaction != null)
                return Update(transaction.Connection, transaction);

            using var conn = new NpgsqlConnection(SharedConfig.PostgresConnectionString);
            conn.Open();
            return Update(conn, null);

            int Update(NpgsqlConnection conn, NpgsqlTransaction tran)
            {
                using var cmd = new NpgsqlCommand(sql, conn, tran);
                cmd.Parameters.Add(new NpgsqlParameter { Value = hash });
                cmd.Parameters.Add(new NpgsqlParameter { Value = salt });
                cmd.Parameters.Add(new NpgsqlParameter { Value = userName });
                return cmd.ExecuteNonQuery();
            }
        }

        private static (Data.Tables.Users row, IUserDirectoryUser user) Read(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return default;

            var users = DB.Users_GetUsers(userName);
            var row = users.Users.FirstOrDefault();
            return row == null ? default : (row, new BuiltInUser(row, users.UserGroups));
        }

        private static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Iterations, HashAlgorithmName.SHA256, HashLength);

        /// <summary>A user of the built-in directory; besides its own groups it belongs to Everyone and Authenticated.</summary>
        private sealed class BuiltInUser(Data.Tables.Users row, IEnumerable<UserGroups> memberships) : IUserDirectoryUser
        {
            private readonly string[] groups = memberships.Where(m => m.User_Name == row.User_Name).Select(m => m.Group_Name).ToArray();

            public string Name => row.User_Name;
            public string DisplayName => string.IsNullOrEmpty(row.Display_Name) ? row.User_Name : row.Display_Name;
            public string EmailAddress => row.Email_Address;

            public bool IsMemberOfGroup(string groupName)
                => this.groups.Contains(groupName, StringComparer.OrdinalIgnoreCase)
                || string.Equals(groupName, EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(groupName, AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase);

            public bool Equals(IUserDirectoryUser other) => other is BuiltInUser && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
            public override bool Equals(object obj) => this.Equals(obj as IUserDirectoryUser);
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
            public override string ToString() => this.Name;
        }

        private sealed class BuiltInGroup(string name) : IUserDirectoryGroup
        {
            public string Name => name;
            public string DisplayName => name;

            public bool Equals(IUserDirectoryGroup other) => other is BuiltInGroup && string.Equals(name, other.Name, StringComparison.OrdinalIgnoreCase);
            public override bool Equals(object obj) => this.Equals(obj as IUserDirectoryGroup);
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(name);
            public override string ToString() => name;
        }
    }
}
