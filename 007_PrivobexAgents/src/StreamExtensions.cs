/*
 * Stream helpers for fixed-size reads and 4-byte little-endian integers. The block readers loop
 * because a single Read or ReadAsync may return fewer bytes than asked. They stop early only when
 * the stream ends and return the short count, so each caller decides whether that is an error.
 * ReadInt32 turns a short read into EndOfStreamException, and ReadBlockTimeoutAsync bounds the
 * whole read with a 30-second timeout.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents
{
    internal static class StreamExtensions
    {
        /// <summary>
        /// Applies to the whole ReadBlockTimeoutAsync call, not to each individual read inside it.
        /// </summary>
        private static readonly TimeSpan ReadBlockTimeout = TimeSpan.FromSeconds(30);

        public static void WriteInt32(this Stream stream, int value)
        {
            var buffer = new byte[4];
            // The byte order is fixed so it does not depend on the machine, and ReadInt32 and
            // WriteInt32Async use the same order. Example: 1 is written as the bytes 01 00 00 00.
            BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
            stream.Write(buffer, 0, 4);
        }
        public static int ReadInt32(this Stream stream)
        {
            var buffer = new byte[4];
            if (stream.ReadBlock(buffer, 0, 4) != 4)
                throw new EndOfStreamException();
            return BinaryPrimitives.ReadInt32LittleEndian(buffer);
        }
        public static Task WriteInt32Async(this Stream stream, int value, CancellationToken cancellationToken)
        {
            var buffer = new byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
            return stream.WriteAsync(buffer, 0, 4, cancellationToken);
        }
        /// <summary>
        /// Reads until <paramref name="count"/> bytes are read or the stream ends; returns the number of bytes read.
        /// </summary>
        public static async Task<int> ReadBlockAsync(this Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            int total = 0;
            while (total < count)
            {
                int read = await stream.ReadAsync(buffer, offset + total, count - total, cancellationToken).ConfigureAwait(false);
                // A read of 0 means the stream has ended; without this break the loop would never
                // finish on a closed stream.
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }
        /// <summary>
        /// Like <see cref="ReadBlockAsync"/>, but throws <see cref="TimeoutException"/> when the data stop arriving.
        /// </summary>
        public static async Task<int> ReadBlockTimeoutAsync(this Stream stream, byte[] buffer, int offset, int count)
        {
            using var cts = new CancellationTokenSource(ReadBlockTimeout);
            try
            {
                return await stream.ReadBlockAsync(buffer, offset, count, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex) when (cts.IsCancellationRequested)
            {
                // Reached only when the 30-second source has fired; the filter lets any other
                // cancellation propagate unchanged.
                throw new TimeoutException("Connection timed out while receiving data.", ex);
            }
        }

        private static int ReadBlock(this Stream stream, byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (total < count)
            {
                int read = stream.Read(buffer, offset + total, count - total);
                if (read == 0)
                    break;
                total += read;
            }
            return total;
        }
    }
}
