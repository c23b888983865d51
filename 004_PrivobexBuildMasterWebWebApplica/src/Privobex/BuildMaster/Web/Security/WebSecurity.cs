using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security.UserDirectories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>
    /// The user directories of the UserDirectories table (each row's configuration is the persisted directory object), and
    /// users and groups looked up in the enabled ones, in their order. Cached until <see cref="ClearCache"/>.
    /// </summary>
    internal static class WebSecurity
    {
        private static Lazy<List<(Privobex.BuildMaster.Data.Tables.UserDirectories, UserDirectory)>> userDirectories = new(LoadUserDirectories);
        private static readonly ConcurrentDictionary<string, IUserDirectoryUser> users = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Every directory row with its directory; the directory is null when its configuration can't be loaded.</summary>
        public static Lazy<List<(Privobex.BuildMaster.Data.Tables.UserDirectories, UserDirectory)>> UserDirectories => userDirectories;

        /// <summary>The enabled directories in order; throws <see cref="UserDirectoryLoadException"/> for one that can't be loaded.</summary>
        public static IEnumerable<UserDirectory> ActiveUserDirectories
        {
            get
            {
                foreach (var (row, directory) in UserDirectories.Value.Where(d => d.Item1.Enabled_Indicator == true))
                {
                    if (directory == null)
                        throw new UserDirectoryLoadException(row.UserDirectory_Id, row.UserDirectory_Name, null);
                    yield return directory;
                }
            }
        }

        public static int BuiltInDirectoryId => UserDirectories.Value.First(d => d.Item2 is BuiltInDirectory).Item1.UserDirectory_Id;
        public static bool BuiltInActive => UserDirectories.Value.Any(d => d.Item2 is BuiltInDirectory && d.Item1.Enabled_Indicator == true);
        public static bool UsingOnlyBuiltIn => UserDirectories.Value.Where(d => d.Item1.Enabled_Indicator == true).All(d => d.Item2 is BuiltInDirectory);

        /// <summary>The built-in Admin user still signs in with the password Admin.</summary>
        public static bool DefaultAdminCredentialsEnabled => BuiltInActive && BuiltInDirectory.GetUser("Admin", "Admin") != null;

        public static IUserDirectoryUser UserInfo => WebUserContext.UserInfo;

        /// <summary>Directories, users and privileges are read again on next use.</summary>
        public static void ClearCache()
        {
            userDirectories = new(LoadUserDirectories);
            users.Clear();
            UserContext.InvalidateCache();
        }

        public static IUserDirectoryUser GetUser(string userName)
        {
            if (string.IsNullOrEmpty(userName))
                return null;
            return ActiveUserDirectories.Select(d => d.TryGetUserAsync(userName).AsTask().GetAwaiter().GetResult()).FirstOrDefault(u => u != null);
        }

        /// <summary>The user when the password is right in the first directory that knows the name; null otherwise.</summary>
        public static IUserDirectoryUser GetUser(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
                return null;
            return ActiveUserDirectories.Select(d => d.TryGetAndValidateUser(userName, password)).FirstOrDefault(u => u != null);
        }
        public static IUserDirectoryUser GetUser(string userName, SecureString password) => GetUser(userName, AH.Unprotect(password));

        public static IUserDirectoryGroup GetGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return null;
            return FindPrincipals(groupName).OfType<IUserDirectoryGroup>().FirstOrDefault(g => string.Equals(g.Name, groupName, StringComparison.OrdinalIgnoreCase));
        }

        public static IEnumerable<IUserDirectoryUser> FindUsers(string searchTerm) => FindPrincipals(searchTerm).OfType<IUserDirectoryUser>();
        public static IEnumerable<IUserDirectoryGroup> FindGroups(string searchTerm) => FindPrincipals(searchTerm).OfType<IUserDirectoryGroup>();

        /// <summary>The user of an integrated (Windows) logon name, from the first directory that knows it.</summary>
        public static IUserDirectoryUser TryParseLogonUser(string logonUser)
        {
            if (string.IsNullOrWhiteSpace(logonUser))
                return null;
            return ActiveUserDirectories.Select(d => d.TryParseLogonUserAsync(logonUser).AsTask().GetAwaiter().GetResult()).FirstOrDefault(u => u != null);
        }

        /// <summary>The signed-in user of the request, looked up once per name until <see cref="ClearCache"/>; null when unknown.</summary>
        public static IUserDirectoryUser LoadCachedUser(AhHttpContext context)
        {
            var name = context.User?.Identity?.Name;
            if (string.IsNullOrEmpty(name))
                return null;
            if (users.TryGetValue(name, out var user))
                return user;
            user = GetUser(name);
            if (user != null)
                users[name] = user;
            return user;
        }

        /// <summary>Records a user of an outside sign-on, with its groups, in the built-in tables.</summary>
        public static void EnsureUser(ExternalUserInfo user)
        {
            var groups = user.Groups.Count == 0 ? null : new XElement("groups", user.Groups.Select(g => new XElement("group", g))).ToString(SaveOptions.DisableFormatting);
            DB.Users_CreateOrUpdateUser(user.Name, user.DisplayName, user.EmailAddress, groups);
            users.TryRemove(user.Name, out _);
        }

        private static IEnumerable<IUserDirectoryPrincipal> FindPrincipals(string searchTerm)
        {
            var found = new List<IUserDirectoryPrincipal>();
            foreach (var directory in ActiveUserDirectories)
            {
                var principals = directory.FindPrincipalsAsync(searchTerm ?? string.Empty).GetAsyncEnumerator();
                try
                {
                    while (principals.MoveNextAsync().AsTask().GetAwaiter().GetResult())
                        found.Add(principals.Current);
                }
                finally
                {
                    principals.DisposeAsync().AsTask().GetAwaiter().GetResult();
                }
            }
            return found;
        }

        /// <summary>The rows of the table; the built-in directory gets a row the first time there is none.</summary>
        private static List<(Privobex.BuildMaster.Data.Tables.UserDirectories, UserDirectory)> LoadUserDirectories()
        {
            var rows = DB.UserDirectories_GetDirectories();
            if (!rows.Any(r => Persistence.IsExactType<BuiltInDirectory>(r.UserDirectory_Configuration)))
            {
                DB.UserDirectories_CreateOrUpdateDirectory(typeof(BuiltInDirectory).GetCustomAttribute<DisplayNameAttribute>()?.DisplayName, new BuiltInDirectory().SerializeToPersistedObjectXml(), null, null);
                rows = DB.UserDirectories_GetDirectories();
            }

            return rows.Select(r => (r, Persistence.TryDeserializeFromPersistedObjectXml<UserDirectory>(r.UserDirectory_Configuration, out var d, true) ? d : null)).ToList();
        }
    }
}
