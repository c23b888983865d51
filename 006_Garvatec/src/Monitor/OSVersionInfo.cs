/*
 * Turns the operating system codes stored with a session into readable names. The constructor
 * computes all four names once. It derives a family name from platform, version and product type,
 * and an edition from the suite mask on Windows NT only. It then builds the full name, with and
 * without the service pack, by joining the non-empty parts with spaces.
 */
using System;

namespace Garvatec.Monitor
{
    /// <summary>
    /// The display names of an operating system from the codes recorded with a session: the platform
    /// (System.PlatformID), the version, the Windows suite mask and product type (1 workstation,
    /// 2 domain controller, 3 server).
    /// </summary>
    public class OSVersionInfo
    {
        /// <summary>
        /// Bits of the suite mask tested by GetEditionName; a product type of 1 marks a
        /// workstation, and any other value a server.
        /// </summary>
        private const int SuiteEnterprise = 0x2;
        private const int SuiteDataCenter = 0x80;
        private const int SuitePersonal = 0x200;
        private const int ProductWorkstation = 1;

        public OSVersionInfo(int platformCode, Version version, string servicePack, int suiteMask, int productType)
        {
            // A null version is taken as 0.0, so the family tests below always have a version to
            // read.
            FamilyName = GetFamilyName((PlatformID)platformCode, version ?? new Version(0, 0), productType);
            if ((PlatformID)platformCode == PlatformID.Win32NT)
                EditionName = GetEditionName(suiteMask, productType);

            // For example Win32NT, 6.1, "Service Pack 1", suite mask 0 and product type 1 give
            // "Windows 7 Professional Service Pack 1".
            FullName = string.IsNullOrEmpty(EditionName) ? FamilyName : FamilyName + " " + EditionName;
            FullNameWithServicePack = string.IsNullOrEmpty(servicePack) ? FullName : FullName + " " + servicePack;
        }

        public string FamilyName { get; private set; }
        public string EditionName { get; private set; }
        public string FullName { get; private set; }
        public string FullNameWithServicePack { get; private set; }

        private static string GetFamilyName(PlatformID platform, Version version, int productType)
        {
            switch (platform)
            {
                case PlatformID.Unix:
                    return "Unix " + version;
                case PlatformID.MacOSX:
                    return "macOS " + version;
                case PlatformID.Win32NT:
                    break;
                default:
                    return platform + " " + version;
            }

            bool workstation = productType == ProductWorkstation;
            // Tests run from newest to oldest. Major 10 with a build of 22000 or higher names
            // Windows 11 on a workstation, while any non-workstation with major 10 or more is
            // "Windows Server".
            if (version.Major >= 10)
                return workstation ? (version.Build >= 22000 ? "Windows 11" : "Windows 10") : "Windows Server";
            if (version.Major == 6 && version.Minor == 3)
                return workstation ? "Windows 8.1" : "Windows Server 2012 R2";
            if (version.Major == 6 && version.Minor == 2)
                return workstation ? "Windows 8" : "Windows Server 2012";
            if (version.Major == 6 && version.Minor == 1)
                return workstation ? "Windows 7" : "Windows Server 2008 R2";
            if (version.Major == 6)
                return workstation ? "Windows Vista" : "Windows Server 2008";
            if (version.Major == 5 && version.Minor == 2)
                return workstation ? "Windows XP x64" : "Windows Server 2003";
            if (version.Major == 5 && version.Minor == 1)
                return "Windows XP";
            return "Windows NT " + version;
        }

        private static string GetEditionName(int suiteMask, int productType)
        {
            // When several bits are set, Datacenter wins over Enterprise and Enterprise over Home;
            // with none set, the product type picks the edition.
            if ((suiteMask & SuiteDataCenter) != 0)
                return "Datacenter";
            if ((suiteMask & SuiteEnterprise) != 0)
                return "Enterprise";
            if ((suiteMask & SuitePersonal) != 0)
                return "Home";
            return productType == ProductWorkstation ? "Professional" : "Standard";
        }
    }
}
