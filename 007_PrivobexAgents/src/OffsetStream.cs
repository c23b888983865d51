/*
 * Presents an inner stream shifted by a fixed offset, so position 0 here is the offset in the
 * inner stream. Position, Length, SetLength and Begin seeks add or subtract the offset. Reads,
 * writes and flushes pass straight through at the inner stream's current position. Disposing the
 * wrapper disposes the inner stream.
 */
using System;
using System.IO;

namespace Privobex.Agents
{
    /// <summary>
    /// A view of a stream that begins at a fixed offset: position 0 of this stream is the offset in the inner stream.
    /// </summary>
    internal sealed class OffsetStream : Stream
    {
        private readonly Stream inner;
        private readonly long offset;

        public OffsetStream(Stream inner, long offset)
        {
            this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
            if (offset < 0)
                throw new ArgumentOutOfRangeException(nameof(offset));
            this.offset = offset;
        }

        public override bool CanRead => this.inner.CanRead;
        public override bool CanSeek => this.inner.CanSeek;
        public override bool CanWrite => this.inner.CanWrite;
        /// <summary>
        /// Example: an inner stream of 100 bytes with offset 10 reports a length of 90.
        /// </summary>
        public override long Length => this.inner.Length - this.offset;
        public override long Position
        {
            get => this.inner.Position - this.offset;
            set => this.inner.Position = value + this.offset;
        }

        public override void Flush() => this.inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => this.inner.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => this.inner.Write(buffer, offset, count);
        public override void SetLength(long value) => this.inner.SetLength(value + this.offset);
        public override long Seek(long offset, SeekOrigin origin)
        {
            // Every seek result has the offset subtracted so that it is a position in this stream.
            // Current and End seeks pass their argument unchanged because they are relative; only
            // Begin needs the offset added. Example: Seek(5, Begin) with offset 10 seeks the inner
            // stream to 15 and returns 5.
            return origin switch
            {
                SeekOrigin.Begin => this.inner.Seek(offset + this.offset, SeekOrigin.Begin),
                SeekOrigin.Current => this.inner.Seek(offset, SeekOrigin.Current),
                SeekOrigin.End => this.inner.Seek(offset, SeekOrigin.End),
                _ => throw new ArgumentOutOfRangeException(nameof(origin))
            } - this.offset;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
