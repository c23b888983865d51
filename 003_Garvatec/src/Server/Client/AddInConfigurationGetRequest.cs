using System;
using System.IO;

namespace Garvatec.Server.Client
{
    /// <summary>
    /// A request from the DataHub client to get the configuration of an add in from the DataHub server.
    /// </summary>
    internal class AddInConfigurationGetRequest : WebChannelRequestBase
    {
        /// <summary>
        /// Create the new request object
        /// </summary>
        public AddInConfigurationGetRequest(string addInName, AddInConfigurationCategory category, Type configurationType)
            : base(true, true) //all synchronous requests require authentication
        {
            // An empty name is rejected too, and it is also reported as ArgumentNullException.
            if (string.IsNullOrEmpty(addInName))
                throw new ArgumentNullException("addInName");

            if (configurationType == null)
                throw new ArgumentNullException("configurationType");

            AddInName = addInName;
            Configuration = null;
            Category = category;
            ConfigurationType = configurationType;
            // Stays false until a payload deserializes. On a parse failure, Configuration stays
            // null.
            IsValid = false;
        }


        /// <summary>
        /// The name of the Add In whose configuration is being requested.
        /// </summary>
        public string AddInName { get; private set; }

        /// <summary>
        /// Which configuration category is being requested.
        /// </summary>
        public AddInConfigurationCategory Category { get; private set; }

        /// <summary>
        /// The configuration that the hub returned for the add in name and category specified.
        /// </summary>
        public object Configuration { get; private set; }

        /// <summary>
        /// The type of object to expect.
        /// </summary>
        public Type ConfigurationType { get; private set; }

        /// <summary>
        /// True if the configuration is valid and the UploadConfiguration method should be used. When this is 
        /// true the DownloadObject and the DownloadRawData return values are usable.
        /// </summary>
        public bool IsValid { get; private set; }

        protected override void OnProcessRequest(IWebChannelConnection connection)
        {
            string uri = GenerateResourceUri();

            // Download exceptions are not caught here and propagate to the caller. Only parsing
            // and deserialization errors are caught below.
            byte[] rawPayload = connection.DownloadData(uri);

            using (MemoryStream buffer = new MemoryStream(rawPayload))
            {
                try
                {
                    System.Xml.Serialization.XmlSerializer deserializer =
                        new System.Xml.Serialization.XmlSerializer(ConfigurationType);
                    System.Xml.XmlReaderSettings readerSettings = new System.Xml.XmlReaderSettings();
                    // With DTDs prohibited and no resolver, the payload cannot declare entities or
                    // fetch external resources during parsing.
                    readerSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                    readerSettings.XmlResolver = null;
                    using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(buffer, readerSettings))
                    {
                        // The result is an instance of ConfigurationType, or the call throws.
                        Configuration = deserializer.Deserialize(reader);
                    }

                    IsValid = true;
                }
                catch (Exception ex)
                {
                    Monitor.Log.Write(Garvatec.Monitor.LogMessageSeverity.Error, Garvatec.Monitor.LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Failed to parse configuration retrieved from server", "We received a configuration file from the server however we couldn't deserialize it locally.  This may indicate that the versions are not compatible between the server and client, or the configuration is corrupt.\r\nAdd In: {0}\r\nCategory: {1}\r\nConfiguration Type: {2}\r\nException: {3}", AddInName, Category, ConfigurationType, ex.Message);
                }
            }
        }

        private string GenerateResourceUri()
        {
            string configFile;
            switch (Category)
            {
                case AddInConfigurationCategory.Common: configFile = "Common.xml"; break;
                case AddInConfigurationCategory.Hub: configFile = "Hub.xml"; break;
                // An unknown category throws before any download, because this runs ahead of the
                // try block.
                default: throw new ArgumentOutOfRangeException();
            }

            // AddInName is inserted as given. For example, "Foo" with Common gives
            // "AddIns/Foo/Common.xml".
            return string.Format("AddIns/{0}/{1}", AddInName, configFile);
        }
    }
}
