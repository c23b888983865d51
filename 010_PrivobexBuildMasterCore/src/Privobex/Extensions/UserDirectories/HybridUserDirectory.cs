using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.Extensions.UserDirectories
{
    /// <summary>
    /// Several stored user directories asked in turn, in the order of <see cref="DirectoryIDs"/>: a user is the first
    /// directory's that knows the name; a search lists what each of them finds.
    /// </summary>
    [DisplayName("Multiple Directories")]
    [Description("Users and groups are searched for in several user directories, in order.")]
    public sealed class HybridUserDirectory : UserDirectory
    {
        private List<UserDirectory> directories;

        [Persistent]
        public int[] DirectoryIDs { get; set; } = [];

        public override RichDescription GetDescription() => new("Multiple directories (", string.Join(", ", this.Directories.Select(d => d.GetDescription())), ")");

        public override async IAsyncEnumerable<IUserDirectoryPrincipal> FindPrincipalsAsync(string searchTerm)
        {
            foreach (var directory in this.Directories)
            {
                await foreach (var principal in directory.FindPrincipalsAsync(searchTerm).ConfigureAwait(false))
                    yield return principal;
            }
        }

        public override async ValueTask<IUserDirectoryUser> TryGetUserAsync(string userName)
        {
            foreach (var directory in this.Directories)
            {
                var user = await directory.TryGetUserAsync(userName).ConfigureAwait(false);
                if (user != null)
                    return user;
            }

            return null;
        }

        /// <summary>
        /// The password is checked by the first directory that knows the user name only.
        /// </summary>
        public override async ValueTask<IUserDirectoryUser> TryGetAndValidateUserAsync(string userName, string password)
        {
            foreach (var directory in this.Directories)
            {
                if (await directory.TryGetUserAsync(userName).ConfigureAwait(false) != null)
                    return await directory.TryGetAndValidateUserAsync(userName, password).ConfigureAwait(false);
            }

            return null;
        }

        public override async ValueTask<IUserDirectoryUser> TryParseLogonUserAsync(string logonUser)
        {
            foreach (var directory in this.Directories)
            {
                var user = await directory.TryParseLogonUserAsync(logonUser).ConfigureAwait(false);
                if (user != null)
                    return user;
            }

            return null;
        }

        /// <summary>
        /// The member directories, read once from the UserDirectories table; ids with no stored directory (and
        /// other hybrid directories, which would nest) are left out. Their messages are passed on as this one's.
        /// </summary>
        private List<UserDirectory> Directories
        {
            get
            {
                if (this.directories == null)
                {
                    var stored = DB.UserDirectories_GetDirectories();
                    var list = new List<UserDirectory>();
                    foreach (var id in this.DirectoryIDs ?? [])
                    {
                        var row = stored.FirstOrDefault(d => d.UserDirectory_Id == id);
                        if (row != null && Persistence.TryDeserializeFromPersistedObjectXml<UserDirectory>(row.UserDirectory_Configuration, out var directory, true) && directory is not HybridUserDirectory)
                        {
                            directory.MessageLogged += (_, e) => this.Log(e.Level, e.Message);
                            list.Add(directory);
                        }
                    }

                    this.directories = list;
                }

                return this.directories;
            }
        }
    }
}
