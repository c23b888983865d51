/*
 * Loads the whole infrastructure in one call that returns six result sets. ReadInfrastructure maps
 * them into one Outputs object for both the sync and the async path, and the static DB methods
 * forward to Context.Default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Outputs.Infrastructure_GetInfrastructure Infrastructure_GetInfrastructure() => Context.Default.Infrastructure_GetInfrastructure();
    public static Task<Outputs.Infrastructure_GetInfrastructure> Infrastructure_GetInfrastructureAsync() => Context.Default.Infrastructure_GetInfrastructureAsync();

    partial class Outputs
    {
        /// <summary>
        /// The whole infrastructure: environments, servers, roles, which servers are in which
        /// environments and roles, and the variables scoped to one environment, role or server.
        /// </summary>
        public sealed class Infrastructure_GetInfrastructure
        {
            public List<Environments_Extended> Environments_Extended { get; init; }
            public List<Servers> Servers { get; init; }
            public List<ServerRoles_Extended> ServerRoles_Extended { get; init; }
            /// <summary>
            /// These join rows, together with ServerRoleServers, relate the Servers list to the
            /// environment list and the role list.
            /// </summary>
            public List<EnvironmentServers_Extended> EnvironmentServers_Extended { get; init; }
            public List<ServerRoleServers> ServerRoleServers { get; init; }
            public List<Tables.Variables> Variables { get; init; }
        }
    }

    partial class Context
    {
        public Outputs.Infrastructure_GetInfrastructure Infrastructure_GetInfrastructure() => ReadInfrastructure(this.Sets("Infrastructure_GetInfrastructure"));
        public async Task<Outputs.Infrastructure_GetInfrastructure> Infrastructure_GetInfrastructureAsync() => ReadInfrastructure(await this.SetsAsync("Infrastructure_GetInfrastructure"));

        /// <summary>
        /// The Read calls follow the order of the result sets. Moving one line would put a set into
        /// the wrong list and row type, so this order and the call's output order must change
        /// together. Each set becomes a list before the next one is read.
        /// </summary>
        private static Outputs.Infrastructure_GetInfrastructure ReadInfrastructure(StrongDataReader sets) => new()
        {
            Environments_Extended = sets.Read<Environments_Extended>().ToList(),
            Servers = sets.Read<Servers>().ToList(),
            ServerRoles_Extended = sets.Read<ServerRoles_Extended>().ToList(),
            EnvironmentServers_Extended = sets.Read<EnvironmentServers_Extended>().ToList(),
            ServerRoleServers = sets.Read<ServerRoleServers>().ToList(),
            Variables = sets.Read<Tables.Variables>().ToList()
        };
    }
}
