/*
 * Abstract byte channel for messenger traffic, with in-memory, named-pipe and TCP implementations.
 * Static factories wrap an accepted pipe or socket, or connect to one. When connecting, they give
 * up after about a second, log the failure at debug level and return null. Dispose closes the pipe
 * or socket, and the in-memory channel holds nothing to release.
 */
using System;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;

namespace Privobex.ServiceMessaging
{
    internal abstract class MessengerChannel : IDisposable
    {
        public abstract bool Connected { get; }
        public abstract Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);
        public abstract Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken);

        public void Dispose() => this.Dispose(true);
        protected virtual void Dispose(bool disposing)
        {
        }

        public static MessengerChannel CreatePipe(PipeStream pipeStream) => new PipeChannel(pipeStream);
        /// <summary>
        /// Connecting runs synchronously on the calling thread and can block for up to the 1000 ms
        /// connect timeout; the result is wrapped in a completed task.
        /// </summary>
        public static Task<MessengerChannel> ConnectPipeAsync(string pipeName)
        {
            return Task.FromResult(ConnectPipeSync());
            MessengerChannel ConnectPipeSync()
            {
                try
                {
                    // The dot names the local machine.
                    var pipeStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                    pipeStream.Connect(1000);
                    return new PipeChannel(pipeStream);
                }
                catch (Exception ex)
                {
                    Logger.Log(MessageLevel.Debug, "Messenger connect failure: " + ex.Message, "Service Messenger", exception: ex);
                    return null;
                }
            }
        }

        public static MessengerChannel CreateTcp(TcpClient tcpClient) => new TcpChannel(tcpClient);
        public static async Task<MessengerChannel> ConnectTcpAsync(string host, int port)
        {
            var tcpClient = new TcpClient();

            // The connect runs in the background and is awaited for at most one second. The
            // outcome is decided by tcpClient.Connected at that moment, not by whether the task
            // has finished.
            var task = Task.Run(async () =>
            {
                try
                {
                    await tcpClient.ConnectAsync(host, port).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Failures are only logged here; the caller sees them as a null result.
                    Logger.Log(MessageLevel.Debug, "Messenger connect failure: " + ex.Message, "Service Messenger", exception: ex);
                }
            });

            await Task.WhenAny(task, Task.Delay(1000)).ConfigureAwait(false);

            if (tcpClient.Connected)
                return new TcpChannel(tcpClient);
            else
            {
                try
                {
                    // Errors from Close are ignored, since the attempt is already reported as
                    // failed by returning null.
                    tcpClient.Close();
                }
                catch
                {
                }

                return null;
            }
        }

        /// <summary>
        /// In-process channel in which two instances share a pair of queues, each end's outgoing
        /// queue being the other's incoming one.
        /// </summary>
        public sealed class InternalChannel : MessengerChannel
        {
            private readonly AsyncDataQueue incoming;
            private readonly AsyncDataQueue outgoing;

            public InternalChannel()
            {
                this.incoming = new AsyncDataQueue();
                this.outgoing = new AsyncDataQueue();
            }

            private InternalChannel(AsyncDataQueue incoming, AsyncDataQueue outgoing)
            {
                this.incoming = incoming;
                this.outgoing = outgoing;
            }

            public override bool Connected => true;

            /// <summary>
            /// Swapping the queues makes bytes written on this end readable on the returned end,
            /// and the reverse.
            /// </summary>
            public InternalChannel CreateRemote() => new InternalChannel(this.outgoing, this.incoming);
            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.incoming.ReadAsync(buffer, offset, count);
            /// <summary>
            /// Copies the written range so the caller can reuse its buffer at once. Each write
            /// becomes one queued chunk, and a zero-count write queues nothing.
            /// </summary>
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            {
                var newBuffer = new byte[count];
                Buffer.BlockCopy(buffer, offset, newBuffer, 0, count);
                this.outgoing.PutData(newBuffer);
                return PrivobexLib.CompletedTask;
            }
        }

        /// <summary>
        /// Named-pipe channel that passes reads and writes to the pipe stream and disposes it with
        /// the channel.
        /// </summary>
        private sealed class PipeChannel : MessengerChannel
        {
            private readonly PipeStream pipeStream;

            public PipeChannel(PipeStream stream)
            {
                this.pipeStream = stream;
            }

            /// <summary>
            /// Reports false, rather than throwing, when no stream is held.
            /// </summary>
            public override bool Connected => this.pipeStream?.IsConnected ?? false;

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.pipeStream.ReadAsync(buffer, offset, count, cancellationToken);
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.pipeStream.WriteAsync(buffer, offset, count, cancellationToken);

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    this.pipeStream.Dispose();

                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// TCP channel that reads and writes through the client's NetworkStream, fetched once at
        /// construction.
        /// </summary>
        private sealed class TcpChannel : MessengerChannel
        {
            private readonly TcpClient tcpClient;
            private readonly NetworkStream networkStream;

            public TcpChannel(TcpClient tcpClient)
            {
                this.tcpClient = tcpClient;
                this.networkStream = tcpClient.GetStream();
            }

            public override bool Connected => this.tcpClient?.Connected ?? false;

            public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.networkStream.ReadAsync(buffer, offset, count, cancellationToken);
            public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => this.networkStream.WriteAsync(buffer, offset, count, cancellationToken);

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    this.networkStream.Dispose();
                    this.tcpClient.Close();
                }

                base.Dispose(disposing);
            }
        }
    }
}
