/*
 * A package-name text box whose autocomplete suggestions come from the package feed chosen in a
 * companion PackageSourcePicker. The constructor stores that picker and does not read it yet. On
 * each autocomplete request, GetPackageSources parses the picker's posted form value as a secure
 * resource id and loads that resource. It then searches the resource's feed for the typed term and
 * yields the matching full package names in sorted order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Packages;
using Privobex.UPack.Net;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Packages
{
    internal sealed class PackageNamePicker : AhTextInput, IMandatoryClientIdPolicyContainer
    {
        bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;
        public string PackageName
        {
            get => base.Value;
            set => base.Value = value;
        }

        public PackageNamePicker(PackageSourcePicker picker)
        {
            // The lambda captures the picker, so suggestions follow the source posted with each
            // request rather than the selection at construction time.
            this.GetAutoCompleteValues = (term, context) => GetPackageSources(term, picker, context);
        }

        private static async IAsyncEnumerable<string> GetPackageSources(string term, PackageSourcePicker picker, AhHttpContext context)
        {
            // Suggestions stop here when the posted source value does not parse as an integer id.
            if (!AH.ParseInt(context.Request.Form[picker.Key]).HasValue)
                yield break;

            // An id with no matching secure resource also yields no suggestions.
            var resource = DB.SecureResources_GetSecureResource(AH.ParseInt(context.Request.Form[picker.Key]));
            if (resource == null)
                yield break;

            var feedClient = new DecrepitProGetClient(resource);
            var packages = await feedClient.UpackFeed.SearchPackagesAsync(term);
            // The full names are sorted with the default string comparer before they are yielded.
            foreach (var p in packages.Select(package => package.FullName.ToString()).OrderBy(s => s))
                yield return p;
        }
    }
}
