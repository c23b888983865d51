using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.IO
{
    /// <summary>
    /// Reads a forward-only stream (a zip entry's, for one) whose length is known elsewhere, and gives that length and
    /// the position read so far, which the stream itself can't.
    /// </summary>
    public sealed class PositionStream(Stream inner, long length) : Stream
    {
        private long position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// The length given by the caller, never checked against the bytes actually read.
        /// </summary>
        public override long Length => length;
        /// <summary>
        /// Position counts the bytes read so far; setting it throws because the stream is
        /// forward-only.
        /// </summary>
        public override long Position { get => this.position; set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => this.Advance(inner.Read(buffer, offset, count));
        public override int Read(Span<byte> buffer) => this.Advance(inner.Read(buffer));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) => this.Advance(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));
        /// <summary>
        /// The array overload goes through the Memory overload so every async read is counted in
        /// one place.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// This stream owns the inner stream and disposes it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }

        private int Advance(int read)
        {
            // A read of 0 at the end of the stream leaves the position unchanged.
            this.position += read;
            return read;
        }
    }
}
