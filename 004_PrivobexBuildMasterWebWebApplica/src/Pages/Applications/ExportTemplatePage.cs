/*
 * Exports an application as a universal package to the Templates package source, after checking
 * that the source exists and that no package with the chosen name is already there. The
 * compatibility-level list comes from a table that maps each template format version to a
 * BuildMaster version. The chosen level plus ".0" becomes the package version. The first table
 * entry is treated as the current level, and the range shown for it ends at this assembly's own
 * version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.UPack;


namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

[PageTitle("Export Sample Application")]
[CanonicalUrl("/export-sample-template")]
[ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
internal sealed class ExportTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
{
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }
    /// <summary>
    /// Satisfies ISecuredByApplicationShim by converting the query-string ApplicationId to int?.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => ApplicationId;
    public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<ExportTemplatePage>(SimplePageBase.Arg(nameof(ApplicationId), applicationId));

    /// <summary>
    /// Writes the application as a template package (tagged "template", at the chosen compatibility level's version)
    /// to the "Templates" package source, which apply-template and create-from-template read.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        // A null client means no Templates source is available; the page then shows only an error
        // with a link to the secure resources list, and no form.
        var client = await ProGetClient.TryCreateTemplatesSourceAsync();
        if (client == null)
        {
            this.MainContent.Add(InfoBox.Error(new P("You don't have a ", new A(ListSecureResourcesPage.BuildUrl(default(ApplicationId)), "Templates package source"), " configured to export the template to.")));
            return;
        }

        // Required, so the IsValid check in the click handler stops an empty name before any feed
        // call.
        var txtName = new AhTextInput { Required = true };
        var ddlLevel = new SelectList(BuildApplicationTemplateCompatabilityLevels());
        var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

        this.MainContent.Add(
            ctlError,
            new SlimFormField("Template name:", txtName),
            new SlimFormField("Compatibility level:", ddlLevel),
            new ActionButtonContainer(
                new PostBackButtonLink
                {
                    InnerText = "Export Template",
                    ClickAsync = async () =>
                    {
                        if (!this.IsValid)
                            return;

                        var name = txtName.Value.Trim();
                        // Any existing version of a package with this name counts as a clash,
                        // whatever its version number.
                        if ((await client.UpackFeed.ListPackageVersionsAsync(UniversalPackageId.Parse(name))).Count > 0)
                        {
                            ctlError.Visible = true;
                            ctlError.Controls.Add(new P($"There is already a template named {name} in the Templates package source."));
                            return;
                        }

                        var package = await ApplicationPackage.ReadApplicationAsync(this.ApplicationId.Id, false);
                        using var buffer = new MemoryStream();
                        package.Write(buffer, name, UniversalPackageVersion.Parse(ddlLevel.SelectedValue + ".0"), "template");
                        // Rewinds the buffer after writing so the upload reads the package from
                        // its first byte.
                        buffer.Position = 0;
                        await client.UpackFeed.UploadPackageAsync(buffer);
                        this.CloseModalWindow(true);
                    }
                },
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Keys are template compatibility levels and values are BuildMaster versions; the entries are
    /// listed from newest to oldest, and the list builder relies on that order.
    /// </summary>
    private static Dictionary<string, string> MinComatBuildMasterVersions = new Dictionary<string, string>
    {
        { "2.0", "23.0.0" },
        { "1.8", "22.0.0" },
        { "1.7", "7.0.5" },
        { "1.6", "7.0.0" },
        { "1.5", "6.2.0" },
        { "1.4", "6.1.19" },
        { "1.3", "6.1.18" },
        { "1.2", "6.1.15" },
        { "1.1", "6.1.1" }
    };
    /// <summary>
    /// Parsed from the first key the dictionary enumerates, "2.0" as written, which gives Major 2
    /// and Minor 0.
    /// </summary>
    private static Version AppTemplatCompatVersion = new(MinComatBuildMasterVersions.First().Key);
    public static int AppTemplatCompatVersionMaj = AppTemplatCompatVersion.Major;
    public static int AppTemplatCompatVersionMin = AppTemplatCompatVersion.Minor;
    private static IEnumerable<SelectListItem> BuildApplicationTemplateCompatabilityLevels()
    {
        // For level "2.0", ToString(2) gives "2.0", and the lookup yields "23.0.0". If the
        // assembly version is 23.0.4, the label reads "Current (2.0): BuildMaster 23.0.0 to
        // 23.0.4"; if it is exactly 23.0.0, only one version is shown.
        var verMinMajStr = AppTemplatCompatVersion.ToString(2);
        var appTemplDllVerStr = typeof(ExportTemplatePage).Assembly.GetName().Version.ToString(3);
        var minBMVerStr = MinComatBuildMasterVersions[verMinMajStr];
        var entryVerStr = appTemplDllVerStr == minBMVerStr ? minBMVerStr : minBMVerStr + " to " + appTemplDllVerStr;
        yield return new SelectListItem($"Current ({verMinMajStr}): BuildMaster {entryVerStr}", verMinMajStr);
        // Skips the current level, which already has its own entry above.
        foreach (KeyValuePair<string, string> kvp in MinComatBuildMasterVersions.Skip(1))
        {
            // Keeps entries whose major number matches the listed level and takes the first one's
            // value. The sort key is the same for every row, so the table's order decides. For
            // "1.7" the first major-1 entry is "1.8", so the label reads "BuildMaster 7.0.5 to
            // 22.0.0".
            IEnumerable<string> nextCompatVerStrs = MinComatBuildMasterVersions.Select(verMap => new { verMap, templateVer = new Version(kvp.Key) })
                .Select(a => new { a, mapVer = new Version(a.verMap.Key) })
                .Where(a => a.mapVer.Major == a.a.templateVer.Major)
                .OrderByDescending(a => a.a.templateVer)
                .Select(a => a.a.verMap.Value);
            yield return new SelectListItem($"Previous ({kvp.Key}): BuildMaster {kvp.Value} to {nextCompatVerStrs.First()}", kvp.Key);
        }
    }
}
