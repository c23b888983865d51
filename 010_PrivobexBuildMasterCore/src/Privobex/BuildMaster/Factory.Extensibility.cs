using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.BuildMaster
{
    /// <summary>
    /// Creates the extensible components stored as configuration: user directories, issue sources, server agents.
    /// </summary>
    public static partial class Factory
    {
        /// <summary>The directory stored in the row's configuration; throws when it does not read.</summary>
        public static UserDirectory CreateUserDirectory(UserDirectories directory)
        {
            ArgumentNullException.ThrowIfNull(directory);
            return Persistence.DeserializeFromPersistedObjectXml<UserDirectory>(directory.UserDirectory_Configuration, true)
                ?? throw new InvalidOperationException($"User directory {directory.UserDirectory_Name} has no configuration.");
        }

        /// <summary>The issue source stored in the row's configuration; throws when it does not read.</summary>
        public static IssueSource CreateIssueSource(IssueSources_Extended issueSource)
        {
            ArgumentNullException.ThrowIfNull(issueSource);
            return Persistence.DeserializeFromPersistedObjectXml<IssueSource>(issueSource.IssueSource_Configuration, true)
                ?? throw new InvalidOperationException($"Issue source {issueSource.IssueSource_Name} has no configuration.");
        }

        /// <summary>The agent of the server with this id; throws when there is no such server.</summary>
        public static async Task<BuildMasterAgent> CreateAgentAsync(int serverId)
        {
            var server = (await DB.Servers_GetServerAsync(serverId).ConfigureAwait(false)).Servers.FirstOrDefault()
                ?? throw new ArgumentException($"Server {serverId} was not found.", nameof(serverId));
            return BuildMasterAgent.Create(server);
        }
    }
}
