using System;

#nullable enable

namespace Privobex.Agents
{
    /// <summary>An extension file as an agent holds it: its name, size and last write time (UTC).</summary>
    public sealed class AgentExtensionInfo
    {
        public AgentExtensionInfo(string name, long size, DateTime modifiedTime)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Size = size;
            this.ModifiedTime = modifiedTime;
        }

        public string Name { get; }
        public long Size { get; }
        public DateTime ModifiedTime { get; }
    }
}
