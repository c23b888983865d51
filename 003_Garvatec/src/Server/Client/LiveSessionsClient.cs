using System;
using System.Collections.Generic;

using Garvatec.Data;
using Garvatec.Messaging;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;
using Garvatec.Monitor.Windows;

namespace Garvatec.Server.Client
{
  /// <summary>
  /// A specialized NetworkClient for a Live session explorer
  /// </summary>
  internal class LiveSessionsClient : NetworkClient
  {
    private readonly object m_Lock = new object();
    /// <summary>
    /// Written by the read loop and read by callers of SessionHeaders on other threads, so every
    /// access goes through m_Lock. Keyed by session Id, so a session is listed at most once.
    /// </summary>
    private readonly Dictionary<Guid, SessionHeader> m_Sessions = new Dictionary<Guid, SessionHeader>();
    private readonly Guid m_RepositoryId;

    /// <summary>
    /// Create a new instance of this class
    /// </summary>
    /// <param name="options">connection options to use to connect to the specified server</param>
    /// <param name="repositoryId">the repository Id we want to connect to</param>
    public LiveSessionsClient(NetworkConnectionOptions options, Guid repositoryId)
      : base(options, true)
    {
      m_RepositoryId = repositoryId;
    }

    /// <summary>
    /// Get a list of the sessions we know about from this repository
    /// </summary>
    public System.Collections.Generic.IList<SessionHeader> SessionHeaders
    {
      get
      {
        lock(m_Lock)
        {
          // A snapshot copy, so callers can enumerate it without holding the lock while the read
          // loop keeps changing the dictionary.
          return new List<SessionHeader>(m_Sessions.Values);
        }
      }
    }

    /// <summary>
    /// Start a non-modal dialog to view a live session.
    /// </summary>
    /// <remarks>The returned form will be open and connected to the server and getting live data.  It's
    /// lifecycle is self-managed.  Because it is non-modal, you should be sure to use MdiParent to properly
    /// position it relative to other forms (or to Application.OpenForms)</remarks>
    /// <param name="sessionId">the session Id they are trying to view</param>
    /// <returns>Reference to the new, live viewer dialog</returns>
    public NetworkViewerDialog StartLiveViewDialog(Guid sessionId)
    {
      NetworkViewerDialog newViewer = new NetworkViewerDialog();
      newViewer.Connect(Options, sessionId);

      return newViewer;
    }

    /// <summary>
    /// Start a live viewer control connected to the specified session
    /// </summary>
    /// <param name="sessionId">the session Id they are trying to view</param>
    /// <returns>The newly created and connected viewer control</returns>
    public LiveLogViewer StartLiveViewControl(Guid sessionId)
    {
      NetworkReader connection = new NetworkReader(this.GetOptions(), sessionId);

      LiveLogViewer viewer = new LiveLogViewer(true, false, connection);
      return viewer;
    }

    /// <summary>
    /// Refresh the list of live sessions -- this will send data requests to the server and will force updates to
    /// the SessionHeaderAvailable and SessionHeaderRemoved events.
    /// </summary>
    public void Refresh()
    {
      // Failures are logged as a warning and never thrown, which suits UI calls. Internal paths
      // call ActionRefresh directly so that a send failure reaches their caller.
      try
      {
        ActionRefresh();
      }
      catch(Exception ex)
      {
        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to refresh live sessions client", "Exception: {0}", ex.Message);
      }
    }
    
    protected override bool Connect()
    {
      // Registers as an analyst for this repository before asking for headers, so the request that
      // follows applies to that repository.
      RegisterAnalystCommandPacket registerMessage = new RegisterAnalystCommandPacket(m_RepositoryId, Log.SessionSummary.FullyQualifiedUserName);
      this.SendPacket(registerMessage);

      //Now we need to request the current list of open sessions.
      this.ActionRefresh();

      return true;
    }

    /// <summary>
    /// Reads until ReadNetworkPacket returns null. Header packets add or replace an entry; closed
    /// packets go to RemoveHeader; anything else is ignored.
    /// </summary>
    protected override void TransferData()
    {
      NetworkPacket packet;
      do
      {
        packet = this.ReadNetworkPacket();
        if (packet != null)
        {
          SessionHeaderPacket headerPacket = packet as SessionHeaderPacket;
          SessionClosedPacket closePacket = packet as SessionClosedPacket;
          if (headerPacket != null)
          {
            AddUpdateHeader(headerPacket);
          }
          else if (closePacket != null)
          {
            RemoveHeader(closePacket.SessionId);
          }
        }
      } while (packet != null);
    }

    /// <summary>
    /// Occurs when notification of a new session is available. Contains the session header for the new session.
    /// </summary>
    public event SessionHeaderEventHandler SessionHeaderAvailable;

    /// <summary>
    /// Event handler to fire the SessionHeaderAvailable event.
    /// </summary>
    /// <param name="header">the new session header</param>
    protected virtual void OnSessionHeaderAvailable(SessionHeader header)
    {
      // Copying the delegate to a local first means an unsubscribe on another thread between the
      // null check and the call cannot cause a NullReferenceException. A subscriber's exception is
      // recorded, not rethrown, so a faulty handler cannot end the read loop.
      SessionHeaderEventHandler handlers = this.SessionHeaderAvailable;
      if(handlers != null)
      {
        try
        {
          handlers(this, new SessionHeaderEventArgs(header));
        }
        catch(Exception callbackException)
        {
          Log.RecordException(1, callbackException, null, LogCategory, true);
        }
      }
    }

    /// <summary>
    /// Occurs when notification that a session has been removed is available. Contains the details of the session that 
    /// was removed.
    /// </summary>
    public event SessionHeaderEventHandler SessionHeaderRemoved;

    /// <summary>
    /// Event handler to fire the SessionHeaderRemoved event.
    /// </summary>
    /// <param name="header">the removed session's header</param>
    protected virtual void OnSessionHeaderRemoved(SessionHeader header)
    {
      // Same local copy and exception handling as OnSessionHeaderAvailable.
      SessionHeaderEventHandler handlers = this.SessionHeaderRemoved;
      if(handlers != null)
      {
        try
        {
          handlers(this, new SessionHeaderEventArgs(header));
        }
        catch(Exception callbackException)
        {
          Log.RecordException(1, callbackException, null, LogCategory, true);
        }
      }
    }

    private void ActionRefresh()
    {
      GetSessionHeadersCommandPacket packet = new GetSessionHeadersCommandPacket();
      this.SendPacket(packet);
    }

    private void AddUpdateHeader(SessionHeaderPacket headerPacket)
    {
      lock(m_Lock)
      {
        // Indexer assignment, so a repeated header for the same session replaces the entry instead
        // of throwing on a duplicate key.
        m_Sessions[headerPacket.SessionHeader.SessionID] = headerPacket.SessionHeader;
      }

      // Raised after the lock is released, so handlers never run while m_Lock is held and can read
      // SessionHeaders.
      OnSessionHeaderAvailable(headerPacket.SessionHeader);
    }

    private void RemoveHeader(Guid sessionId)
    {
      SessionHeader header;
      lock(m_Lock)
      {
        // An unknown Id has no header to report, so it removes nothing and raises no event.
        if(!m_Sessions.TryGetValue(sessionId, out header))
        {
          return;
        }
        m_Sessions.Remove(sessionId);
      }

      OnSessionHeaderRemoved(header);
    }
  }
}
