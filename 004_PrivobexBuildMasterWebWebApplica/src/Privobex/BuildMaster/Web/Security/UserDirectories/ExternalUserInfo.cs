/*
 * Represents a user as supplied by outside sign-on. Blank group names are dropped when the user is
 * created. Names and groups compare ignoring case, and Equals and GetHashCode both use that rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Web.Security.UserDirectories
{
    /// <summary>A user vouched for by an outside sign-on (SAML), with the groups it reported.</summary>
    internal sealed class ExternalUserInfo : IUserDirectoryUser
    {
        public ExternalUserInfo(string name, string displayName, string emailAddress, IEnumerable<string> groups)
        {
            this.Name = name;
            this.DisplayName = displayName;
            this.EmailAddress = emailAddress;
            // A null group list becomes empty, so IsMemberOfGroup never sees null.
            this.Groups = groups?.Where(g => !string.IsNullOrWhiteSpace(g)).ToList() ?? [];
        }

        public string Name { get; }
        public string DisplayName { get; }
        public string EmailAddress { get; }
        public IReadOnlyList<string> Groups { get; }

        public bool IsMemberOfGroup(string groupName) => this.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Users match by name alone, ignoring case.
        /// </summary>
        public bool Equals(IUserDirectoryUser other) => other != null && string.Equals(this.Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as IUserDirectoryUser);
        /// <summary>
        /// Hashes the name with the same case-insensitive comparer that Equals uses, so equal users
        /// hash alike.
        /// </summary>
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.Name);
        public override string ToString() => this.Name;
    }
}
