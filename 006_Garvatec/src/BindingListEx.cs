using System.ComponentModel;

namespace Garvatec
{
    /// <summary>
    /// The binding list that filtered lists are built on.
    /// </summary>
    public class BindingListEx<T> : BindingList<T>
    {
    }
}
