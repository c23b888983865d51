using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;

namespace Privobex.BuildMaster.ClusterManagement
{
    /// <summary>
    /// What a node of a BuildMaster cluster reports about itself when it registers (as persisted-object
    /// XML in ClusterNodes). Nodes are registered by machine name, "S" for the service and "W" for the
    /// web application.
    /// </summary>
    public sealed class ClusterNodeConfiguration
    {
        private static readonly Lazy<ClusterNodeConfiguration> current = new(Create);
        private static int? serviceId;
        private static int? webId;

        [Persistent]
        public string ApplicationVersion { get; set; }
        [Persistent]
        public string[] InstalledExtensions { get; set; }
        [Persistent]
        public string[] IpAddresses { get; set; }
        [Persistent]
        public string Platform { get; set; }
        /// <summary>
        /// Stored encrypted with the node's key, so a node whose key differs cannot read another's value.
        /// </summary>
        [Persistent(Encrypted = true)]
        public string AesEncryptedValue { get; set; }

        /// <summary>This process's own configuration.</summary>
        public static ClusterNodeConfiguration Current => current.Value;

        /// <summary>
        /// The cluster node id of this machine's service, registering it (as live now) the first time this process
        /// asks; with <paramref name="updateHeartbeat"/> the registration (and so its last-updated time) is written again.
        /// </summary>
        public static async Task<int?> GetOrUpdateServiceId(bool updateHeartbeat = false) => serviceId = await GetOrUpdateIdAsync("S", serviceId, updateHeartbeat).ConfigureAwait(false);
        /// <summary>The same as <see cref="GetOrUpdateServiceId"/>, for the web application's node.</summary>
        public static async Task<int?> GetOrUpdateWebId(bool updateHeartbeat = false) => webId = await GetOrUpdateIdAsync("W", webId, updateHeartbeat).ConfigureAwait(false);

        private static async Task<int?> GetOrUpdateIdAsync(string nodeTypeCode, int? knownId, bool updateHeartbeat)
        {
            if (knownId != null && !updateHeartbeat)
                return knownId;

            var name = Environment.MachineName;
            DB.ClusterNodes_CreateOrUpdate(name, nodeTypeCode, Persistence.SerializeToPersistedObjectXml(Current));
            return (await DB.ClusterNodes_GetNodesAsync(nodeTypeCode).ConfigureAwait(false))
                .FirstOrDefault(n => string.Equals(n.Node_Name, name, StringComparison.OrdinalIgnoreCase))?.ClusterNode_Id;
        }

        private static ClusterNodeConfiguration Create()
        {
            string[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(Dns.GetHostName()).Select(a => a.ToString()).ToArray();
            }
            catch
            {
                addresses = [];
            }

            string[] extensions = [];
            try
            {
                var path = BuildMasterConfig.Extensions.ExtensionsPath;
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                    extensions = Directory.GetFiles(path).Select(Path.GetFileNameWithoutExtension).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToArray();
            }
            catch
            {
            }

            return new ClusterNodeConfiguration
            {
                ApplicationVersion = typeof(ClusterNodeConfiguration).Assembly.GetName().Version?.ToString(),
                InstalledExtensions = extensions,
                IpAddresses = addresses,
                Platform = RuntimeInformation.OSDescription,
                AesEncryptedValue = nameof(ClusterNodeConfiguration)
            };
        }
    }
}
