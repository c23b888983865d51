using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;

namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>
    /// Where users and groups come from (the built-in tables, LDAP, ...). Besides a directory's own principals there
    /// are the special ones every directory shares: the anonymous user, the API-key user, and the groups of everyone
    /// and of every signed-in user.
    /// </summary>
    public abstract class UserDirectory : ILogger
    {
        public static IUserDirectoryUser AnonymousUser { get; } = new SpecialUser("Anonymous", false);
        public static IUserDirectoryUser ApiKeyUser { get; } = new SpecialUser("API Key", true);
        public static IUserDirectoryGroup EveryoneGroup { get; } = new SpecialGroup("Everyone");
        public static IUserDirectoryGroup AuthenticatedGroup { get; } = new SpecialGroup("Authenticated");

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(MessageLevel logLevel, string message) => this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));

        public virtual RichDescription GetDescription() => new(this.GetType().Name);

        /// <summary>
        /// The users and groups whose name matches the search text.
        /// </summary>
        public abstract IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string searchTerm);
        /// <summary>
        /// The user of that name; null when the directory has none.
        /// </summary>
        public abstract ValueTask<IUserDirectoryUser> TryGetUserAsync(string userName);
        /// <summary>
        /// The user of that name when the password is right; null otherwise.
        /// </summary>
        public abstract ValueTask<IUserDirectoryUser> TryGetAndValidateUserAsync(string userName, string password);
        public IUserDirectoryUser TryGetAndValidateUser(string userName, string password) => this.TryGetAndValidateUserAsync(userName, password).AsTask().GetAwaiter().GetResult();

        /// <summary>
        /// The user named by a logon value of integrated authentication (DOMAIN\user or user@domain); by default the
        /// domain part is dropped and the rest looked up by name.
        /// </summary>
        public virtual ValueTask<IUserDirectoryUser> TryParseLogonUserAsync(string logonUser)
        {
            if (string.IsNullOrWhiteSpace(logonUser))
                return ValueTask.FromResult<IUserDirectoryUser>(null);

            var name = logonUser;
            int slash = name.IndexOf('\\');
            if (slash >= 0)
                name = name[(slash + 1)..];
            else if (name.IndexOf('@') is int at and > 0)
                name = name[..at];

            return this.TryGetUserAsync(name);
        }

        /// <summary>
        /// The anonymous user belongs to the Everyone group only; the API-key user also to the Authenticated group.
        /// </summary>
        private sealed class SpecialUser(string name, bool authenticated) : IUserDirectoryUser
        {
            public string Name => name;
            public string DisplayName => name;
            public string EmailAddress => null;

            public bool IsMemberOfGroup(string groupName)
                => string.Equals(groupName, EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase)
                || (authenticated && string.Equals(groupName, AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase));

            public bool Equals(IUserDirectoryUser other) => ReferenceEquals(this, other);
            public override string ToString() => name;
        }

        private sealed class SpecialGroup(string name) : IUserDirectoryGroup
        {
            public string Name => name;
            public string DisplayName => name;

            public bool Equals(IUserDirectoryGroup other) => other != null && string.Equals(name, other.Name, StringComparison.OrdinalIgnoreCase);
            public override string ToString() => name;
        }
    }
}
