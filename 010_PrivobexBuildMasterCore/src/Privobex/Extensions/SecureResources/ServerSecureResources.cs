using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.SecureResources;
using Privobex.Extensions.Credentials;
using Privobex.Serialization;

namespace Privobex.Extensions.SecureResources
{
    /// <summary>
    /// Another BuildMaster server, reached at its URL with an API key (token credentials).
    /// </summary>
    [DisplayName("BuildMaster Server")]
    public sealed class BuildMasterSecureResource : SecureResource
    {
        [Persistent]
        public string ServerUrl { get; set; }

        public override IReadOnlyCollection<Type> CompatibleCredentials => [typeof(TokenCredentials)];

        public override RichDescription GetDescription() => new("BuildMaster at ", new Hilite(this.ServerUrl));
    }

    /// <summary>
    /// An Otter server, reached at its URL with an API key (token credentials).
    /// </summary>
    [DisplayName("Otter Server")]
    public sealed class OtterSecureResource : SecureResource
    {
        [Persistent]
        public string ServerUrl { get; set; }

        public override IReadOnlyCollection<Type> CompatibleCredentials => [typeof(TokenCredentials)];

        public override RichDescription GetDescription() => new("Otter at ", new Hilite(this.ServerUrl));
    }
}
