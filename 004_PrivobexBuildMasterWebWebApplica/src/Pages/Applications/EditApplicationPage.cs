/*
 * Shows and saves an application's name, Markdown description and group, with the variable summary
 * beneath them. CreateChildControls reads the application from the cache and seeds the inputs with
 * its current values. After validation passes, the Save button's handler writes all three back
 * through DB.Applications_EditApplication and then clears the user context cache.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using System.Linq;
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [CanonicalUrl("/settings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
    [PageTitle("Basic Application Settings")]
    internal sealed class EditApplicationPage : BuildMasterSimplePage, IApplicationHandler
    {
        /// <summary>
        /// Every cache lookup, database edit, banner and tab on this page is keyed on this id.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(int applicationId)
        {
            return BuildUrlBase<EditApplicationPage>(applicationId);
        }

        protected override void CreateChildControls()
        {
            var application = ApplicationCache.GetApplication(this.ApplicationId);

            var txtApplicationName = new AhTextInput
            {
                Required = true,
                Value = application.Application_Name,
                ServerValidate = val =>
                {
                    // Keeping the current name, even with different letter case, passes; the
                    // application is not flagged as a duplicate of itself, and a case-only rename
                    // is allowed.
                    if (string.Equals(val, application.Application_Name, StringComparison.OrdinalIgnoreCase))
                        return new ValidationResults(true);

                    // Otherwise any application whose name matches case-insensitively makes the
                    // value invalid; for example, renaming to "web" fails if "Web" exists. That
                    // failure carries no message text.
                    var foundApp = ApplicationCache.GetApplications(true)
                        .Where(app => app.Application_Name.Equals(val, StringComparison.OrdinalIgnoreCase));

                    return new ValidationResults(!foundApp.Any());
                }
            };
            var txtApplicationDescription = new MarkdownTextInput { Text = application.Application_Description };
            // The picker starts at the current group name; on save, GetOrCreateApplicationGroup
            // turns the chosen value into the group id passed to the edit.
            var ddlApplicationGroup = new ApplicationGroupPicker { Value = application.ApplicationGroup_Name };
            var lnkSaveBasicSettings = new PostBackButtonLink
            {
                InnerText = "Save Basic Settings",
                Click = () =>
                {
                    // Invalid input, such as a name taken by another application, skips the save
                    // entirely.
                    if (!this.IsValid)
                        return;

                    DB.Applications_EditApplication(
                        ApplicationId: this.ApplicationId,
                        ApplicationName: txtApplicationName.Value,
                        ApplicationDescription: txtApplicationDescription.Text,
                        ApplicationGroupId: ddlApplicationGroup.GetOrCreateApplicationGroup()
                    );

                    // Reached only after the edit call returns, so an edit that throws leaves the
                    // cache untouched.
                    WebUserContext.InvalidateCache();
                }
            };

            // The clearing Div ends the floated settings container, so the save button and the
            // floated variable summary start below it.
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title),
                new ContentContainer(
                    new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.NameAndVariables, ApplicationId),
                    new TitledContainer(
                        "Basic Settings",
                        new SlimFormField("Application name:", txtApplicationName),
                        new SlimFormField("Application description:", txtApplicationDescription) {HelpText = "Application description is rendered using Markdown."},
                        new SlimFormField("Group membership:", ddlApplicationGroup)
                    ) { Style = "width: 100%; float: left; margin-right: 20px;"},
                    new Div(" ") {Style = "clear: both; "},
                    new ActionButtonContainer(lnkSaveBasicSettings),
                    new Div(new VariableSummary(applicationId: ApplicationId)) { Style = "width: 100%; float: left; margin-bottom: 50px;" }
                )
            );
        }
    }
}
