using System;
using System.IO;

namespace Privobex.Extensions.Scripting
{
    /// <summary>
    /// A file served as it is (an icon, a template...): its content, its type, and what caches need to know of it.
    /// </summary>
    public abstract class FileResource
    {
        public abstract string ContentType { get; }
        /// <summary>
        /// A tag that changes whenever the content does; null when unknown.
        /// </summary>
        public virtual string ETag => null;
        /// <summary>
        /// When the content last changed; null when unknown.
        /// </summary>
        public virtual DateTimeOffset? Modified => null;

        public abstract Stream OpenRead();
    }
}
