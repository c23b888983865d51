using Privobex.Serialization;

namespace Privobex.BuildMaster.ApiKeys
{
    /// <summary>
    /// The settings of a BuildMaster API key, persisted as XML in ApiKey_Configuration: which APIs the key may call.
    /// </summary>
    public sealed class ApiKey : Privobex.Web.Handlers.ApiKey
    {
        [Persistent]
        public bool AllowReleaseAndPackageDeploymentApi { get; set; }
        [Persistent]
        public bool AllowApplicationManagementApi { get; set; }
        [Persistent]
        public bool CanViewInfrastructure { get; set; }
        [Persistent]
        public bool CanUpdateInfrastructure { get; set; }
    }
}
