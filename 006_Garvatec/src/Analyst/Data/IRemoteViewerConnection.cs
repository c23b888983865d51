namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// A session that a viewer can watch over the network.
    /// </summary>
    public interface IRemoteViewerConnection
    {
    }
}
