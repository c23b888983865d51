using System.Collections.Generic;
using System.Linq;
using Privobex.ProGet;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    public static class ProGetComplianceExtensions
    {
        /// <summary>
        /// The package's compliance as a block: green when compliant, amber with a warning, red when noncompliant with an
        /// unresolved issue (or none recorded), grey when inconclusive; the count of unresolved issues follows.
        /// </summary>
        public static InfoBlock CreateComplianceInfoBlock(this ProGetBuildPackage package, IEnumerable<ProGetBuildIssue> issues)
        {
            var list = issues?.ToList() ?? [];
            int unresolved = list.Count(i => !i.Resolved);
            var type = package.IsNoncompliant() ? (list.Count > 0 && unresolved == 0 ? InfoBlockType.Warning : InfoBlockType.Error)
                : package.IsWarn() ? InfoBlockType.Warning
                : string.Equals(package.Compliance.Result, "Compliant", System.StringComparison.OrdinalIgnoreCase) ? InfoBlockType.Success
                : InfoBlockType.Unknown;
            var text = (package.Compliance.Result ?? "Inconclusive") + (unresolved > 0 ? $" ({unresolved} unresolved issue{(unresolved > 1 ? "s" : string.Empty)})" : string.Empty);
            return new InfoBlock(type, text) { Solid = false };
        }
    }
}
