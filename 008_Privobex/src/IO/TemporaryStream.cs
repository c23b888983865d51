using System.IO;

namespace Privobex.IO
{
    /// <summary>
    /// A read/write stream over a new temporary file that is deleted when the stream is closed.
    /// </summary>
    public sealed class TemporaryStream : FileStream
    {
        public TemporaryStream() : this(0)
        {
        }
        private TemporaryStream(long expectedSize)
            : base(Path.GetTempFileName(), new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.ReadWrite, Options = FileOptions.DeleteOnClose, PreallocationSize = expectedSize })
        {
        }

        /// <summary>
        /// Creates a temporary stream with disk space reserved for about <paramref name="expectedSize"/> bytes.
        /// </summary>
        public static TemporaryStream Create(long expectedSize) => new(expectedSize);
    }
}
