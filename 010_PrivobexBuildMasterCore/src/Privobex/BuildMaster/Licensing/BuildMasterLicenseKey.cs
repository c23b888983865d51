using System;
using Privobex.Licensing;

namespace Privobex.BuildMaster.Licensing
{
    /// <summary>What a verified licence key grants.</summary>
    public sealed class BuildMasterLicenseKey
    {
        public BuildMasterLicenseType LicenseType { get; init; }
        /// <summary>A production key for the basic edition rather than enterprise.</summary>
        public bool IsBasicEdition { get; init; }
        public DateTime? ExpiresDate { get; init; }
        /// <summary>LDAP / Active Directory user directories may be used.</summary>
        public bool Ldap { get; init; }
        /// <summary>How many named users may sign in; null for no limit.</summary>
        public int? MaxUsers { get; init; }
    }
}
