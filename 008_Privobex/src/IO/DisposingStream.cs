/*
 * Forwards every stream operation to an inner stream. On disposal it disposes that inner stream
 * and then an owner object. The owner may be null, and it is cleared after disposal, so disposing
 * twice disposes the owner only once.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.IO
{
    /// <summary>
    /// Wraps a stream so that disposing it also disposes another object that the stream depends on.
    /// </summary>
    public sealed class DisposingStream : Stream
    {
        private readonly Stream inner;
        private IDisposable owner;

        public DisposingStream(Stream inner, IDisposable owner)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this.owner = owner;
        }

        public override bool CanRead => this.inner.CanRead;
        public override bool CanSeek => this.inner.CanSeek;
        public override bool CanWrite => this.inner.CanWrite;
        public override long Length => this.inner.Length;
        public override long Position
        {
            get => this.inner.Position;
            set => this.inner.Position = value;
        }

        public override void Flush() => this.inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
        /// <summary>
        /// ReadAsync is forwarded so that async reads use the inner stream's own asynchronous path;
        /// the other async methods use the base Stream implementations.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => this.inner.Seek(offset, origin);
        public override void SetLength(long value) => this.inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => this.inner.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The inner stream is disposed before the owner, so the stream can still use the
                // owner while it closes.
                this.inner.Dispose();
                this.owner?.Dispose();
                this.owner = null;
            }

            base.Dispose(disposing);
        }
    }
}
