using System;

namespace Privobex.Extensibility.UserDirectories
{
    /// <summary>
    /// A user or a group of a user directory.
    /// </summary>
    public interface IUserDirectoryPrincipal
    {
        string Name { get; }
        string DisplayName { get; }
    }

    public interface IUserDirectoryUser : IUserDirectoryPrincipal, IEquatable<IUserDirectoryUser>
    {
        string EmailAddress { get; }
        bool IsMemberOfGroup(string groupName);
    }

    public interface IUserDirectoryGroup : IUserDirectoryPrincipal, IEquatable<IUserDirectoryGroup>
    {
    }
}
