using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec
{
    /// <summary>
    /// Owns a root list and brings it up to date from its data source on Refresh, on the thread of
    /// SyncObject when one is set (the window that shows the list).
    /// </summary>
    public class BindingListController<TList, TItem> where TList : FilteredBindingList<TItem>
    {
        private readonly object m_Lock = new object();
        private readonly IDynamicDataSource<TList> m_DataSource;
        private bool m_Dirty = true;

        public BindingListController(IDynamicDataSource<TList> dataSource, params object[] listArguments)
        {
            m_DataSource = dataSource;
            RootList = (TList)Activator.CreateInstance(typeof(TList), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new object[] { null, null, true, listArguments }, null);
            LastRefresh = DateTimeOffset.MinValue;
        }

        public TList RootList { get; private set; }

        public ISynchronizeInvoke SyncObject { get; set; }

        public DateTimeOffset LastRefresh { get; private set; }

        /// <summary>
        /// Notes that the source has changes for the next refresh.
        /// </summary>
        public void MarkDirty()
        {
            lock (m_Lock)
            {
                m_Dirty = true;
            }
        }

        /// <summary>
        /// Synchronizes the root list with the source: always when forced, else only when marked dirty.
        /// Without waitForCompletion the work is queued to the SyncObject's thread.
        /// </summary>
        public void Refresh(bool force, bool waitForCompletion)
        {
            lock (m_Lock)
            {
                if (!force && !m_Dirty)
                    return;
                m_Dirty = false;
            }

            ISynchronizeInvoke syncObject = SyncObject;
            if (syncObject != null && syncObject.InvokeRequired)
            {
                if (waitForCompletion)
                    syncObject.Invoke(new Action(Synchronize), null);
                else
                    syncObject.BeginInvoke(new Action(Synchronize), null);
            }
            else
            {
                Synchronize();
            }
        }

        private void Synchronize()
        {
            try
            {
                IList<IDynamicData> deferredUpdates;
                m_DataSource.Synchronize(RootList, out deferredUpdates);
                LastRefresh = DateTimeOffset.Now;

                foreach (IDynamicData item in deferredUpdates)
                {
                    int index = RootList.IndexOf((TItem)item);
                    if (index >= 0)
                        RootList.ResetItem(index);
                }
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, m_DataSource.LogCategory,
                    "Unable to refresh list", "Exception: {0}", ex.Message);
            }
        }
    }
}
