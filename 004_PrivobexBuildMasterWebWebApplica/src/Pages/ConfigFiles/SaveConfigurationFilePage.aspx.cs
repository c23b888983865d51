/*
 * Modal page for confirming a save of a configuration file: it collects version notes and the
 * active releases the new version should apply to. It returns them to the opener through
 * CloseModalWindow. Both lazies share one database query for the file and its versions. The
 * application id and the highest version number come from that query. A release's checkbox starts
 * checked when the version it already uses equals that highest number. Each listed modified
 * instance gets a link to its differences.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Data;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[ModalPage(Width = 640, MinimumHeight = 400)]
[CanonicalUrl("/applications/configuration-files/edit/save")]
internal sealed class SaveConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim, IPrivilegesValidator
{
    [QueryStringArgument]
    public int ConfigurationFileId { get; set; }

    [QueryStringArgument(IsOptional = true)]
    public string[] ModifiedInstances { get; set; }

    /// <summary>
    /// Both lazies read from the same lazy query result, so the file record and its versions are
    /// fetched once per request at most. Whichever one is touched first triggers it.
    /// </summary>
    private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;
    private readonly Lazy<int> getMaxVersion;

    public SaveConfigurationFilePage()
    {
        var getConfigInfo = new Lazy<DB.Outputs.ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(ConfigurationFileId, null));
        this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
        // Highest version number, or 0 when the file has none. With versions 1, 2 and 3 this is 3.
        this.getMaxVersion = new Lazy<int>(() => getConfigInfo.Value.ConfigurationFileVersions_Combined.Select(v => v.Version_Number).DefaultIfEmpty(0).Max());
    }

    /// <summary>
    /// Reading this for the application security check runs the shared query first, and First()
    /// throws if the file id has no row.
    /// </summary>
    int? ISecuredByApplicationShim.ApplicationId => this.getConfigFile.Value.Application_Id;

    public static string BuildUrl(int configurationFileId, string[] modifiedInstances = null) => HttpArgumentProvider.BuildUrl<SaveConfigurationFilePage>(Arg(nameof(ConfigurationFileId), configurationFileId), Arg(nameof(SaveConfigurationFilePage.ModifiedInstances), modifiedInstances));

    protected override void CreateChildControls()
    {
        var configFile = this.getConfigFile.Value;
        var maxVersion = this.getMaxVersion.Value;

        this.Title = "Save Changes to " + (configFile.ConfigurationFile_Name ?? configFile.FilePath_Text);

        var txtVersionNotes = new AhTextArea
        {
            Rows = 5,
            Placeholder = "none"
        };

        var lstReleases = new List<(string, AhCheckboxInput)>();
        var allReleases = DB.Releases_GetReleasesSlim(configFile.Application_Id, "Active");
        foreach (var r in allReleases.OrderByDescending(r => r.Release_Sequence))
        {
            // A release that holds no version of this file yields 0. It is pre-checked only when
            // maxVersion is also 0, that is, when the file has no versions.
            var versionNumber = DB.Releases_GetRelease(r.Application_Id, r.Release_Number)
                .ReleaseConfigurationFiles
                .Where(f => f.ConfigurationFile_Id == this.ConfigurationFileId)
                .Select(f => f.Version_Number)
                .FirstOrDefault();
            // Stores the release number for the result but shows the release name as the label.
            // With max 3, a release already on version 3 starts checked and one on version 2
            // starts unchecked.
            lstReleases.Add((r.Release_Number, new AhCheckboxInput(r.Release_Name) { Checked = versionNumber == maxVersion }));
        }

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () => 
            {
                var selectedReleases = lstReleases.Where(r => r.Item2.Checked).Select(r => r.Item1);
                // Releases go back as a comma-joined list of release numbers, for example
                // "2.1,2.0", or an empty string when none are checked.
                CloseModalWindow(true, null, new { Notes = txtVersionNotes.Value, Releases = String.Join(",", selectedReleases)});
            }
        };

        // A missing ModifiedInstances gives an empty list. The difference links are hidden while
        // maxVersion is 0, since there is no saved version to compare against.
        this.MainContent.AddRange(
            new InfoBox(InfoBoxType.Information, new P("The following instances have been modified:"), new Ul((this.ModifiedInstances ?? []).Select(i => new Li(i + " ", new PopupHyperlink { InnerText = "[view differences]", Href = PendingDiffsPage.BuildUrl(this.ConfigurationFileId, i, maxVersion), Visible = maxVersion > 0, ScrollBars = true })))),
            new SlimFormField("Version notes:", txtVersionNotes),
            new SlimFormField("Apply to releases:", lstReleases.Select(l => l.Item2)) { Visible = allReleases.Count() > 1 },
            new ActionButtonContainer(btnSave, new CloseModalButtonLink()));
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Page Secured from Application, no need to do additional checks.
    }
}
