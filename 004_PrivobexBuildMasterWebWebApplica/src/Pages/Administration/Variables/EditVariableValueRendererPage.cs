/*
 * Shows a modal form for creating or editing a variable value renderer, which is HTML tied to a
 * variable name and to an application or application group. A lazy loader fetches the renderer by
 * the optional query-string id. The privilege check reads it synchronously and control building
 * awaits it. If no renderer is loaded but an application and variable name are given, the page
 * redirects to a matching renderer that already exists. On save the page may first create the
 * variable in that application's scope, then it stores the renderer and closes the modal.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    [ModalPage(MinimumHeight = 400)]
    [PageTitle("Create Variable Value Renderer")]
    [CanonicalUrl("/administration/variables/value-renderers/edit")]
    internal sealed class EditVariableValueRendererPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Wraps a synchronous and an asynchronous loader for the same id, so callers on either
        /// path can read the renderer.
        /// </summary>
        private readonly LazyAsync<VariableValueRenderers_Extended> getRenderer;

        public EditVariableValueRendererPage()
        {
            this.getRenderer = new LazyAsync<VariableValueRenderers_Extended>(
                () => DB.VariableValueRenderers_GetVariableValueRenderer(this.VariableValueRendererId),
                () => DB.VariableValueRenderers_GetVariableValueRendererAsync(this.VariableValueRendererId)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public int? VariableValueRendererId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId {get;set;}
        [QueryStringArgument(IsOptional = true)]
        public string PrefixedVariableName {get;set;}
        [QueryStringArgument(IsOptional = true)]
        public string VariableValue {get;set;}

        /// <summary>
        /// Maps each argument onto the matching query-string property, with variableName going to
        /// PrefixedVariableName. For example, BuildUrl(variableValueRendererId: 5, applicationId:
        /// 2) builds an edit URL for renderer 5 under application 2.
        /// </summary>
        public static string BuildUrl(
            int? variableValueRendererId = null,
            string variableName = null,
            int? applicationId = null,
            string variableValue = null
        )
        {
            return HttpArgumentProvider.BuildUrl<EditVariableValueRendererPage>(
                Arg("VariableValueRendererId", variableValueRendererId),
                Arg("PrefixedVariableName", variableName),
                Arg("ApplicationId", applicationId),
                Arg("VariableValue", variableValue)
            );
        }
        protected override async Task CreateChildControlsAsync()
        {
            var renderer = await this.getRenderer;
            // A loaded renderer puts the page in edit mode. Without one, the page creates a
            // renderer unless the lookup below finds one to redirect to.
            if(renderer != null)
            {
                this.Title = "Edit " + renderer.Variable_Name + " Value Renderer";
            }
            else if(this.ApplicationId != null && this.PrefixedVariableName != null)
            {
                // Finds a renderer for the same application whose name matches case-insensitively.
                // This sends a create request for an already-rendered variable to its edit page.
                // The raw query-string name is compared here, with no prefix added.
                var alreadyExistingRenderers = await DB.VariableValueRenderers_GetVariableValueRenderersAsync();

                var existingRenderer = alreadyExistingRenderers
                    .Where(r => 
                        r.Application_Id == this.ApplicationId 
                        && string.Equals(r.Variable_Name, this.PrefixedVariableName, StringComparison.OrdinalIgnoreCase)
                    ).FirstOrDefault();

                if(existingRenderer != null)
                {
                    // The redirect passes only the id and the application, so the variable name
                    // and value from the query string are dropped. The return stops control
                    // building for this request.
                    this.RedirectAndCompleteRequest(EditVariableValueRendererPage.BuildUrl(variableValueRendererId: existingRenderer.VariableValueRenderer_Id, applicationId: this.ApplicationId));
                    return;
                }
            }

            // Also decides whether the application/group picker is locked below.
            bool canChangeScope = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageGlobalVariables);

            // Starts from the stored name, or from the query-string name when creating. Validation
            // first adds a '$' prefix when no '$', '@' or '%' is present, then accepts only names
            // that RuntimeVariableName.TryParse can parse. For example, "Foo" is checked as
            // "$Foo".
            var txtName = new AhTextInput
            {
                Required = true,
                MaxLength = 50,
                Value = renderer?.Variable_Name ?? (this.PrefixedVariableName),
                ServerValidate = v => 
                {
                    v = EnsurePrefix(v);
                    var variableName = RuntimeVariableName.TryParse(v);

                    return new ValidationResults(variableName != null, "Variable must be a valid variable name.");
                } 
            };
            var txtRender = new AhTextArea
            {
                Required = true,
                Value =  renderer?.Render_Text,
                Rows = 5
            };

            // Users without global rights get the picker locked to what they may manage, without
            // the "all" entry.
            var ddlApplicationsAndGroups = await ApplicationAndGroupPicker.CreateAsync(lockApplications: !canChangeScope);

            // An application id from the renderer or the query string wins and is selected. The
            // renderer's group is used only when neither source gives an application.
            if(renderer?.Application_Id != null || this.ApplicationId != null)
            {   
                ddlApplicationsAndGroups.SelectedApplicationId = renderer?.Application_Id ?? this.ApplicationId;
            }
            else if(renderer?.ApplicationGroup_Id != null)
            {
                ddlApplicationsAndGroups.SelectedApplicationGroupId = renderer?.ApplicationGroup_Id;
            }

            this.MainContent.Add(new Div(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Applies to application/group:", ddlApplicationsAndGroups)
            ),
            new SlimFormField("Render as:", txtRender)
            {
                HelpText = new LiteralHtml("A value renderer is specified as HTML. See <a target=\"_blank\" href=\"https://vendor.example/support/documentation/buildmaster/administration/value-renderers?utm_source=buildmaster&utm_medium=valuerenderer&utm_campaign=bminternal6\">our documentation for guidance and use-cases</a>.")
            },
            
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteVariableValueRendererPage.BuildUrl(this.VariableValueRendererId.GetValueOrDefault()), "Delete Value Renderer...")
                    {
                        // The delete URL is always built, with GetValueOrDefault falling back to 0
                        // when there is no id. The link is shown only when editing an existing
                        // renderer.
                        Visible = this.VariableValueRendererId.HasValue,
                        Class = "button solid red"
                    }
                ),
                new PostBackButtonLink
                {
                    InnerText = "Save",
                    ClickAsync = async () =>
                    {
                        // Only when the page was opened with an application, a variable name and a
                        // value does saving make sure the variable exists before the renderer is
                        // stored.
                        if(this.ApplicationId != null && this.PrefixedVariableName != null && this.VariableValue != null)
                        {
                            // The scope lookup uses the name with leading '$', '@' and '%'
                            // trimmed. The match below compares against the parsed, still-prefixed
                            // name.
                            var existingVariable = BuildMasterVariable.GetVariablesAccessibleFromScope(
                                context: new SimpleBuildMasterContext(applicationId: this.ApplicationId),
                                variableName: this.PrefixedVariableName.TrimStart('$', '@', '%')
                            );

                            var variable = existingVariable.FirstOrDefault(v => v.Name.Equals(RuntimeVariableName.Parse(this.PrefixedVariableName)));

                            // If no accessible variable has that name, one is created in the
                            // application's scope from the query-string name and value.
                            if(variable == null)
                            {
                                var data = Privobex.BuildMaster.Util.Variables.ExtractVariableData(this.PrefixedVariableName, this.VariableValue);

                                await DB.Variables_CreateOrUpdateVariableAsync(
                                    Variable_Name: data.Name.Name,
                                    ValueType_Code: data.VariableTypeCode,
                                    Variable_Value: data.Value,
                                    Application_Id: this.ApplicationId
                                );
                            }
                        }

                        // Uses the name from the text box, trimmed and prefixed, and the picker's
                        // current selection rather than the query string. It passes the current
                        // id, which is null for a new renderer.
                        await DB.VariableValueRenderers_CreateOrUpdateVariableValueRendererAsync(
                            VariableName: EnsurePrefix(txtName.Value.Trim()),
                            Render: txtRender.Value,
                            ApplicationId: ddlApplicationsAndGroups.SelectedApplicationId,
                            ApplicationGroupId: ddlApplicationsAndGroups.SelectedApplicationGroupId,
                            VariableValueRendererId: this.VariableValueRendererId
                        );

                        // The parent page is refreshed only when this page was opened for a
                        // specific application.
                        this.CloseModalWindow(refreshParent: this.ApplicationId != null);
                    }
                },
                new CloseModalButtonLink()
            ));
        }

        /// <summary>
        /// Adds '$' unless the name already begins with '@', '%' or '$'. For example, "Env" becomes
        /// "$Env" and "%Env" is kept as is.
        /// </summary>
        private static string EnsurePrefix(string v)
        {
            if(!v.StartsWith("@") && !v.StartsWith("%") && !v.StartsWith("$"))
            {
                return "$" + v;
            }
            else
            {
                return v;
            }
        }
        /// <summary>
        /// Users who may manage global variables return at once; everyone else goes through the
        /// per-application check below.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageGlobalVariables))
                return;

            // Privileges are checked through the synchronous path of the same lazy loader that
            // CreateChildControlsAsync awaits, so both see one renderer. Users without global
            // rights are checked against the renderer's stored application, using the query
            // string only when no renderer exists, so an existing renderer cannot be opened under
            // another application's rights.
            var r = this.getRenderer.Value;
            // If the renderer has a group but no application, or if neither source gives an id,
            // applicationId is null and the check runs with no application.
            int? applicationId = r != null ? r.Application_Id : this.ApplicationId;

            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: applicationId);
        }
    }
}
