using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<Environments_Extended> Environments_GetEnvironments() => Context.Default.Environments_GetEnvironments();
    public static Task<List<Environments_Extended>> Environments_GetEnvironmentsAsync() => Context.Default.Environments_GetEnvironmentsAsync();
    public static Outputs.Environments_GetEnvironment Environments_GetEnvironment(int? environmentId) => Context.Default.Environments_GetEnvironment(environmentId);
    public static int? Environments_CreateOrUpdateEnvironment(string Environment_Name, string Environment_Code, int? ParentEnvironment_ID, int? Environment_Sequence, int? Environment_Id)
        => Context.Default.Environments_CreateOrUpdateEnvironment(Environment_Name, Environment_Code, ParentEnvironment_ID, Environment_Sequence, Environment_Id);
    public static void Environments_DeleteEnvironment(int? environmentId) => Context.Default.Environments_DeleteEnvironment(environmentId);

    partial class Outputs
    {
        /// <summary>The environment (one row, or none) and its servers.</summary>
        public sealed class Environments_GetEnvironment
        {
            public List<Environments_Extended> Environments_Extended { get; init; }
            public List<Servers> Servers { get; init; }
        }

        /// <summary>Every environment, which servers are in which, and the servers.</summary>
        public sealed class Environments_GetEnvironmentsAndServers
        {
            public List<Environments_Extended> Environments_Extended { get; init; }
            public List<EnvironmentServers_Extended> EnvironmentServers_Extended { get; init; }
            public List<Servers> Servers { get; init; }
        }
    }

    partial class Context
    {
        /// <summary>In display order, then by name.</summary>
        public List<Environments_Extended> Environments_GetEnvironments() => this.Rows<Environments_Extended>("Environments_GetEnvironments");
        public Task<List<Environments_Extended>> Environments_GetEnvironmentsAsync() => this.RowsAsync<Environments_Extended>("Environments_GetEnvironments");

        public Outputs.Environments_GetEnvironment Environments_GetEnvironment(int? environmentId)
        {
            var sets = this.Sets("Environments_GetEnvironment", environmentId);
            return new() { Environments_Extended = sets.Read<Environments_Extended>().ToList(), Servers = sets.Read<Servers>().ToList() };
        }

        /// <summary>
        /// The servers are left out when <paramref name="includeServers"/> is false. No server is
        /// marked as a test server, so <paramref name="testServersOnly"/> leaves none out.
        /// </summary>
        public async Task<Outputs.Environments_GetEnvironmentsAndServers> Environments_GetEnvironmentsAndServersAsync(bool includeServers = true, bool testServersOnly = false)
        {
            var sets = await this.SetsAsync("Environments_GetEnvironmentsAndServers", (YNIndicator)includeServers);
            return new()
            {
                Environments_Extended = sets.Read<Environments_Extended>().ToList(),
                EnvironmentServers_Extended = sets.Read<EnvironmentServers_Extended>().ToList(),
                Servers = sets.Read<Servers>().ToList()
            };
        }

        /// <summary>
        /// Creates (no id) or updates an environment and returns its id. On update a null name or
        /// sequence keeps the stored one, and the parent is kept only when both are null; the
        /// second argument, a comma-separated list of server ids, replaces the environment's
        /// servers unless it is null. A duplicate name is refused.
        /// </summary>
        public int? Environments_CreateOrUpdateEnvironment(string Environment_Name, string Environment_Code, int? ParentEnvironment_ID, int? Environment_Sequence, int? Environment_Id)
            => this.Scalar<int?>("Environments_CreateOrUpdateEnvironment", Environment_Name, Environment_Code, ParentEnvironment_ID, Environment_Sequence, Environment_Id);
        public Task<int?> Environments_CreateOrUpdateEnvironmentAsync(string Environment_Name, string Environment_Code, int? ParentEnvironment_ID, int? Environment_Sequence, int? Environment_Id)
            => this.ScalarAsync<int?>("Environments_CreateOrUpdateEnvironment", Environment_Name, Environment_Code, ParentEnvironment_ID, Environment_Sequence, Environment_Id);

        /// <summary>Deletes the environment with its memberships and variables; its children move up to its parent.</summary>
        public void Environments_DeleteEnvironment(int? environmentId) => this.Call("Environments_DeleteEnvironment", environmentId);
        public Task Environments_DeleteEnvironmentAsync(int? environmentId) => this.CallAsync("Environments_DeleteEnvironment", environmentId);
    }
}
