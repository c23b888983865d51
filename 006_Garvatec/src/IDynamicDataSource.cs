using System.Collections.Generic;

namespace Garvatec
{
    /// <summary>
    /// Brings a list up to date; items changed in place are returned for announcing.
    /// </summary>
    public interface IDynamicDataSource<TList>
    {
        void Synchronize(TList list, out IList<IDynamicData> deferredUpdates);

        string LogCategory { get; }
    }
}
