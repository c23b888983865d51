using System;

namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>The signed-in name matches no user of the active user directories.</summary>
    internal sealed class UserNotFoundException : Exception
    {
        public UserNotFoundException(string userName) : base($"The user {userName} was not found in any active user directory.") => this.UserName = userName;

        public string UserName { get; }
    }

    /// <summary>An enabled user directory could not be loaded from its stored configuration.</summary>
    internal sealed class UserDirectoryLoadException : Exception
    {
        public UserDirectoryLoadException(int id, string name, Exception inner)
            : base($"The user directory {name} could not be loaded: {inner?.Message}", inner)
        {
            this.Id = id;
            this.Name = name;
        }

        public int Id { get; }
        public string Name { get; }
    }
}
