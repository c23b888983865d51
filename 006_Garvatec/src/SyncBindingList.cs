using System.ComponentModel;

namespace Garvatec
{
    /// <summary>
    /// A binding list that its users change from any thread while holding its lock.
    /// </summary>
    public class SyncBindingList<T> : BindingList<T>
    {
    }
}
