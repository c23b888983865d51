using System;
using System.IO;

namespace Garvatec.Server.Client
{
    /// <summary>
    /// A request from the DataHub client to deliver the configuration of an add in to the DataHub server.
    /// </summary>
    internal class AddInConfigurationUploadRequest : WebChannelRequestBase
    {
        /// <summary>
        /// Create the new request object
        /// </summary>
        public AddInConfigurationUploadRequest(string addInName, AddInConfigurationCategory category, object configuration)
            : base(true, true) //all synchronous requests require authentication
        {
            if (string.IsNullOrEmpty(addInName))
                throw new ArgumentNullException("addInName");

            // The runtime type of this object selects the serializer, so it must be non-null.
            if (configuration == null)
                throw new ArgumentNullException("configuration");

            AddInName = addInName;
            Category = category;
            Configuration = configuration;
        }

        /// <summary>
        /// The name of the Add In whose configuration the upload is modifying.
        /// </summary>
        public string AddInName { get; private set; }

        /// <summary>
        /// Which configuration category is being modified.
        /// </summary>
        public AddInConfigurationCategory Category { get; private set; }

        /// <summary>
        /// The configuration that should be uploaded
        /// </summary>
        public object Configuration { get; private set; }

        protected override void OnProcessRequest(IWebChannelConnection connection)
        {
            byte[] rawPayload = null;
            try
            {
                using (MemoryStream buffer = new MemoryStream())
                {
                    // Using the runtime type rather than a declared type keeps the members of
                    // derived configuration classes.
                    System.Xml.Serialization.XmlSerializer deserializer =
                        new System.Xml.Serialization.XmlSerializer(Configuration.GetType());
                    deserializer.Serialize(buffer, Configuration);

                    buffer.Position = 0;
                    // ToArray copies the whole stream regardless of Position.
                    rawPayload = buffer.ToArray();
                }
            }
            catch (Exception ex)
            {
                // A serialization failure is logged here and rethrown so nothing is uploaded.
                Monitor.Log.Write(Garvatec.Monitor.LogMessageSeverity.Error, Garvatec.Monitor.LogWriteMode.Queued, ex, "Garvatec.Add Ins", "Failed to serialize local configuration for uploade", "The provided configuration object couldn't be serialized to xml for transport to the server.\r\nAdd In: {0}\r\nCategory: {1}\r\n", AddInName, Category);
                throw;
            }

            // PUT goes to the same path that AddInConfigurationGetRequest reads, so a later get
            // for the same name and category returns this payload.
            connection.UploadData(GenerateResourceUri(), "PUT", XmlContentType, rawPayload);
        }

        private string GenerateResourceUri()
        {
            string configFile;
            switch (Category) 
            {
                case AddInConfigurationCategory.Common: configFile = "Common.xml"; break; 
                case AddInConfigurationCategory.Hub: configFile = "Hub.xml"; break;
                // An unknown category throws before anything is sent.
                default: throw new ArgumentOutOfRangeException();
            }

            return string.Format("AddIns/{0}/{1}", AddInName, configFile);
        }
    }
}
