/*
 * An accepted connection that exposes its TCP endpoint and an asynchronous, cancellable handshake
 * receive.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections
{
    internal interface IIncomingConnection
    {
        EndPoint TcpEndPoint { get; set; }
        Task ReceiveHandshakeAsync(CancellationToken cancellationToken);
    }
}
