using System;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>
    /// Identifies an agent that connects to the agent listener: the secret unique id it was configured with
    /// (a <see cref="PullTcpAgent"/>'s UniqueId). Two identifiers are equal when their bytes are.
    /// </summary>
    public sealed class PullAgentHostIdentifier : IEquatable<PullAgentHostIdentifier>
    {
        private readonly byte[] uniqueId;

        public PullAgentHostIdentifier(byte[] uniqueId)
        {
            ArgumentNullException.ThrowIfNull(uniqueId);
            if (uniqueId.Length == 0)
                throw new ArgumentException("The unique id is empty.", nameof(uniqueId));

            this.uniqueId = (byte[])uniqueId.Clone();
        }

        public bool Equals(PullAgentHostIdentifier other) => other is not null && this.uniqueId.AsSpan().SequenceEqual(other.uniqueId);
        public override bool Equals(object obj) => this.Equals(obj as PullAgentHostIdentifier);
        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.AddBytes(this.uniqueId);
            return hash.ToHashCode();
        }
    }
}
