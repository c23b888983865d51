using System;
using System.IO;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// The outcome of looking up a raft item: the latest version when it exists, else just its id.
    /// </summary>
    public sealed partial class RaftItemLoadResults
    {
        private const string ScriptTemplateHeader = "##AH:ScriptTemplate=";

        public RaftItemLoadResults(RaftItemId raftItemId, RaftItem2 item, bool supportsVersioning = false)
        {
            this.RaftItemId = raftItemId ?? throw new ArgumentNullException(nameof(raftItemId));
            this.Item = item;
            this.SupportsVersioning = supportsVersioning;
            this.ScriptTemplateType = new Lazy<string>(this.ReadScriptTemplateType);
        }

        public RaftItemId RaftItemId { get; }
        /// <summary>The latest version; null when the item doesn't exist.</summary>
        public RaftItem2 Item { get; }
        public bool Exists => this.Item != null;
        /// <summary>Why the item can't be used; null when it exists.</summary>
        public string Error => this.Exists ? null : $"{this.RaftItemId} does not exist.";
        /// <summary>Whether the item's raft keeps earlier versions.</summary>
        public bool SupportsVersioning { get; }

        public ApplicationId ApplicationId => this.RaftItemId.ApplicationId;
        public string ItemName => this.RaftItemId.ItemName;
        public string Name => this.RaftItemId.ItemName;
        /// <summary>The default value when the item doesn't exist.</summary>
        public DateTimeOffset LastWriteTime => this.Item?.LastWriteTime ?? default;
        public string ModifiedByUser => this.Item?.ModifiedByUser;

        /// <summary>The basic editor a script was made with: the name on its "##AH:ScriptTemplate=" first line, if any.</summary>
        public Lazy<string> ScriptTemplateType { get; }

        public string ToAppRelativeId(ApplicationId context) => this.RaftItemId.ToAppRelativeId(context);
        /// <summary>The name as the application refers to it (see <see cref="RaftItemId.ToAppRelativeId"/>).</summary>
        public string GetScopedName(ApplicationId context) => this.RaftItemId.ToAppRelativeId(context);

        private string ReadScriptTemplateType()
        {
            if (this.Item == null || this.Item.ItemType is RaftItemType.BinaryFile or RaftItemType.File)
                return null;
            using var reader = new StreamReader(this.Item.OpenRead());
            var firstLine = reader.ReadLine();
            return firstLine != null && firstLine.StartsWith(ScriptTemplateHeader, StringComparison.Ordinal) ? firstLine[ScriptTemplateHeader.Length..].Trim() : null;
        }
    }
}
