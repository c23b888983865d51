/*
 * Wraps a registered ISessionView whose views are created through the base class and initialized
 * with the owning SessionAddIn.
 */
using Garvatec.Analyst.AddIn;
using Garvatec.Analyst.Data;

namespace Garvatec.Monitor.AddIn
{
    internal class SessionViewExtension : LoadedExtensionView<ISessionView>
    {
        private readonly SessionAddIn m_SessionAddIn;

        public SessionViewExtension(RegisteredExtensionViewType<ISessionView> registeredType, SessionAddIn sessionAddIn) : base(registeredType)
        {
            m_SessionAddIn = sessionAddIn;
        }

        public ISessionView CreateView()
        {
            return OnCreateView();
        }

        protected override void OnInitialize(ISessionView newExtension)
        {
            // Passing the SessionAddIn gives the view the session and session controller alongside
            // the forwarded add-in members.
            newExtension.Initialize(m_SessionAddIn);
        }
    }
}
