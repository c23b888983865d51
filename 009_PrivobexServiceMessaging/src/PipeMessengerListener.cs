/*
 * Accepts named-pipe clients in an endless loop. Each pass creates a new server instance of the
 * pipe and waits for a client to connect. It then passes the stream to the base class before
 * opening the next instance.
 */
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Privobex.ServiceMessaging
{
    internal sealed class PipeMessengerListener : MessengerListener
    {
        public PipeMessengerListener(string pipeName, System.Func<EncryptionKey> getKey)
            : base(getKey)
        {
            this.PipeName = pipeName;
        }

        public string PipeName { get; }

        public override async Task ListenAsync()
        {
            while (true)
            {
                // At most 10 server instances of this name can exist at once, counting those held
                // by connected clients.
                var pipeStream = new NamedPipeServerStream(this.PipeName, PipeDirection.InOut, 10, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await Task.Factory.FromAsync(pipeStream.BeginWaitForConnection, pipeStream.EndWaitForConnection, null).ConfigureAwait(false);
                var channel = MessengerChannel.CreatePipe(pipeStream);
                this.ClientConnected(channel);
                pipeStream = null;
            }
        }
    }
}
