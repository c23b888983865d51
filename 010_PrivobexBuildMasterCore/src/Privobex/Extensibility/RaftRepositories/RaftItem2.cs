using System;
using System.IO;
using System.Text;

namespace Privobex.Extensibility.RaftRepositories
{
    /// <summary>
    /// One version of an item in a raft.
    /// </summary>
    public abstract class RaftItem2
    {
        public abstract RaftItemType ItemType { get; }
        public abstract string ItemName { get; }
        /// <summary>
        /// The version as the repository names it (a number, a commit hash, ...).
        /// </summary>
        public abstract string ItemVersion { get; }
        /// <summary>
        /// The content's length in bytes, when the repository knows it without reading the content.
        /// </summary>
        public virtual long? ItemSize => null;
        public abstract DateTimeOffset LastWriteTime { get; }
        public abstract string ModifiedByUser { get; }

        public abstract Stream OpenRead();

        /// <summary>
        /// The content as UTF-8 text (a byte order mark is honoured).
        /// </summary>
        public TextReader OpenTextReader() => new StreamReader(this.OpenRead(), Encoding.UTF8);

        public string ReadAllText()
        {
            using var reader = new StreamReader(this.OpenRead(), Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
