namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// A thread of a session.
    /// </summary>
    public interface IThreadInfo
    {
    }
}
