/*
 * Turns the database's infrastructure rows into a JSON model of servers, environments and roles,
 * and turns a server's JSON settings back into agent configuration. The main constructor gives
 * each server, environment and role only the variables scoped to exactly that one entity, and
 * sorts everything by name so the output is stable. ValidateForImport throws on the first blank or
 * duplicate name, or on a reference to an environment or role the model lacks. Equality and
 * hashing both serialize the model to compact JSON and compare that text. ServerJsonModel moves
 * between JSON and stored agents: SetDefaultAgentConfig fills settings the JSON left null, and
 * GetAgentXml builds the agent to store from the server type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Infrastructure
{
    /// <summary>
    /// The servers, environments and roles with their variables, as JSON for export, import, the infrastructure API
    /// and synchronizing with another instance. Two models are equal when they'd write the same JSON.
    /// </summary>
    public sealed class AllInfrastructureJsonModel : IEquatable<AllInfrastructureJsonModel>
    {
        /// <summary>
        /// Json.NET uses this constructor when reading; the lists start empty from their
        /// initializers.
        /// </summary>
        public AllInfrastructureJsonModel()
        {
        }
        /// <summary>
        /// Builds the model from one infrastructure query result; deleted servers are left out,
        /// while environments and roles are taken as they come.
        /// </summary>
        public AllInfrastructureJsonModel(DB.Outputs.Infrastructure_GetInfrastructure infrastructure)
        {
            // A result without variables yields no variable dictionaries rather than failing.
            var variables = infrastructure.Variables ?? [];
            // Maps role ids to names for the server lookups below; ToDictionary throws if a role
            // id appears twice.
            var roleNames = infrastructure.ServerRoles_Extended.ToDictionary(r => r.ServerRole_Id, r => r.ServerRole_Name);

            // For each server this gathers the names of its environments, its role names and the
            // variables scoped only to it. A role link whose id has no role gives a null name,
            // which the filter drops. Sorting by name, ignoring case, keeps the JSON stable, and
            // Equals relies on that.
            this.Servers = infrastructure.Servers
                .Where(s => !s.Deleted_Indicator)
                .Select(s => new ServerJsonModel(
                    s,
                    infrastructure.EnvironmentServers_Extended.Where(e => e.Server_Id == s.Server_Id).Select(e => e.Environment_Name),
                    infrastructure.ServerRoleServers.Where(r => r.Server_Id == s.Server_Id).Select(r => roleNames.GetValueOrDefault(r.ServerRole_Id)).Where(n => n != null),
                    ScopedTo(variables, v => v.Server_Id == s.Server_Id)))
                .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // An environment's variables are those whose Environment_Id matches and that carry no
            // other scope, as ScopedTo decides.
            this.Environments = infrastructure.Environments_Extended
                .Select(e => new EnvironmentJsonModel
                {
                    Id = e.Environment_Id,
                    Name = e.Environment_Name,
                    ParentEnvironmentName = e.Parent_Environment_Name,
                    Variables = ScopedTo(variables, v => v.Environment_Id == e.Environment_Id)
                })
                .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            this.Roles = infrastructure.ServerRoles_Extended
                .Select(r => new RoleJsonModel
                {
                    Id = r.ServerRole_Id,
                    Name = r.ServerRole_Name,
                    Variables = ScopedTo(variables, v => v.ServerRole_Id == r.ServerRole_Id)
                })
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The JSON names are fixed by these attributes, so renaming the C# properties does not
        /// change the format.
        /// </summary>
        [JsonProperty("servers")]
        public List<ServerJsonModel> Servers { get; set; } = [];
        [JsonProperty("environments")]
        public List<EnvironmentJsonModel> Environments { get; set; } = [];
        [JsonProperty("roles")]
        public List<RoleJsonModel> Roles { get; set; } = [];

        /// <summary>Throws when the model can't be imported: names missing or used twice, or naming environments or roles it lacks.</summary>
        public void ValidateForImport()
        {
            // Names are checked first, so the set lookups below only see names that are present
            // and distinct. Each check throws on the first blank or duplicate name, compared
            // ignoring case, so Web and WEB count as the same name.
            CheckNames("server", this.Servers.Select(s => s.Name));
            CheckNames("environment", this.Environments.Select(e => e.Name));
            CheckNames("role", this.Roles.Select(r => r.Name));

            // Case-insensitive sets of the names this model defines; references are resolved
            // against the model itself, not the database.
            var environments = this.Environments.Select(e => e.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var roles = this.Roles.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An environment without a parent (null or empty) passes; the first one naming a
            // parent that is absent from this model throws.
            foreach (var e in this.Environments.Where(e => !string.IsNullOrEmpty(e.ParentEnvironmentName) && !environments.Contains(e.ParentEnvironmentName)))
                throw new InvalidOperationException($"Environment {e.Name} has parent {e.ParentEnvironmentName}, which is not in the infrastructure.");
            foreach (var s in this.Servers)
            {
                // A server that lists no environments or roles (null) passes these checks.
                foreach (var name in (s.Environments ?? []).Where(n => !environments.Contains(n)))
                    throw new InvalidOperationException($"Server {s.Name} is in environment {name}, which is not in the infrastructure.");
                foreach (var name in (s.Roles ?? []).Where(n => !roles.Contains(n)))
                    throw new InvalidOperationException($"Server {s.Name} has role {name}, which is not in the infrastructure.");
            }

            // The kind argument only shapes the error message.
            static void CheckNames(string kind, IEnumerable<string> names)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var name in names)
                {
                    if (string.IsNullOrWhiteSpace(name))
                        throw new InvalidOperationException($"A {kind} has no name.");
                    if (!seen.Add(name))
                        throw new InvalidOperationException($"More than one {kind} is named {name}.");
                }
            }
        }

        /// <summary>
        /// A plain JsonSerializer is enough, because property names, null omission and the variable
        /// value format all come from the attributes and the value's converter.
        /// </summary>
        public void Write(TextWriter writer, bool indented)
        {
            var serializer = new JsonSerializer { Formatting = indented ? Formatting.Indented : Formatting.None };
            serializer.Serialize(writer, this);
        }

        public override string ToString()
        {
            using var writer = new StringWriter();
            this.Write(writer, true);
            return writer.ToString();
        }

        /// <summary>
        /// Two models are equal when their compact JSON texts match. Id and ParentEnvironmentSet
        /// are never serialized, so they do not affect equality, but list order does.
        /// </summary>
        public bool Equals(AllInfrastructureJsonModel other)
        {
            if (other is null)
                return false;
            using var a = new StringWriter();
            using var b = new StringWriter();
            this.Write(a, false);
            other.Write(b, false);
            return a.ToString() == b.ToString();
        }
        public override bool Equals(object obj) => this.Equals(obj as AllInfrastructureJsonModel);
        /// <summary>
        /// Hashes the same compact JSON text that Equals compares, so equal models always hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            using var writer = new StringWriter();
            this.Write(writer, false);
            return StringComparer.Ordinal.GetHashCode(writer.ToString());
        }

        /// <summary>
        /// Picks one entity's variables. The scope predicate selects the entity, rows tied to an
        /// application, application group or deployable are dropped, and a row must have exactly
        /// one of server, role and environment set. A variable scoped to both a server and an
        /// environment therefore appears under neither.
        /// </summary>
        private static Dictionary<string, VariableValueJsonModel> ScopedTo(IEnumerable<Data.Tables.Variables> variables, Func<Data.Tables.Variables, bool> scope)
        {
            // The dictionary ignores case, so two rows in one scope whose names differ only by
            // case make ToDictionary throw.
            var scoped = variables
                .Where(v => scope(v) && v.Application_Id == null && v.ApplicationGroup_Id == null && v.Deployable_Id == null)
                .Where(v => CountScopes(v) == 1)
                .ToDictionary(v => v.Variable_Name, v => new VariableValueJsonModel(v), StringComparer.OrdinalIgnoreCase);
            // Null instead of an empty dictionary, so the variables property, which ignores nulls,
            // is left out of the JSON.
            return scoped.Count == 0 ? null : scoped;
        }

        /// <summary>
        /// For example, Server_Id 5, Environment_Id 2 and ServerRole_Id null count as 2.
        /// </summary>
        private static int CountScopes(Data.Tables.Variables v) => (v.Server_Id != null ? 1 : 0) + (v.ServerRole_Id != null ? 1 : 0) + (v.Environment_Id != null ? 1 : 0);
    }

    public sealed class EnvironmentJsonModel
    {
        [JsonIgnore]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// Json.NET calls this setter whenever parentName is present, even with null, which sets
        /// ParentEnvironmentSet. A missing parentName leaves the flag false.
        /// </summary>
        [JsonProperty("parentName")]
        public string ParentEnvironmentName
        {
            get => this.parentEnvironmentName;
            set
            {
                this.parentEnvironmentName = value;
                this.ParentEnvironmentSet = true;
            }
        }
        /// <summary>Whether the JSON named a parent (possibly none), as opposed to leaving the parent as it is.</summary>
        [JsonIgnore]
        public bool ParentEnvironmentSet { get; private set; }
        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, VariableValueJsonModel> Variables { get; set; }

        private string parentEnvironmentName;
    }

    public sealed class RoleJsonModel
    {
        [JsonIgnore]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, VariableValueJsonModel> Variables { get; set; }
    }

    /// <summary>A server and its agent: "local", "windows" (a Privobex agent over TCP), "ssh" or "powershell".</summary>
    public sealed class ServerJsonModel
    {
        public ServerJsonModel()
        {
        }
        /// <summary>
        /// Builds a server's model from its row, sorting environment and role names ignoring case
        /// for stable output.
        /// </summary>
        public ServerJsonModel(Servers server, IEnumerable<string> environments, IEnumerable<string> roles, Dictionary<string, VariableValueJsonModel> variables)
        {
            this.Id = server.Server_Id;
            this.Name = server.Server_Name;
            this.Active = server.Active_Indicator;
            this.Environments = environments.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
            this.Roles = roles.OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
            this.Variables = variables;
            // The agent settings are still all null at this point, so every setting that the
            // stored agent has is copied.
            this.SetDefaultAgentConfig(server);
        }

        [JsonIgnore]
        public int Id { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        /// <summary>
        /// These settings are nullable so that an absent setting stays distinct from false or 0 and
        /// is left out of the JSON.
        /// </summary>
        [JsonProperty("active", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Active { get; set; }
        [JsonProperty("serverType", NullValueHandling = NullValueHandling.Ignore)]
        public string ServerType { get; set; }
        [JsonProperty("hostName", NullValueHandling = NullValueHandling.Ignore)]
        public string HostName { get; set; }
        [JsonProperty("port", NullValueHandling = NullValueHandling.Ignore)]
        public int? Port { get; set; }
        /// <summary>The Privobex agent's key, as hex.</summary>
        [JsonProperty("encryptionKey", NullValueHandling = NullValueHandling.Ignore)]
        public string EncryptionKey { get; set; }
        [JsonProperty("requireSsl", NullValueHandling = NullValueHandling.Ignore)]
        public bool? RequireSsl { get; set; }
        [JsonProperty("credentialsName", NullValueHandling = NullValueHandling.Ignore)]
        public string CredentialsName { get; set; }
        [JsonProperty("tempPath", NullValueHandling = NullValueHandling.Ignore)]
        public string TempPath { get; set; }
        [JsonProperty("wsManUrl", NullValueHandling = NullValueHandling.Ignore)]
        public string WSManUrl { get; set; }
        [JsonProperty("environments", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Environments { get; set; }
        [JsonProperty("roles", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Roles { get; set; }
        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, VariableValueJsonModel> Variables { get; set; }

        /// <summary>Fills the agent settings that the JSON left out from the server's stored agent.</summary>
        public void SetDefaultAgentConfig(Servers server)
        {
            // Does nothing when the server has no agent configuration or when it cannot be read as
            // an agent.
            if (string.IsNullOrEmpty(server?.Agent_Configuration) || !Persistence.TryDeserializeFromPersistedObjectXml<BuildMasterAgent>(server.Agent_Configuration, out var agent, true))
                return;

            // Each ??= keeps a value the JSON already gave and fills only the missing ones; an
            // agent of any other type sets nothing.
            switch (agent)
            {
                case TcpAgent tcp:
                    // A TCP agent is reported as type windows; GetAgentXml accepts either windows
                    // or tcp for it.
                    this.ServerType ??= "windows";
                    this.HostName ??= tcp.HostName;
                    this.Port ??= tcp.Port;
                    // The key bytes become an uppercase hex string, which GetAgentXml turns back
                    // into bytes.
                    this.EncryptionKey ??= tcp.EncryptionKey == null ? null : Convert.ToHexString(tcp.EncryptionKey);
                    this.RequireSsl ??= tcp.SslRequired;
                    break;
                case Extensibility.Agents.Ssh.SshAgent ssh:
                    this.ServerType ??= "ssh";
                    this.HostName ??= ssh.AgentHostName;
                    this.Port ??= ssh.Port;
                    this.CredentialsName ??= ssh.CredentialName;
                    this.TempPath ??= ssh.AgentTempPath;
                    break;
                case Extensibility.Agents.PowerShell.PowerShellAgent ps:
                    this.ServerType ??= "powershell";
                    this.HostName ??= ps.ServerName;
                    this.WSManUrl ??= ps.WSManUrl;
                    this.CredentialsName ??= ps.CredentialName;
                    this.TempPath ??= ps.TempPath;
                    break;
                case Extensibility.Agents.Local.LocalAgent:
                    this.ServerType ??= "local";
                    break;
            }
        }

        /// <summary>Fills the agent settings that the JSON left out from an existing server's model.</summary>
        public void SetDefaultAgentConfig(ServerJsonModel server)
        {
            // With no existing model nothing is filled. Otherwise each setting the JSON gave wins,
            // so a new port with no host name keeps the old host name.
            if (server == null)
                return;

            this.ServerType ??= server.ServerType;
            this.HostName ??= server.HostName;
            this.Port ??= server.Port;
            this.EncryptionKey ??= server.EncryptionKey;
            this.RequireSsl ??= server.RequireSsl;
            this.CredentialsName ??= server.CredentialsName;
            this.TempPath ??= server.TempPath;
            this.WSManUrl ??= server.WSManUrl;
        }

        /// <summary>The agent configuration to store for the server; null when no server type is given.</summary>
        public string GetAgentXml()
        {
            // The type is matched ignoring case, so a null or empty type gives no agent and an
            // unknown type throws. The TCP, SSH and PowerShell agents use the server's name as
            // host when no host name is given, and the TCP and SSH ports fall back to fixed
            // defaults (22 for SSH).
            BuildMasterAgent agent = this.ServerType?.ToLowerInvariant() switch
            {
                null or "" => null,
                "local" => new Extensibility.Agents.Local.LocalAgent(),
                "windows" or "tcp" => new TcpAgent
                {
                    HostName = this.HostName ?? this.Name,
                    Port = this.Port ?? 46336,
                    EncryptionKey = string.IsNullOrEmpty(this.EncryptionKey) ? null : Convert.FromHexString(this.EncryptionKey),
                    SslRequired = this.RequireSsl ?? false
                },
                "ssh" => new Extensibility.Agents.Ssh.SshAgent
                {
                    AgentHostName = this.HostName ?? this.Name,
                    Port = this.Port ?? 22,
                    CredentialName = this.CredentialsName,
                    AgentTempPath = this.TempPath
                },
                "powershell" => new Extensibility.Agents.PowerShell.PowerShellAgent
                {
                    ServerName = this.HostName ?? this.Name,
                    WSManUrl = this.WSManUrl,
                    CredentialName = this.CredentialsName,
                    TempPath = this.TempPath
                },
                _ => throw new InvalidOperationException($"\"{this.ServerType}\" is not a server type; use local, windows, ssh or powershell.")
            };
            // No agent yields null XML rather than an empty configuration.
            return agent?.SerializeToPersistedObjectXml();
        }
    }
}
