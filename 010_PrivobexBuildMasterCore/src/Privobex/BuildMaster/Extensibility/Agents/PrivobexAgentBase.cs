using System.Security;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents
{
    /// <summary>
    /// An agent reached over the Privobex agent protocol, pushed (<see cref="TcpAgent"/>) or pulled
    /// (<see cref="Tcp.PullTcpAgent"/>); it can run operations isolated and as another user.
    /// </summary>
    public abstract class PrivobexAgentBase : ConnectingAgent
    {
        /// <summary>Operations run in an isolated process on the agent.</summary>
        [Persistent]
        public bool Isolated { get; set; }
        /// <summary>The user that operations run as; null for the agent's own account.</summary>
        [Persistent]
        public string UserName { get; set; }
        [Persistent]
        public SecureString Password { get; set; }

        public override bool SupportsIsolation => true;
        public override bool SupportsImpersonation => true;

        public override BuildMasterAgent GetNestedAgent(bool isolated, string userName, SecureString password)
        {
            var nested = (PrivobexAgentBase)Persistence.DeserializeFromPersistedObjectXml<BuildMasterAgent>(Persistence.SerializeToPersistedObjectXml(this), true);
            nested.Isolated = isolated;
            if (!string.IsNullOrEmpty(userName))
            {
                nested.UserName = userName;
                nested.Password = password;
            }

            return nested;
        }
    }
}
