/*
 * Text input that autocompletes package versions from the feed and package name chosen in two
 * sibling pickers. On each autocomplete request it reads those pickers' posted form values and
 * resolves the feed to a secure resource. It then lists the package's versions through the feed
 * client and streams back those that match the typed prefix, newest first. A missing selection or
 * an unknown source yields no suggestions rather than an error.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Packages;
using Privobex.UPack;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Packages;

/// <summary>
/// Supports typing in a package version number.
/// </summary>
internal sealed class PackageVersionPicker : AhTextInput, IMandatoryClientIdPolicyContainer
{
    /// <summary>
    /// Always reports that an ID is required, so the input is rendered with a client ID.
    /// </summary>
    bool? IMandatoryClientIdPolicyContainer.IsIdRequired => true;

    public string? PackageVersion
    {
        get => this.Value;
        set => this.Value = value;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="PackageVersionPicker"/> class.
    /// </summary>
    /// <param name="sourcePicker">Picker control that specifies source feed of packages.</param>
    /// <param name="namePicker">Picker control that specifies package name.</param>
    public PackageVersionPicker(PackageSourcePicker sourcePicker, PackageNamePicker namePicker)
    {
        this.Placeholder = "latest";
        this.GetAutoCompleteValues = (term, context) => GetPackageVersionSources(term, sourcePicker, namePicker, context);
    }

    private static async IAsyncEnumerable<string> GetPackageVersionSources(
        string? term,
        PackageSourcePicker sourcePicker,
        PackageNamePicker namePicker,
        Privobex.Web.AhHttpContext context
        )
    {
        // Both sibling pickers are read from the same posted form by their Key. When the source ID
        // gives no integer or the name is blank, nothing is suggested.
        var selectedSourceId = AH.ParseInt(context.Request.Form[sourcePicker.Key]);
        var selectedPackageName = context.Request.Form[namePicker.Key];
        if (!selectedSourceId.HasValue || string.IsNullOrWhiteSpace(selectedPackageName))
        {
            yield break;
        }

        var source = DB.SecureResources_GetSecureResource(selectedSourceId);
        if (source == null)
        {
            yield break;
        }

        var client = new DecrepitProGetClient(source);
        var versions = await client.UpackFeed.ListPackageVersionsAsync(UniversalPackageId.Parse(selectedPackageName), false, 100);

        // Sorts by the version value rather than its text, then keeps versions whose text starts
        // with the term, ignoring case. For term "1.2", 1.2.0 and 1.20.1 match but 2.1.2 does not.
        // An empty term keeps every version.
        foreach (var version in versions.OrderByDescending(v => v.Version).Select(v => new { v, text = v.Version.ToString() }).Where(a => string.IsNullOrEmpty(term) || a.text.StartsWith(term, StringComparison.OrdinalIgnoreCase)).Select(a => a.text))
        {
            yield return version;
        }
    }
}
