using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

using Garvatec.Data;
using Garvatec.Server.Data;

namespace Garvatec.Monitor.AddIn
{
    /// <summary>
    /// Manages a persisted collection of stored credentials, either user scoped or machine scoped.
    /// </summary>
    /// <remarks>Importantly, this is NOT thread safe, and deliberately doesn't spend a lot of effort
    /// making itself thread safe because it is an incredibly coarse class that must be locked externally
    /// when in use.</remarks>
    internal class StoredCredentialCollection : Dictionary<string, StoredCredentialXml>
    {
        public StoredCredentialCollection(StoredCredentialScope scope)
        {
            Scope = scope;

            // Example: Machine scope gives "Garvatec_Credentials_Machine". Each scope uses its own
            // container.
            m_Container = "Garvatec_Credentials_" + scope;
        }

        #region Private Methods

        private DataProtectionScope DataProtectionScope
        {
            get
            {
                switch (Scope)
                {
                    case StoredCredentialScope.User:
                        return DataProtectionScope.CurrentUser;
                    case StoredCredentialScope.Machine:
                        return DataProtectionScope.LocalMachine;
                    case StoredCredentialScope.Remote:
                        return DataProtectionScope.CurrentUser; //it doesn't matter for Remote scope.
                    default:
                        // Any scope value outside the three handled here throws.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private Encryption GetEncryptor()
        {
            // User scope passes false; machine and remote scopes pass true. A file must be read
            // with an encryptor of the same scope that wrote it.
            return new Encryption(m_Container, Scope != StoredCredentialScope.User);
        }

        #endregion

        #region Private Properties and Methods

        private readonly object m_Lock = new object();
        private readonly string m_Container;
        private string m_PublicKey;

        #endregion

        #region Public Properties and Methods

        /// <summary>
        /// The kind of stored credentials this is managing
        /// </summary>
        public StoredCredentialScope Scope { get; private set; }

        /// <summary>
        /// The public key for this collection's encryption.
        /// </summary>
        public string PublicKey
        {
            get
            {
                lock (m_Lock)
                {
                    // The key is cached once a non-empty value is returned. An empty result is
                    // fetched again on the next call.
                    if (string.IsNullOrEmpty(m_PublicKey))
                    {
                        Encryption encryptor = GetEncryptor();
                        m_PublicKey = encryptor.PublicKey;
                    }
                }
                return m_PublicKey;
            }
        }

        /// <summary>
        /// True if the collection has had changes made to it since it was last saved.
        /// </summary>
        public bool Modified { get; private set; }

        /// <summary>
        /// Gets a specific set of credentials by key.
        /// </summary>
        /// <param name="key">The key to retrieve the credentials for.</param>
        /// <param name="account">The corresponding account, null value if not found.</param>
        /// <param name="password">The corresponding password, null value if not found.</param>
        /// <returns><c>true</c> if the requested credentials were found.</returns>
        public bool GetCredentials(string key, out string account, out string password)
        {
            // Locks on the instance, the same object Export and Import lock, so callers that lock
            // the collection externally are serialised with these calls.
            lock (this)
            {
                StoredCredentialXml entry;
                bool result = TryGetValue(key, out entry);

                if (result)
                {
                    //key found
                    account = entry.account;
                    password = entry.password;
                }
                else
                {
                    account = null;
                    password = null;
                }

                return result;
            }
        }

        /// <summary>
        /// Add or update a set of credentials by key.
        /// </summary>
        /// <param name="key">The key to map the credentials with.</param>
        /// <param name="account">The stored account name.</param>
        /// <param name="password">The stored password.</param>
        /// <returns><c>true</c> if updated an existing credential entry, <c>false</c> if created credential entry.</returns>
        public bool SetCredentials(string key, string account, string password)
        {
            lock (this)
            {
                StoredCredentialXml entry;
                bool result = TryGetValue(key, out entry);

                if (result)
                {
                    //key found
                    entry.account = account;
                    entry.password = password;
                }
                else
                {
                    // The key is not set on new entries. It lives only in the dictionary until
                    // Export copies it into each saved entry.
                    entry = new StoredCredentialXml
                    {
                        account = account,
                        password = password
                    };
                    Add(key, entry);
                }
                // Set even when the values written match the old ones.
                Modified = true;

                return result;
            }
        }

        /// <summary>
        /// Load or re-load credentials from the specified file of encrypted credentials.
        /// </summary>
        /// <param name="fileNamePath">The file to load.</param>
        /// <remarks>The loaded file must contain the contents of a StoredCredentialsListXml
        /// XML document, encrpyted using <see cref="Encryption"/> class, which the same
        /// scope of encryption that this collection was constructed for.</remarks>
        public void Load(string fileNamePath)
        {
            // A missing file leaves the current contents untouched, which is different from
            // loading an empty list.
            if (File.Exists(fileNamePath) == false)
                return; // nothing to load.
            
            byte[] encryptedData = File.ReadAllBytes(fileNamePath);
            Encryption encryptor = GetEncryptor();
            byte[] rawData = encryptor.Decrypt(encryptedData);

            Import(rawData);
        }

        /// <summary>
        /// Save the current collection of credentials to the specified file.
        /// </summary>
        /// <param name="fileNamePath">The file to save to.</param>
        public void Save(string fileNamePath)
        {
            FileSystemTools.EnsurePathExists(fileNamePath);

            byte[] rawData = Export();
            Encryption encryptor = GetEncryptor();
            byte[] encryptedData = encryptor.Encrypt(rawData);
            // The whole file is overwritten with the newly encrypted contents.
            File.WriteAllBytes(fileNamePath, encryptedData);
        }

        /// <summary>
        /// Export the current collection of credentials to a raw (unencrypted) byte array.
        /// </summary>
        /// <returns>The raw data, which must be encrypted with <see cref="Encryption"/> before persisting.</returns>
        public byte[] Export()
        {
            List<StoredCredentialXml> toExport = new List<StoredCredentialXml>();
            lock (this)
            {
                //populate the collection
                foreach (KeyValuePair<string, StoredCredentialXml> kvp in this)
                {
                    // Copies are taken under the lock so serialization can run outside it without
                    // seeing later changes.
                    StoredCredentialXml copy = new StoredCredentialXml
                    {
                        key = kvp.Key,
                        account = kvp.Value.account,
                        password = kvp.Value.password
                    };

                    toExport.Add(copy);
                }

                // Cleared when the snapshot is taken, before Save encrypts or writes anything.
                Modified = false;
            }

            //create the list data and serialize it to a Xml string
            StoredCredentialsListXml listXml = new StoredCredentialsListXml {credential = toExport.ToArray()};
            using (MemoryStream buffer = new MemoryStream(2 * 1024))
            {
                using (TextWriter textWriter = new StreamWriter(buffer, Encoding.UTF8))
                {
                    XmlTextWriter xmlWriter = new XmlTextWriter(textWriter);
                    XmlSerializer xs = new XmlSerializer(typeof(StoredCredentialsListXml));
                    // Empty namespaces keep the serializer from adding xsi and xsd declarations to
                    // the root element.
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    xs.Serialize(xmlWriter, listXml, ns);
                    xmlWriter.Flush();
                }

                // Called after the writer's using block so every UTF-8 byte has been flushed.
                // ToArray still works on the closed MemoryStream.
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Decrypt the provided data using the same encryption approach this instance uses
        /// internally for reading encrypted data from disk, and import the credentials it holds.
        /// </summary>
        /// <param name="encryptedData">The data we want to decrypt.</param>
        /// <remarks>Used to process credentials sent to the agent from a remote server - they are
        /// always encrypted with our public key, and decrypted with our private key.</remarks>
        public void Decrypt(byte[] encryptedData)
        {
            Encryption encryptor = GetEncryptor();
            byte[] rawData = encryptor.Decrypt(encryptedData);

            Import(rawData);
        }

        /// <summary>
        /// Import unencrypted XML stored credential data into our internal dictionary, replacing its current contents.
        /// </summary>
        /// <param name="rawData"></param>
        public void Import(byte[] rawData)
        {
            StoredCredentialsListXml credentialsList = null;
            if (rawData != null)
            {
                //import the unencrypted XML     
                using (MemoryStream buffer = new MemoryStream(rawData))
                {
                    XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                    ns.Add("", "http://www.logvendor.example/Repository/Repository.xsd");
                    XmlTextReader xmlReader = new XmlTextReader(buffer);
                    // The reader refuses DTDs and has no resolver, so the data cannot declare a
                    // DTD or pull in external content.
                    xmlReader.DtdProcessing = DtdProcessing.Prohibit;
                    xmlReader.XmlResolver = null;
                    XmlSerializer xs = new XmlSerializer(typeof(StoredCredentialsListXml), "http://www.logvendor.example/Repository/Repository.xsd");
                    credentialsList = (StoredCredentialsListXml)xs.Deserialize(xmlReader);
                }
            }

            // Null data or a list with no credential element leaves the current contents
            // unchanged. Otherwise the contents are replaced entirely.
            if ((credentialsList != null) && (credentialsList.credential != null))
            {
                lock (this)
                {
                    Clear();

                    foreach (StoredCredentialXml credentialXml in credentialsList.credential)
                    {
                        // A key that appears twice makes Add throw partway through, after Clear
                        // has already emptied the collection.
                        Add(credentialXml.key, credentialXml);
                    }

                    // Freshly imported contents match their source, so they count as unmodified.
                    Modified = false;
                }
            }
        }

        #endregion
    }
}
