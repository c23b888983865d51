using System;
using System.ComponentModel;

namespace Privobex.Agents
{
    /// <summary>
    /// Values travel as a single byte, so keep existing numbers unchanged.
    /// </summary>
    public enum AgentType
    {
        Meta = 0,
        Otter = 1,
        BuildMaster = 2,
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete]
        Hedgehog = 3,
        /// <summary>Whichever product agent the server hosts (BuildMaster or Otter).</summary>
        Either = 4
    }
}
