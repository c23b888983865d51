namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// The threads of a session.
    /// </summary>
    public interface IThreadInfoCollection
    {
    }
}
