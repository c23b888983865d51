using System;
using System.Linq;
using Privobex.BuildMaster.ClusterManagement;
using Privobex.BuildMaster.Messaging;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Data.Tables
{
    partial class ClusterNodes_Extended
    {
        /// <summary>
        /// The endpoint that this service node's messenger listens on: the node's own address unless
        /// <paramref name="ignoreNodeOverride"/>, else the global endpoint, where a tcp:// endpoint
        /// with a wildcard host (*, +, 0.0.0.0) takes the first address the node registered.
        /// </summary>
        public string GetMessengerEndpoint(bool ignoreNodeOverride)
        {
            if (!ignoreNodeOverride && !string.IsNullOrWhiteSpace(this.MessengerEndpointAddress_Text))
                return this.MessengerEndpointAddress_Text.Trim();

            var endpoint = MessengerConfig.Endpoint;
            if (!endpoint.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
                return endpoint;

            var parts = endpoint["tcp://".Length..].Split(':', 2);
            if (parts.Length != 2 || parts[0] is not ("*" or "+" or "0.0.0.0"))
                return endpoint;

            var address = Persistence.TryDeserializeFromPersistedObjectXml<ClusterNodeConfiguration>(this.Node_Configuration, out var config)
                ? config.IpAddresses?.FirstOrDefault()
                : null;
            return address == null ? null : $"tcp://{address}:{parts[1]}";
        }
    }
}
