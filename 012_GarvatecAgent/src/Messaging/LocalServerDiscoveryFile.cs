using System.IO;
using System.Text;
using Garvatec.Monitor;

namespace Garvatec.Messaging
{
    /// <summary>
    /// Tells local agents where a live monitor server listens: one line with the agent port, the
    /// client port and the server's process id, written into the given stream.
    /// </summary>
    public class LocalServerDiscoveryFile
    {
        public LocalServerDiscoveryFile(int agentPort, int clientPort, int processId, Stream stream)
        {
            byte[] line = Encoding.UTF8.GetBytes(PlainText.Line(agentPort, clientPort, processId) + "\n");
            stream.Write(line, 0, line.Length);
            stream.Flush();
        }
    }
}
