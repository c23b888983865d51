/*
 * Modal page that chooses which version of one configuration file a release uses. It lists the
 * file's versions, newest first, in a drop-down and preselects the release's current override if
 * one exists. On save it stores the choice and closes the modal. ReleaseId and ConfigurationFileId
 * both come from the query string, in the pair BuildUrl writes.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/set-configuration-file-version")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)]
    [ModalPage(MinimumWidth = 450, MinimumHeight = 300)]
    internal sealed class SetReleaseConfigurationFileVersion : ReleasePage
    {
        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        public static string BuildUrl(int releaseId, int configurationFileId)
        {
            return HttpArgumentProvider.BuildUrl<SetReleaseConfigurationFileVersion>(
                Arg("ReleaseId", releaseId),
                Arg("ConfigurationFileId", configurationFileId)
            );
        }

        protected override void CreateChildControls()
        {
            var release = this.ReleaseModel.Release;
            this.Title = "Set Release " + release.Release_Name + " Configuration File";

            // The release row is read through ReleaseModel, but the configuration file and its
            // versions are loaded straight from the database.
            var configFile = DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, includeText: "Y");
            // Each version becomes a key/label pair: the key is the number as text, and the label
            // adds its creation time. For example, version 3 gives key "3" and label "3: " plus
            // the formatted date. Higher numbers come first.
            var versions = configFile.ConfigurationFileVersions_Combined
                .OrderByDescending(v => v.Version_Number)
                .Select(v => new KeyValuePair<string, string>(v.Version_Number.ToString(), $"{v.Version_Number}: {WUtil.FormatUtcDateTime(v.Version_CreatedOn_Date, DateTimeFormat.Enhanced)}"))
                .ToList();

            var ddlVersion = new SelectList()
            {
                ID = "ddlVersion1"
            };
            // The empty-valued "latest" entry is added before the numbered versions, so it heads
            // the list.
            ddlVersion.Items.Add(new SelectListItem("Use latest version", ""));
            ddlVersion.Items.AddRange(versions.Select(v => new SelectListItem(v.Value, v.Key)));

            // Only a row for this configuration file counts as an override. Its version number is
            // turned into text, so it matches one of the keys built above. With no row, the
            // selection is left as is.
            var cfileOverride = this.ReleaseModel.ReleaseConfigurationFiles.FirstOrDefault(rcf => rcf.ConfigurationFile_Id == this.ConfigurationFileId);
            if (cfileOverride != null)
                ddlVersion.SelectedValue = cfileOverride.Version_Number.ToString();

            var saveButton = new PostBackButtonLink
            {
                InnerText = "Save ",
                Click = () =>
                {
                    // The posted selection is read when the button is clicked, not when the page
                    // is built. It is parsed with AH.ParseInt and stored with the release's
                    // application id and number.
                    DB.Releases_SetConfigurationFileVersion(release.Application_Id, release.Release_Number, this.ConfigurationFileId, AH.ParseInt(ddlVersion.SelectedValue));
                    this.CloseModalWindow(true);
                }
            };

            this.MainContent.Add(
                new SlimFormField("Configuration file version:", ddlVersion),
                new ActionButtonContainer(saveButton, new CloseModalButtonLink())
            );
        }
    }
}
