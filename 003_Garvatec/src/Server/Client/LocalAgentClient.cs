using System;

using Garvatec.Messaging;
using Garvatec.Messaging.Net;
using Garvatec.Monitor;

namespace Garvatec.Server.Client
{
  /// <summary>
  /// Requests the credentials of an add-in from the server
  /// </summary>
  internal class AddInCredentialsGetRequest : WebChannelRequestBase
  {
    public const string PublicKeyHeader = "Garvatec-Client-Public-Key";

    /// <summary>
    /// Both arguments are required. IsValid stays false until a download completes.
    /// </summary>
    public AddInCredentialsGetRequest(string addInName, string publicKey)
      : base(true, true)
    {
      if(String.IsNullOrEmpty(addInName))
      {
        throw new ArgumentNullException("addInName");
      }

      if(String.IsNullOrEmpty(publicKey))
      {
        throw new ArgumentNullException("publicKey");
      }

      this.AddInName = addInName;
      this.PublicKey = publicKey;

      this.IsValid = false;
    }

    /// <summary>
    /// The AddIn Name for which we want Credentials
    /// </summary>
    public String AddInName
    {
      get; private set;
    }

    public String PublicKey
    {
      get; private set;
    }

    /// <summary>
    /// The credentials we downloaded from the server.
    /// </summary>
    public byte[] RawData
    {
      get; private set;
    }

    /// <summary>
    /// Was everything necessary to perform the action valid?
    /// </summary>
    public bool IsValid
    {
      get; private set;
    }

    /// <summary>
    /// This is the method that's called to really make the request.
    /// </summary>
    protected override void OnProcessRequest(IWebChannelConnection connection)
    {
      string resource = GenerateResourceUri();

      System.Collections.Generic.List<NameValuePair<string>> headers = new System.Collections.Generic.List<NameValuePair<string>>();
      // The public key travels as a request header, not in the resource path.
      headers.Add(new NameValuePair<string>(PublicKeyHeader, this.PublicKey));

      this.RawData = connection.DownloadData(resource, headers);
      // True as soon as DownloadData returns without throwing; the contents of RawData are not
      // checked.
      this.IsValid = true; //any successful request means we are valid (the response might not be valid however)
    }

    private string GenerateResourceUri()
    {
      // For an add-in named "Reports" this gives "AddIns/Reports/Credentials.bin". The name is
      // inserted as given.
      const string CredentialsFilename = "Credentials.bin"; //a well known name.
      return String.Format("AddIns/{0}/{1}", this.AddInName, CredentialsFilename);
    }
    
  }

  internal class AddInCredentialsUploadRequest : WebChannelRequestBase
  {
    /// <summary>
    /// An empty array is accepted; only null is rejected.
    /// </summary>
    public AddInCredentialsUploadRequest(string addInName, byte[] rawData)
      : base(true, true)
    {
      if(String.IsNullOrEmpty(addInName))
      {
        throw new ArgumentNullException("addInName");
      }

      if(rawData == null)
      {
        throw new ArgumentNullException("rawData");
      }

      this.AddInName = addInName;
      this.RawData = rawData;
    }

    /// <summary>
    /// The AddIn Name for which we want to upload Credentials
    /// </summary>
    public String AddInName
    {
      get; private set;
    }

    /// <summary>
    /// The credentials we want to upload to the server.
    /// </summary>
    public byte[] RawData
    {
      get; private set;
    }
    
    /// <summary>
    /// This is the method that's called to really make the request.
    /// </summary>
    protected override void OnProcessRequest(IWebChannelConnection connection)
    {
      string resource = GenerateResourceUri();

      // Sends a PUT to the same resource path that AddInCredentialsGetRequest downloads from.
      connection.UploadData(resource, "PUT", XmlContentType, this.RawData);
      //anything that works is a success, anything that fails throws - the headers provide no important status.
    }

    /// <summary>
    /// Must stay identical to AddInCredentialsGetRequest's path for the two requests to address the
    /// same resource.
    /// </summary>
    private string GenerateResourceUri()
    {
      const string CredentialsFilename = "Credentials.bin"; //a well known name.
      return String.Format("AddIns/{0}/{1}", this.AddInName, CredentialsFilename);
    }
  }
}
