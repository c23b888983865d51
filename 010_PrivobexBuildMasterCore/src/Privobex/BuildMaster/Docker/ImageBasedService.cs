using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Docker
{
    /// <summary>
    /// A container image that builds run in (an image-based service): its repository, tag filter, registry credential
    /// and the capabilities (dotnet, maven, ...) it provides, as stored in ImageBasedServices.
    /// </summary>
    public sealed class ImageBasedService
    {
        private static readonly (string Value, string Display)[] Capabilities = [("dotnet", ".NET"), ("maven", "Maven"), ("pypi", "PyPI"), ("nodejs", "NodeJS")];

        private ImageBasedService(ImageBasedServices row)
        {
            this.Id = row.ImageBasedService_Id;
            this.Name = row.ImageBasedService_Name;
            this.RepositoryName = row.Repository_Name;
            this.TagFilter = row.TagFilter_Text;
            this.CredentialName = row.Credential_Name;
            this.capabilities = row.Capabilities_Csv;
        }

        public int? Id { get; }
        public string Name { get; }
        /// <summary>The image repository, with its registry host in front unless it is on Docker Hub.</summary>
        public string RepositoryName { get; }
        /// <summary>The tag to run; '*' matches any text. Null for the latest tag.</summary>
        public string TagFilter { get; }
        public string CredentialName { get; }
        /// <summary>The stored comma-separated capability values.</summary>
        public string capabilities { get; }
        /// <summary>A stored service replaces a built-in one of the same name; no built-in services are defined.</summary>
        public bool OverridesBuiltIn => false;

        /// <summary>The registry host that the repository name starts with ("host.name/..." or "host:port/..."); null for Docker Hub.</summary>
        public string RegistryName
        {
            get
            {
                var slash = this.RepositoryName?.IndexOf('/') ?? -1;
                if (slash <= 0)
                    return null;
                var first = this.RepositoryName[..slash];
                return first.Contains('.') || first.Contains(':') || first.Equals("localhost", StringComparison.OrdinalIgnoreCase) ? first : null;
            }
        }

        /// <summary>The services that provide all of the given capability values (every service when none are given).</summary>
        public static IEnumerable<ImageBasedService> GetImageBasedServices(params string[] capabilities)
        {
            return DB.ImageBasedServices_GetImageBasedServices()
                .Select(r => new ImageBasedService(r))
                .Where(s => capabilities == null || capabilities.All(c => s.GetCapabilityValues().Contains(c, StringComparer.OrdinalIgnoreCase)))
                .ToList();
        }

        public static bool TryGetImageBasedService(string name, out ImageBasedService service)
        {
            service = string.IsNullOrEmpty(name) ? null : GetImageBasedServices().FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
            return service != null;
        }

        /// <summary>The display text of a capability value ("dotnet" gives ".NET"); an unknown value is given back trimmed.</summary>
        public static string GetCapabilityDisplay(string value)
        {
            value = value?.Trim();
            return Capabilities.FirstOrDefault(c => string.Equals(c.Value, value, StringComparison.OrdinalIgnoreCase)).Display ?? value;
        }

        /// <summary>The stored value of a capability's display text (".NET" gives "dotnet"); an unknown text is given back trimmed.</summary>
        public static string GetCapabilityValue(string display)
        {
            display = display?.Trim();
            return Capabilities.FirstOrDefault(c => string.Equals(c.Display, display, StringComparison.OrdinalIgnoreCase)).Value ?? display;
        }

        private IEnumerable<string> GetCapabilityValues() => (this.capabilities ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
