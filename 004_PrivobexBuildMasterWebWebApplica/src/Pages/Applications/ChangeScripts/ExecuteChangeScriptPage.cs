/*
 * Shows one change script read-only and lets the user queue an execution of it against a chosen
 * database connection. The script is loaded lazily once, and that load serves both the
 * application-level security check and the rendering. Only connections whose application and
 * environment allow this user to execute change scripts are offered. Executing creates an
 * execution record and closes the modal, pointing to that execution's progress page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    /// <summary>
    /// Modal that queues one change script against a database connection the user may deploy to;
    /// needs DatabaseChangeScripts_ExecuteChangeScripts.
    /// </summary>
    [CanonicalUrl("/change-scripts/execute")]
    [ModalPage(MinimumWidth = 600, MinimumHeight = 550)]
    [SecuredTaskRequired(BuildMasterSecuredTask.DatabaseChangeScripts_ExecuteChangeScripts)]
    internal sealed class ExecuteChangeScriptPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Shared by the security shim and CreateChildControls, so the script is queried once per
        /// request.
        /// </summary>
        private readonly Lazy<DatabaseChangeScripts_Extended> script;
        public ExecuteChangeScriptPage()
        {
            this.script = new Lazy<DatabaseChangeScripts_Extended>(() => DB.DatabaseChangeScripts_GetChangeScript(this.ScriptId));
        }

        [QueryStringArgument]
        public int ScriptId { get; set; }

        /// <summary>
        /// Gives null when no script matches ScriptId; rendering then fails in CreateChildControls.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.script.Value?.Application_Id;

        public static string BuildUrl(int scriptId)
        {
            return HttpArgumentProvider.BuildUrl<ExecuteChangeScriptPage>(
                Arg("ScriptId", scriptId)
            );
        }

        protected override void CreateChildControls()
        {
            var script = this.script.Value;
            if (script == null)
                throw new InvalidOperationException("Change script not found.");

            this.Title = "Execute " + script.Script_Name + " Change Script";

            int? applicationId = script.Application_Id;

            // Keeps only connections whose own application and environment allow
            // DatabaseChangeScripts_ExecuteChangeScripts for this user.
            var databases = from c in DB.DatabaseConnections_GetConnections(applicationId)
                            where WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ExecuteChangeScripts, applicationId: c.Application_Id, environmentId: c.Environment_Id)
                            orderby c.Application_Name
                            select c;

            var ddlDatabase = new SelectList(
                from c in databases
                select new SelectListItem(c.DatabaseConnection_Name, c.DatabaseConnection_Id.ToString())
            );

            // With no permitted connection, only the error is shown, so there is no Execute button
            // at all.
            if (ddlDatabase.Items.Count == 0)
            {
                this.MainContent.Add(InfoBox.Error("The " + script.Application_Name + " application has no database connections, or you do not have permission to deploy change scripts to any of the associated environments."));
                return;
            }
            else if (ddlDatabase.Items.Count > 1)
            {
                // With two or more connections, a placeholder with an empty value goes first and
                // must be replaced by a real choice. With exactly one, no placeholder is added, so
                // that connection is the selected value.
                ddlDatabase.Items.Insert(0, new SelectListItem("(select...)", string.Empty, true));
            }

            // Despite its name, this flag controls whether the script text is visible, checked at
            // application level with no environment.
            bool canDownloadPackage = WebUserContext.CanPerformTask(BuildMasterSecuredTask.DatabaseChangeScripts_ViewChangeScripts, applicationId: script.Application_Id);

            var dbRequiredBox = new InfoBox(InfoBoxType.Error, "Database connection is required.") { Visible = false };

            var btnExecute = new PostBackButtonLink(
                "Execute Change Script",
                () =>
                {
                    // An empty value means the placeholder is still selected, so the error box is
                    // revealed and the modal stays open.
                    if (string.IsNullOrWhiteSpace(ddlDatabase.SelectedValue))
                    {
                        dbRequiredBox.Visible = true;
                        return;
                    }

                    // The connection id is parsed back from the list item value, and the script id
                    // is passed as a string. The returned nullable id is unwrapped with Value.
                    int executionId = DB.DatabaseChangeScripts_CreateExecution(
                        int.Parse(ddlDatabase.SelectedValue),
                        this.ScriptId.ToString()
                    ).Value;

                    // The modal closes and points the caller to the new execution's progress page.
                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId));
                }
            );

            this.MainContent.Add(
                new InfoBox(InfoBoxType.Warning, "This change script is inactive.") { Visible = !script.Active_Indicator },
                new SlimFormField("Database:", ddlDatabase, dbRequiredBox),
                new SlimFormField("Script:", script.Script_Name),
                new SlimFormField("Release:", script.Release_Name),
                new SlimFormField("Group:", script.Group_Name),
                new TitledContainer(
                    "Script Text",
                    new SimpleHtml.Div(new SimpleCodeEditor() { Text = script.Script_Text, ReadOnly = true, Mode = "sqlserver", Width = CssUnit.Percentage(100), Height = 200, DarkMode = BuildMaster.Users.UserConfig.DarkMode })
                    {
                        // Users without the view permission see the warning below in place of the
                        // script text.
                        Visible = canDownloadPackage
                    },
                    new InfoBox(InfoBoxType.Warning, "You do not have permission to view this change script.") { Visible = !canDownloadPackage }
                ),
                new ActionButtonContainer(
                    btnExecute,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
