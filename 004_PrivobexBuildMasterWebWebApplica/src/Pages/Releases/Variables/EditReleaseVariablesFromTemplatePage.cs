/*
 * Shows a modal form for setting a release's variables from the templates its pipeline defines.
 * Each prompt is prefilled with the release's current value, and all entered values are saved in
 * one database transaction. The access check runs while the controls are built, and the page
 * throws if the user cannot manage the release.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables
{
    [CanonicalUrl("/release/variables/template")]
    [PageTitle("Set Release Variables")]
    [ModalPage]
    internal sealed class EditReleaseVariablesFromTemplatePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The ReleaseId argument is carried in the query string and binds back into the ReleaseId
        /// property.
        /// </summary>
        public static string BuildUrl(int releaseId) => HttpArgumentProvider.BuildUrl<EditReleaseVariablesFromTemplatePage>(Arg("ReleaseId", releaseId));

        [QueryStringArgument]
        public int ReleaseId { get; set; }

        protected override void CreateChildControls()
        {
            var releaseInfo = new ReleaseModel(this.ReleaseId);
            // This is the page's real privilege check, and the exception names the denied task and
            // the current user.
            if (!releaseInfo.CanManage)
                throw new Privobex.Security.SecuredTaskDeniedException(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease, ((IUserDirectoryPrincipal)this.User.UserInfo).Name);

            // Names are matched case-insensitively, so two release variables whose names differ
            // only by case make ToDictionary throw.
            var existingVariables = releaseInfo.Variables.ToDictionary(v => v.Variable_Name, StringComparer.OrdinalIgnoreCase);
            var templates = new List<Privobex.BuildMaster.Applications.TemplateVariable>();

            // If the release has no pipeline or the pipeline has no template variables, the
            // templates list stays empty and no prompts are built.
            if (releaseInfo.Pipeline != null && releaseInfo.Pipeline.TemplateVariables.Count > 0)
            {
                templates.AddRange(releaseInfo.Pipeline.GetReleaseVariables());
            }

            foreach (var template in templates)
            {
                // A stored release value replaces the template's initial value, and the
                // unprocessed form is used so the prompt shows the raw text. For example, with a
                // template "Env" and a stored "env" of "prod", the prompt opens with "prod".
                if (existingVariables.ContainsKey(template.Name))
                    template.InitialValue = new Privobex.BuildMaster.Variables.BuildMasterVariable(existingVariables[template.Name]).UnprocessedValue;
            }

            var ctlVariablePrompts = new VariablePrompts(templates, new Privobex.Extensibility.VariableTemplates.VariableTemplateContext(releaseInfo.ApplicationModel.ApplicationId.Id));

            var btnOK = new PostBackButtonLink("Save Variables", () =>
            {
                using (var ctx = new DB.Context())
                {
                    // The commit comes only after every value is written, so an exception partway
                    // through leaves the commit unreached.
                    ctx.BeginTransaction();
                    foreach (var item in ctlVariablePrompts.GetVariableValues())
                    {
                        var variable = Util.Variables.ExtractVariableData(item.Key, item.Value);

                        // assume sensitive if applicable
                        var templateVar = templates.FirstOrDefault(r => r.Name.Equals(variable.Name.Name, StringComparison.OrdinalIgnoreCase));

                        // A value with no matching template name is saved as not sensitive.
                        ctx.Variables_CreateOrUpdateReleaseVariable(
                            this.ReleaseId,
                            variable.Name.Name,
                            variable.VariableTypeCode,
                            variable.Value,
                            sensitive: templateVar?.Sensitive ?? false,
                            substitute: false
                        );
                    }

                    ctx.CommitTransaction();
                    // The modal closes only after a successful commit.
                    this.CloseModalWindow();
                }
            });

            // The Override button is shown only to users who may manage releases in this release's
            // application.
            this.MainContent.Add(
                ctlVariablePrompts,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(EditJsonReleaseVariablesPage.BuildUrl(this.ReleaseId), "Override...") { Color = ButtonColor.Secondary, Visible = WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Releases_ManageRelease, applicationId: (int?)releaseInfo.ApplicationModel.ApplicationId)}
                    ),
                    btnOK,
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Validated when child controls are created
        }
    }
}
