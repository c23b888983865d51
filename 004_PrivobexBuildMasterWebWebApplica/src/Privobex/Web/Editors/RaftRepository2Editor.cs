using System;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Web.Editors
{
    /// <summary>The form for the properties of a raft repository type.</summary>
    public class RaftRepository2Editor : ExtensionEditor
    {
        protected RaftRepository2Editor(Type raftType) : base(raftType)
        {
        }

        /// <summary>
        /// The editor for a raft of <paramref name="raftType"/>; its fields look credentials up as the raft's
        /// environment (<paramref name="environmentId"/>, null when the raft is not restricted to one) would.
        /// </summary>
        public static RaftRepository2Editor GetEditor(Type raftType, int? environmentId)
        {
            ArgumentNullException.ThrowIfNull(raftType);
            if (!typeof(RaftRepository2).IsAssignableFrom(raftType))
                throw new ArgumentException($"{raftType.Name} is not a raft repository.", nameof(raftType));

            return new RaftRepository2Editor(raftType) { EditorContext = new CredentialResolutionContext(null, environmentId) };
        }
    }
}
