/*
 * Modal editor for how a release template chooses its default deployables, working on the base
 * class's WorkingTemplate. It shows the option drop-down and, only while "Specify versions..." is
 * selected, a text area with one deployable per line. On save it rewrites the option and the
 * deployables list from the form, then hands the template to SaveWorkingTemplateAndClose.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/edit/deployables")]
    [PageTitle("Edit Release Template Deployables")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_ManageRelease)]
    internal sealed class EditReleaseTemplateDeployablesPage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId) => BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateDeployablesPage>(applicationId, Arg("TemplateId", templateId));

        protected override void CreateChildControls()
        {
            // Without a working template there is nothing to edit, so the modal closes and no form
            // is built.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow(true);
                return;
            }

            var ddlDefaultDeployables = new SelectList(
                new SelectListItem("From previous release", DefaultDeployableOption.FromPreviousRelease.ToString()), 
                new SelectListItem("From previous release with same template", DefaultDeployableOption.FromPreviousReleaseWithTemplate.ToString()), 
                new SelectListItem("Specify versions...", DefaultDeployableOption.SpecificVersions.ToString())
            );
            // Option values are the enum names, so the template's current option is preselected by
            // its ToString text.
            ddlDefaultDeployables.SelectedValue = this.WorkingTemplate.DefaultDeployableOption.ToString();

            var txtSpecificVersions = new AhTextArea
            {
                Rows = 5,
                Value = string.Join(Environment.NewLine, this.WorkingTemplate.Deployables.Select(d => d.Name + AH.NullIf("=" + d.ReferencedReleaseNumber, "=")))
            };

            var postBackButtonLink = new PostBackButtonLink(
                "Save Details",
                () =>
                {
                    // Parsing works because every option value is an enum member name.
                    this.WorkingTemplate.DefaultDeployableOption = (DefaultDeployableOption)Enum.Parse(typeof(DefaultDeployableOption), ddlDefaultDeployables.SelectedValue);
                    // Cleared before parsing, so choosing either "previous release" option saves
                    // an empty list.
                    this.WorkingTemplate.Deployables.Clear();

                    if (this.WorkingTemplate.DefaultDeployableOption == DefaultDeployableOption.SpecificVersions)
                    {
                        // Both '\r' and '\n' are used to split, so Windows line endings leave
                        // no carriage returns on the parts.
                        foreach (var line in txtSpecificVersions.Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // "Api=4.3.2" splits into two parts, and "Api" into one. "Api=1=2"
                            // gives three parts and is skipped.
                            var pair = line.Split('=');
                            if (pair.Length > 2)
                                continue;

                            pair[0] = pair[0].Trim();

                            // Names are compared ignoring case, and the first occurrence wins:
                            // "api=1" followed by "API=2" keeps only "api=1".
                            if (!this.WorkingTemplate.Deployables.Any(d => string.Equals(d.Name, pair[0], StringComparison.OrdinalIgnoreCase)))
                            {
                                // The version is trimmed. A line without "=" stores a null release
                                // number.
                                this.WorkingTemplate.Deployables.Add(new ReleaseDeployableTemplate { Name = pair[0], ReferencedReleaseNumber = pair.Length == 2 ? pair[1].Trim() : null });
                            }
                        }
                    }

                    this.SaveWorkingTemplateAndClose();
                }
            );

            var hideable = new Hideable(
                new SlimFormField("Deployables (one per line):", txtSpecificVersions) { HelpText = "You can specify a specific version with an \"=\", like MyDeployable=4.3.2" }
            );
            // The text area is visible only while the drop-down value equals SpecificVersions.
            hideable.Add(Hideable.ShowIf(ddlDefaultDeployables, DefaultDeployableOption.SpecificVersions.ToString()));

            this.MainContent.Add(
                InfoBox.Warning("Deployables have been deprecated in BuildMaster v7, and may be removed in a future version. See the ", PrivobexDocsLink.Deployables("Deployables Documentation"), " to learn more."),
                new SlimFormField("Name:", this.TemplateId.ItemName),
                new SlimFormField("Default deployables:", ddlDefaultDeployables),
                hideable,

                new ActionButtonContainer(postBackButtonLink, new CloseModalButtonLink())
            );
        }

    }
}
