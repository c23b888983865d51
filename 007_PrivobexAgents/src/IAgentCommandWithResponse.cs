/*
 * A command that writes its result to a response stream when executed and can read such a stream
 * back into an untyped result.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

#nullable enable

namespace Privobex.Agents
{
    internal interface IAgentCommandWithResponse
    {
        Task ExecuteAsync(Stream responseStream);
        object? DeserializeResponse(Stream stream);
    }
}
