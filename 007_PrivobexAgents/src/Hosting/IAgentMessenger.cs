/*
 * Asynchronously receives the next message and sends a message, each as a whole stream; the
 * messenger is disposable.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Hosting
{
    internal interface IAgentMessenger : IDisposable
    {
        Task<Stream> GetNextMessageAsync();
        Task SendMessageAsync(Stream stream);
    }
}
