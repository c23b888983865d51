using System;
using System.ComponentModel;

namespace Privobex.Agents
{
    public enum AgentType
    {
        Meta = 0,
        Otter = 1,
        BuildMaster = 2,
        [EditorBrowsable(EditorBrowsableState.Never)]
        [Obsolete]
        Hedgehog = 3
    }
}
