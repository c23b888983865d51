using Garvatec.Data;
using Garvatec.Messaging;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;

namespace Garvatec.Server.Client
{
  /// <summary>
  /// A specialized NetworkClient for a Live agent
  /// </summary>
  internal class LiveAgentClient : NetworkClient
  {
    private readonly object m_Lock = new object();
    private readonly NetworkMessenger m_Messenger;

    /// <summary>
    /// Create a new instance of this class
    /// </summary>
    /// <param name="messenger">NetworkMessenger to use for the onward connection between the client and the server</param>
    /// <param name="options">connection options to use to connect to the specified server</param>
    public LiveAgentClient(NetworkMessenger messenger, NetworkConnectionOptions options)
      : base(options, true)
    {
      this.m_Messenger = messenger;
    }

    /// <summary>
    /// Allows us to re-send the session header when the session changes.
    /// </summary>
    public void SendSummary()
    {
      // The header is rebuilt from the current session summary on every call, so each resend
      // carries whatever changed since the last one.
      var header = new SessionHeader(Log.SessionSummary);
      SessionHeaderPacket headerPacket = new SessionHeaderPacket(header);
      this.SendPacket(headerPacket);
    }

    /// <summary>
    /// The agent registers under this session's Id before sending its header, so the summary that
    /// follows belongs to a session the server already knows.
    /// </summary>
    protected override bool Connect()
    {
      RegisterAgentCommandPacket registerMessage = new RegisterAgentCommandPacket(Log.SessionSummary.Id);
      this.SendPacket(registerMessage);

      //Now tell the server who we are
      this.SendSummary();

      return true;
    }

    /// <summary>
    /// Reads until ReadNetworkPacket returns null, which ends the transfer. Only start-view and
    /// session commands are acted on; every other packet type is read and dropped.
    /// </summary>
    protected override void TransferData()
    {
      NetworkPacket packet;
      do
      {
        packet = this.ReadNetworkPacket();
        if (packet != null)
        {
          LiveViewStartCommandPacket openCommand = packet as LiveViewStartCommandPacket;
          SendSessionCommandPacket forwardCommand = packet as SendSessionCommandPacket;
          if (openCommand != null)
          {
            this.m_Messenger.StartLiveView();
          }
          else if (forwardCommand != null)
          {
            //just send it to them
            this.m_Messenger.SendToServer((SendSessionCommandPacket)packet);
          }
        }
      } while (packet != null);
    }
  }
}
