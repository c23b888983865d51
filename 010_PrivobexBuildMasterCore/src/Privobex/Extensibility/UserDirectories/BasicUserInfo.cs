using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>
    /// A user that no directory holds, made of a name and the groups it is to count as a member of (to test what a
    /// principal may do).
    /// </summary>
    public sealed class BasicUserInfo(string name, string displayName, string emailAddress = null, IEnumerable<string> groupNames = null) : IUserDirectoryUser
    {
        private readonly string[] groupNames = groupNames?.ToArray() ?? [];

        public string Name => name;
        public string DisplayName => displayName ?? name;
        public string EmailAddress => emailAddress;

        public bool IsMemberOfGroup(string groupName) => this.groupNames.Contains(groupName, StringComparer.OrdinalIgnoreCase);
        public bool Equals(IUserDirectoryUser other) => other != null && string.Equals(name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as IUserDirectoryUser);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(name);
        public override string ToString() => name;
    }
}
