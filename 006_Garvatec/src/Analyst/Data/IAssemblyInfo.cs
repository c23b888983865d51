namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// An assembly loaded in a session's process.
    /// </summary>
    public interface IAssemblyInfo
    {
        string Name { get; }
        string FullName { get; }
    }
}
