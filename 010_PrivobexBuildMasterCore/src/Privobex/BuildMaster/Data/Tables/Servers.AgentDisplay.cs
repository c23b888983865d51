using System;
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class Servers
    {
        private Lazy<string> agentDisplay;

        /// <summary>
        /// The display name of the server's agent type (its DisplayName, else the type name), read once from
        /// Agent_Configuration; "None" when the server has no agent configuration, "Unknown" when it does not read.
        /// </summary>
        public Lazy<string> AgentDisplay => this.agentDisplay ??= new Lazy<string>(() =>
        {
            if (string.IsNullOrEmpty(this.Agent_Configuration))
                return "None";
            if (!Persistence.TryDeserializeFromPersistedObjectXml<BuildMasterAgent>(this.Agent_Configuration, out var agent, true) || agent is null)
                return "Unknown";
            var type = agent.GetType();
            return type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;
        });
    }
}
