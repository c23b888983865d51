/*
 * A drop-down of package sources read from the secure resources table, where each item's value is
 * the resource id as a string. It starts with an empty-valued "Select..." item. An optional
 * disk-path item follows, then one item per resource. PackageSourceId converts between the
 * selected string value and a nullable int.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Packages
{
    internal sealed class PackageSourcePicker : SelectList
    {
        public PackageSourcePicker(int? packageSourceId = null, bool includeBuiltIn = false, bool includeLocalDirectory= false)
        {
            this.PackageSourceId = packageSourceId;

            this.Items.Add(new SelectListItem("Select...", ""));
            if (includeLocalDirectory)
                this.Items.Add(new SelectListItem("(disk path on BuildMaster server)", "<diskpath>"));
            // The resource named "Templates" is dropped unless includeBuiltIn is set, and the name
            // is compared case-insensitively.
            this.Items.AddRange(DB.SecureResources_GetSecureResources().Where(s => includeBuiltIn || !s.SecureResource_Name.Equals("Templates", System.StringComparison.OrdinalIgnoreCase)).Select(s => new SelectListItem(s.QualifiedName, s.SecureResource_Id.ToString())));
        }

        public int? PackageSourceId
        {
            get => AH.ParseInt(this.SelectedValue);
            // Null is stored as an empty string, which is the same value as the "Select..."
            // placeholder.
            set => this.SelectedValue = value == null ? string.Empty : value.ToString();
        }
    }
}
