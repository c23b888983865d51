using System;
using Garvatec.Analyst.Data;
using Garvatec.Monitor;

namespace Garvatec.Server.Messaging.Net
{
    /// <summary>
    /// A single logical conversation with an agent or analyst
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("Source: {Source}, Dest: {Destination}, Id: {Id}")]
    internal abstract class NetworkConversation : IDisposable
    {
        private readonly NetworkSocketProxy m_Source;
        private readonly NetworkSocketProxy m_Destination;

        private readonly object m_Lock = new object();

        private bool m_IsDisposed;

        /// <summary>
        /// Creates a reversed proxy for analysts
        /// </summary>
        /// <param name="source"></param>
        /// <param name="destination"></param>
        /// <param name="channelId"></param>
        protected NetworkConversation(NetworkSocketProxy source, NetworkSocketProxy destination, Guid channelId)
        {
            //specify the channelId for this close
            Id = channelId;

            //create our source
            m_Source = source;
            // Subscribes to both ends: either proxy closing, for any reason, tears down the whole
            // conversation.
            m_Source.Closed += ProxyClosed;

            //create our destination
            m_Destination = destination;
            m_Destination.Closed += ProxyClosed;
        }

        /// <summary>
        /// The ChannelId for this conversation
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The proxy that initiated this conversation (the source) - either Agent or Analyst
        /// </summary>
        public NetworkSocketProxy Source
        {
            get { return m_Source; }
        }

        /// <summary>
        /// The proxy that we brought into the conversation (the destination) - either Agent or Analyst
        /// </summary>
        public NetworkSocketProxy Destination
        {
            get { return m_Destination; }
        }

        /// <summary>
        /// Starts the conversation between the two proxies.
        /// </summary>
        public void Start()
        {
            OnStart();
        }

        /// <summary>
        /// Closes the conversation by closing both proxies, using a protocol especially tailored to what kind of
        /// conversation we're in.
        /// </summary>
        public void Close()
        {
            if (Log.SilentMode == false)
                Log.Write(LogMessageSeverity.Verbose, "Loupe.Network.Proxy", "Closing proxy conversation", "Id: {0}", Id);

            lock (m_Lock)
            {
                // OnClose runs first, while both proxies are still open, so the subclass can still
                // use them. The proxies are closed after it.
                OnClose();
                // A proxy's Close fires its Closed event on this thread, which re-enters Close
                // through ProxyClosed. The lock is reentrant, so this does not deadlock.
                m_Source.Close();
                m_Destination.Close();

                //This will not invoke the ProxyClosed callbacks, but we don't need it to.
                Dispose();
            }
        }

        #region IDisposable

        /// <summary>
        /// Dispose of the conversation
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                // Dispose may be reached from Close and directly. The flag makes the second call a
                // no-op, so the proxies are disposed once here.
                if (m_IsDisposed)
                    return;

                m_IsDisposed = true;

                //we have no unmanaged resources.
                m_Source.Dispose();
                m_Destination.Dispose();

                GC.SuppressFinalize(this);
            }
        }
        #endregion

        /// <summary>
        /// Invoked when the conversation is started.
        /// </summary>
        protected abstract void OnStart();

        /// <summary>
        /// Invoked when either end wants to close the conversation
        /// </summary>
        protected abstract void OnClose();

        public override string ToString()
        {
            // Each proxy's ToString is multi-line, so the result spans several lines.
            return string.Format("Id: {0}\r\n{1}\r\n{2}", Id, m_Source, m_Destination);
        }

        /// <summary>
        /// Wired to both proxies' Closed events in the constructor.
        /// </summary>
        private void ProxyClosed(object sender, EventArgs e)
        {
            //if either of the two connections closes, we have to close out the whole thing
            Close();
        }
    }
}
