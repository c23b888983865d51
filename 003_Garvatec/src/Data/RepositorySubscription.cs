using System;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using Garvatec.Messaging;
using Garvatec.Monitor;
using Garvatec.Server.Client;
using Garvatec.Server.Data;

namespace Garvatec.Data
{
  /// <summary>
  /// Describes the state of the Repository
  /// </summary>
  internal class RepositorySubscription
  {
    /// <summary>
    /// Rejects an empty Guid and a null or empty path. Anything that escapes Refresh is swallowed,
    /// so a missing or unreadable file yields an unconnected instance rather than a failed
    /// construction.
    /// </summary>
    internal RepositorySubscription(Guid repositoryId, string subscriptionPath)
    {
      if(repositoryId == Guid.Empty)
        throw new ArgumentOutOfRangeException("repositoryId", @"The repository Id is an empty guid");

      if(String.IsNullOrEmpty(subscriptionPath))
        throw new ArgumentNullException("subscriptionPath");

      m_RepositoryId = repositoryId;
      m_SubscriptionPath = subscriptionPath;
      // One definition file per subscription path, under a fixed name.
      m_FileNamePath = Path.Combine(m_SubscriptionPath, SubscriptionDefinitionFileName);
      
      try
      {
        Refresh();
      }
      catch
      {}
    }

    public Guid RepositoryId
    {
      get
      {
        return m_RepositoryId;
      }
    }

    public bool UseGarvatecSds
    {
      get
      {
        return m_UseGarvatecSds;
      }

      set
      {
        m_UseGarvatecSds = value;
      }
    }

    public string CustomerName
    {
      get
      {
        return m_CustomerName;
      }

      set
      {
        m_CustomerName = value;
      }
    }

    public string ApplicationBaseDirectory
    {
      get
      {
        return m_ApplicationBaseDirectory;
      }

      set
      {
        m_ApplicationBaseDirectory = value;
      }
    }

    public string HostName
    {
      get
      {
        return m_HostName;
      }

      set
      {
        m_HostName = value;
      }
    }

    public int Port
    {
      get
      {
        return m_Port;
      }

      set
      {
        m_Port = value;
      }
    }

    public bool UseSsl
    {
      get
      {
        return m_UseSsl;
      }

      set
      {
        m_UseSsl = value;
      }
    }

    public string ComputerKey
    {
      get
      {
        return m_ComputerKey;
      }

      set
      {
        m_ComputerKey = value;
      }
    }

    public DateTimeOffset AddedDt
    {
      get
      {
        return m_AddedDt;
      }

      set
      {
        m_AddedDt = value;
      }
    }

    /// <summary>
    /// Does the subscription already exist?
    /// </summary>
    public bool Exists
    {
      // True only means the file is present; it says nothing about IsConnected.
      get { return File.Exists(m_FileNamePath); }
    }

    public bool IsConnected
    {
      get
      {
        return m_IsConnected;
      }
    }

    public SessionSynchronizationMode SyncMode
    {
      get
      {
        return m_SyncMode;
      }

      set
      {
        m_SyncMode = value;
      }
    }

    public string TestUrl
    {
      get
      {
        // Every read creates and disposes a connection.
        string testUrl = null;
        //retrieve the TestUdl for UI sake.
        using(HubConnection connection = CreateConnection())
        {
          testUrl = connection.EndUserTestUrl;
        }

        return testUrl;
      }
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it.
    /// </summary>
    public HubConnection CreateConnection()
    {
      HubConnection connection = new HubConnection(m_UseGarvatecSds, m_CustomerName, HostName, Port, UseSsl, ApplicationBaseDirectory);
      connection.EnableLogging = true;
      connection.SetCredentials(RepositoryId, RepositoryKeyContainer, false);

      return connection;
    }

    public void Refresh()
    {
      // With no file the subscription is simply not connected; the other fields keep their current
      // values.
      if(!File.Exists(m_FileNamePath))
      {
        m_IsConnected = false;
        return;
      }

      try
      {
        //Since we've had multiple threads trying to access this over time, we're going to try reading it a few times if necessary.
        byte[] fileContents = null;
        bool goalAccomplished = false;

        // Retries every 100 ms for up to 10 seconds, about 100 attempts. After that the last
        // exception goes to the outer catch, which logs it.
        DateTime retryStart = DateTime.Now;
        DateTime retryEnd = retryStart.AddSeconds(10);

        while(!goalAccomplished)
        {
          try
          {
            fileContents = File.ReadAllBytes(m_FileNamePath);
            goalAccomplished = true;
          }
          catch(Exception)
          {
            if(DateTime.Now < retryEnd)
            {
              //within our retry timeout so we'll wait a moment and try again
              System.Threading.Thread.Sleep(100); //0.1 second (multi-threaded collisions should be less than 32ms though)
            }
            else
            {
              throw; //let our local catch clauses handle it
            }
          }
        }

        RepositorySubscriptionXml xml;
        using(MemoryStream buffer = new MemoryStream(fileContents))
        {
          XmlSerializer xmlSerializer = new XmlSerializer(typeof(RepositorySubscriptionXml));
          xml = (RepositorySubscriptionXml)xmlSerializer.Deserialize(buffer);
        }

        // A malformed stored id throws here and is logged by the outer catch, leaving the fields
        // as they were.
        Guid xmlRepoId = new Guid(xml.id);

        m_UseGarvatecSds = xml.useGarvatecSds;
        m_CustomerName = xml.customerName;
        m_HostName = xml.hostName;
        // A missing port reads as 0, and Save writes the port only when it is non-zero, so 0
        // round-trips as "not specified". A missing useSsl reads as false.
        m_Port = xml.portSpecified ? xml.port : 0;
        m_UseSsl = xml.useSslSpecified ? xml.useSsl : false;
        m_ApplicationBaseDirectory = xml.applicationBaseDirectory;
        m_SyncMode = DataConverter.FromSessionSynchronizationModeXml(xml.syncMode.ToString());

        // Server settings load whatever the stored Id is, but the computer key and added date load
        // only when it matches. On a mismatch they keep their prior values, which are null and
        // default when called from the constructor, so the subscription reads as not connected.
        if(m_RepositoryId == xmlRepoId)
        {
          //then we need to update all our connection data.
          m_ComputerKey = xml.computerKey;
          m_AddedDt = DataConverter.FromDateTimeOffsetXml(xml.addedDt);
        }
        else
        {
          Log.Write(LogMessageSeverity.Error, "Garvatec.Repository.Subscribe", "Unable to Read Repository Subscription due to missmatched Repository Id", "While attempting to read an existing repository subscription from disk at {0} the stored repository Id doesn't match our current repository id, so the subscription couldn't be completely loaded.\r\nCurrent Repository Id: {1}\r\nStored Repository Id: {2}", m_FileNamePath, m_RepositoryId, xmlRepoId);
        }

        // Connected requires both a non-empty computer key and a configuration that passes
        // validation.
        m_IsConnected = !String.IsNullOrEmpty(m_ComputerKey);

        if(m_IsConnected)
        {
          //verify the connection details in case we need to change the status.
          try
          {
            //this will throw if any part of the configuration is invalid.
            ServerConfiguration.ValidateConfiguration(m_UseGarvatecSds, m_CustomerName, m_HostName, m_Port, m_UseSsl, m_ApplicationBaseDirectory);
          }
          catch
          {
            m_IsConnected = false;
          }
        }
      }
      catch(Exception ex)
      {
        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Repository.Subscribe", "Unable to Read Repository Subscription", "While attempting to read an existing repository subscription from disk at {0} an exception was thrown, so the subscription couldn't be completely loaded.\r\nException ({1}): {2}", m_FileNamePath, ex.GetType().FullName, ex.Message);
      }
    }

    public void Save()
    {
      //we need to ensure that our path exists before we save.
      FileSystemTools.EnsurePathExists(m_FileNamePath);

      RepositorySubscriptionXml xml = new RepositorySubscriptionXml();
      xml.id = RepositoryId.ToString();

      xml.useGarvatecSds = m_UseGarvatecSds;
      // Only the fields for the chosen mode are written. After Save and Refresh the other mode's
      // fields come back null or default; for example, HostName is null when UseGarvatecSds is
      // true.
      if(m_UseGarvatecSds)
      {
        xml.customerName = m_CustomerName;
      }
      else
      {
        xml.hostName = m_HostName;
        if(m_Port != 0)
        {
          xml.port = m_Port;
          xml.portSpecified = true;
        }
        xml.useSsl = m_UseSsl;
        xml.useSslSpecified = true;
        xml.applicationBaseDirectory = m_ApplicationBaseDirectory;
      }

      xml.computerKey = ComputerKey;
      xml.addedDt = DataConverter.ToDateTimeOffsetXml(AddedDt);
      xml.syncMode = DataConverter.ToSessionSynchronizationModeXml(SyncMode.ToString());

      byte[] fileContents;
      // The XML is serialized to memory first, so a serialization failure never touches the file
      // and every retry writes identical bytes.
      using(MemoryStream buffer = new MemoryStream(2048)) //2K initial guess at size.  should be bigger than we need eventually.
      {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof(RepositorySubscriptionXml));
        xmlSerializer.Serialize(buffer, xml);
        fileContents = buffer.ToArray();
      }

      //Since we've had multiple threads trying to access this over time, we're going to try writing it a few times if necessary.
      bool goalAccomplished = false;

      DateTime retryStart = DateTime.Now;
      DateTime retryEnd = retryStart.AddSeconds(10);

      // Same 10-second, 100 ms retry as Refresh. When it runs out, the failure is logged and
      // rethrown to the caller.
      while(!goalAccomplished)
      {
        try
        {
          File.WriteAllBytes(m_FileNamePath, fileContents);
          goalAccomplished = true;
        }
        catch(Exception ex)
        {
          if(DateTime.Now < retryEnd)
          {
            //within our retry timeout so we'll wait a moment and try again
            System.Threading.Thread.Sleep(100); //0.1 second (multi-threaded collisions should be less than 32ms though)
          }
          else
          {
            Log.Write(LogMessageSeverity.Verbose, LogWriteMode.Queued, ex, "Garvatec.Repository.Subscribe", "Unable to Update Repository Subscription", "While attempting to write out the repository subscription to disk at {0} an exception was thrown repeatedly, and we exhausted our retries\r\nException ({1}): {2}", m_FileNamePath, ex.GetType().FullName, ex.Message);
            throw; //we are not able to write this so there's nothing we can actually do.
          }
        }
      }

      Log.Write(LogMessageSeverity.Verbose, "Garvatec.Repository.Subscribe", "Repository subscription saved", "The repository subscription has been saved to disk.\r\nFile: {0}\r\nCurrent configuration:\r\n{1}", m_FileNamePath, this);
    }

    public void Connect(string sharedSecret, string hostName, string computerKey, string publicKey)
    {
      using(HubConnection testConnection = CreateConnection())
      {
        HubStatus proposedStatus;
        string statusReason;
        // Reachability is checked before anything is sent. A failure throws with the server's
        // reason and leaves the local state unchanged.
        if(!testConnection.CanConnect(out proposedStatus, out statusReason))
        {
          throw new InvalidOperationException("Unable to connect the subscription because " + statusReason);
        }

        Log.Write(LogMessageSeverity.Verbose, "Garvatec.Repository.Subscribe", "Repository subscription being connected", "The repository subscription for repository {0} is being connected to a server (or reconnected).\r\nFile: {1}\r\nCurrent Configuration:\r\n{2}", m_RepositoryId, m_FileNamePath, this);

        ClientRepositoryXml subscriptionRequest = new ClientRepositoryXml();
        subscriptionRequest.id = m_RepositoryId.ToString();
        subscriptionRequest.status = ClientRepositoryStatusXml.active;
        // The server request uses the host name, computer key and public key passed in; m_HostName
        // is not changed here.
        subscriptionRequest.hostName = hostName;
        subscriptionRequest.computerKey = computerKey;
        subscriptionRequest.publicKey = publicKey;
        subscriptionRequest.addedDt = DataConverter.ToDateTimeOffsetXml(DateTimeOffset.Now);
        // Matches the zero versions written to the local state below.
        subscriptionRequest.currentSessionsVersion = 0; //since this is an initial saving of this object.
        subscriptionRequest.lastContactDt = DataConverter.ToDateTimeOffsetXml(DateTimeOffset.Now);

        ClientRepositoryXml subscriptionConfiguration = testConnection.CreateSubscription(subscriptionRequest, sharedSecret);

        if(subscriptionConfiguration == null)
        {
          Log.Write(LogMessageSeverity.Error, "Garvatec.Repository.Subscribe", "No client repository configuration received from server", "Because no client repository Xml was received from the server we'll report that we couldn't create the subscription.");
          throw new InvalidOperationException("Unable to connect the subscription.");
        }

        //now that we have this data locally, let's capture it
        try
        {
          m_ComputerKey = computerKey;
          // The added date comes from the server's response, not the local time sent in the
          // request.
          m_AddedDt = DataConverter.FromDateTimeOffsetXml(subscriptionConfiguration.addedDt);

          RepositorySubscriptionState subscriptionState = new RepositorySubscriptionState(m_SubscriptionPath);
          subscriptionState.LastContactDt = DateTimeOffset.Now;
          subscriptionState.SessionsVersion = 0;
          subscriptionState.SessionsDataVersion = 0;

          subscriptionState.Save();
        }
        catch(Exception ex)
        {
          // A failure to reset the state is only logged; the subscription is still marked
          // connected and saved below.
          Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, "Garvatec.Repository.Subscribe", "Unable to successfully reset repository subscription state", "While attempting to reset the repository subscription state for repository {0} an exception was thrown.  The subscription may not retrieve old session data.\r\nException: {1}", m_RepositoryId, ex.Message);
        }
      }

      // Reached only after the server returned a configuration. Save writes the file, so Exists
      // and Refresh see the new subscription.
      m_IsConnected = true;
      Save();
    }

    /// <summary>
    /// Does nothing when not connected. The local file is removed first, and a failure to notify
    /// the server is logged and ignored, so the local disconnect stands either way.
    /// </summary>
    public void Disconnect()
    {
      if(IsConnected)
      {
        Log.Write(LogMessageSeverity.Verbose, "Garvatec.Repository.Subscribe", "Repository subscription being disconnected", "The repository subscription for repository {0} is being disconnected and purged from disk.\r\nFile: {1}\r\nCurrent Configuration:\r\n{2}", m_RepositoryId, m_FileNamePath, this);

        //Delete the file so that we'll no longer be connected
        try
        {
          File.Delete(m_FileNamePath);
        }
        catch(IOException)
        {
          //try again
          System.Threading.Thread.Sleep(16);
          // If this second attempt also throws, the exception leaves Disconnect before the state
          // reset and server notice, and IsConnected stays true.
          File.Delete(m_FileNamePath);
        }

        //reset the state (but don't delete the files - it'll maintain the current session data for this repository)
        try
        {
          RepositorySubscriptionState state = GetState();
          state.Reset();
        }
        catch(Exception ex)
        {
          Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Repository.Subscribe", "Unable to reset subscription state", "While we attempted to disconnect the existing subscription for repository {0} an exception was thrown trying to resent the stored state.\r\nException: {1}", m_RepositoryId, ex.Message);
        }

        m_IsConnected = false;

        try
        {
          // The connection is built from the current settings, so the delete notice goes to the
          // same server the subscription used.
          using(HubConnection connection = CreateConnection())
          {
            ClientRepositoryDeleteRequest deleteRequest = new ClientRepositoryDeleteRequest(m_RepositoryId);
            connection.ExecuteRequest(deleteRequest, 0);
          }
        }
        catch(Exception deleteEx)
        {
          Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, deleteEx, "Garvatec.Repository.Subscribe", "Unable to notify server of disconnection", "While attempting to notify the server that we no longer want to subscribe to it an exception was thrown.  We will proceed to act as if it suceeded anyway.  Exception:\r\n{0}", deleteEx.Message);
        }

        Log.Write(LogMessageSeverity.Verbose, "Garvatec.Repository.Subscribe", "Repository subscription disconnected successfully", "The repository subscription for repository {0} has been disconnected.", m_RepositoryId);
      }
    }

    public bool CanConnect(out HubStatus status, out string reason)
    {
      // Uses the current property values, including any not yet saved.
      return HubConnection.CanConnect(UseGarvatecSds, CustomerName, HostName, Port, UseSsl, ApplicationBaseDirectory, out status, out reason);
    }

    public RepositorySubscriptionState GetState()
    {
      //the state needs this repo's subscription path
      return new RepositorySubscriptionState(m_SubscriptionPath);
    }

    /// <summary>
    /// Used in the log messages above. It mirrors Save's split between the two modes, and it leaves
    /// out the computer key.
    /// </summary>
    public override string ToString()
    {
      StringBuilder status = new StringBuilder(1024);

      status.AppendFormat("Repository Id: {0}\r\n", m_RepositoryId);
      status.AppendFormat("Sync Mode: {0}\r\n", m_SyncMode);
      status.AppendFormat("Use Garvatec SDS: {0}\r\n", m_UseGarvatecSds);
      if(m_UseGarvatecSds)
      {
        status.AppendFormat("Customer Name: {0}\r\n", m_CustomerName);
      }
      else
      {
        status.AppendFormat("Host Name: {0}\r\n", m_HostName);
        status.AppendFormat("Port Override: {0}\r\n", m_Port);
        status.AppendFormat("Use SSL: {0}\r\n", m_UseSsl);
        status.AppendFormat("Application Base Directory: {0}\r\n", m_ApplicationBaseDirectory);
      }
      status.AppendFormat("Added Dt: {0}\r\n", m_AddedDt);
      status.AppendFormat("Is Connected: {0}\r\n", m_IsConnected);

      return status.ToString();
    }

    private const string SubscriptionDefinitionFileName = "repository_sync.info";
    private const string RepositoryKeyContainer = "Garvatec_Repository_Key";

    private readonly string m_SubscriptionPath;
    private readonly string m_FileNamePath; //the full path to our definition file, used when saving.

    //private members we'll save.
    private Guid m_RepositoryId; //the repository Id
    private bool m_IsConnected;

    private bool m_UseGarvatecSds;
    private string m_CustomerName;
    private string m_HostName;
    private int m_Port;
    private bool m_UseSsl;
    private string m_ApplicationBaseDirectory;

    private string m_ComputerKey; //the computer key - which combined with the Repository Id is enough for the subscription server to find our computer configuration data.
    private DateTimeOffset m_AddedDt; //when we captured the subscription.

    private SessionSynchronizationMode m_SyncMode;
  }
}
