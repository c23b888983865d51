namespace Garvatec.Analyst.Data
{
    /// <summary>
    /// The assemblies of a session.
    /// </summary>
    public interface IAssemblyInfoCollection
    {
    }
}
