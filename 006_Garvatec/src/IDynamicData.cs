namespace Garvatec
{
    /// <summary>
    /// An item whose change a data source reports to be announced on the list's event thread.
    /// </summary>
    public interface IDynamicData
    {
    }
}
