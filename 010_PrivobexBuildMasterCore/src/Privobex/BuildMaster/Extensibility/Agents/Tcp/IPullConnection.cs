using System.Net;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>A connection that an agent opened to the agent listener, with values that the listener keeps on it.</summary>
    public interface IPullConnection
    {
        /// <summary>Where the agent connected from.</summary>
        EndPoint EndPoint { get; }
        bool TryGetValue(string name, out object value);
        void SetValue(string name, object value);
    }
}
