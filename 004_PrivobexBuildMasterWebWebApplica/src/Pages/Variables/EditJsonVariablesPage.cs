/*
 * Shows a modal JSON editor for the variables at one scope and saves the edited set in a single
 * database transaction. Up to five optional query-string ids choose the scope. The page hands
 * these ids to a JsonVariableEditor. On Save it asks the editor for added, updated and deleted
 * variables, writes them, commits and closes the modal; any exception instead shows its message in
 * an error box that starts hidden. Privilege checks pick a secured task according to which ids are
 * present.
 */
using Privobex.Data;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Variables
{
    [ModalPage(Width = 720, Height = 600)]
    [CanonicalUrl("/variables/edit-json")]
    [PageTitle("System Variables")]
    internal sealed class EditJsonVariablesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(Privobex.BuildMaster.Extensibility.IBuildMasterContext context)
        {
            // Copies the context's five scope ids into the overload below.
            return BuildUrl(context.EnvironmentId, context.ServerRoleId, context.ServerId, context.ApplicationGroupId, context.ApplicationId);
        }

        public static string BuildUrl(int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null)
        {
            // Each argument carries the name of a matching query-string property below, so the
            // page reads it back into that property.
            return HttpArgumentProvider.BuildUrl<EditJsonVariablesPage>(
                Arg("ServerId", serverId),
                Arg("ServerRoleId", serverRoleId),
                Arg("EnvironmentId", environmentId),
                Arg("ApplicationId", applicationId),
                Arg("ApplicationGroupId", applicationGroupId)
            );
        }

        /// <summary>
        /// Any combination of these ids may be null; when all five are null the scope is shown as
        /// Global.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }

        protected override void CreateChildControls()
        {
            // The editor gets the same scope ids as the page.
            var ctlEditor = new JsonVariableEditor
            {
                ServerId = this.ServerId,
                ServerRoleId = this.ServerRoleId,
                EnvironmentId = this.EnvironmentId,
                ApplicationId = this.ApplicationId,
                ApplicationGroupId = this.ApplicationGroupId
            };

            var ctlError = new InfoBox { Visible = false, BoxType = InfoBoxType.Error };

            var btnSave = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    var diffs = ctlEditor.GetVariableDifferences();

                    // Every create, update and delete shares this one context, and the commit is
                    // reached only after all of them have returned without an exception.
                    using (var tran = new DB.Context())
                    {
                        tran.BeginTransaction();

                        foreach (var kvp in diffs.Added)
                        {
                            // New variables take the page's own scope ids and pass null as the
                            // final argument. Their values are stored as UTF-8 bytes.
                            tran.Variables_CreateOrUpdateVariable(kvp.Key, kvp.Value.TypeCode, PrivobexLib.UTF8Encoding.GetBytes(kvp.Value.Value),
                                this.EnvironmentId, this.ServerRoleId, this.ServerId, this.ApplicationGroupId, this.ApplicationId, kvp.Value.Sensitive, kvp.Value.EvaluateVariables, null);
                        }

                        foreach (var kvp in diffs.Updated)
                        {
                            // Updated variables keep the scope and id of their existing row rather
                            // than the page's scope.
                            tran.Variables_CreateOrUpdateVariable(kvp.Key.Variable_Name, kvp.Key.ValueType_Code, PrivobexLib.UTF8Encoding.GetBytes(kvp.Value.Value),
                                kvp.Key.Environment_Id, kvp.Key.ServerRole_Id, kvp.Key.Server_Id, kvp.Key.ApplicationGroup_Id, kvp.Key.Application_Id, kvp.Value.Sensitive, kvp.Value.EvaluateVariables,
                                kvp.Key.Variable_Id );
                        }

                        foreach (var deleted in diffs.Deleted)
                        {
                            tran.Variables_DeleteVariable(deleted.Variable_Id);
                        }

                        tran.CommitTransaction();
                    }

                    // The modal closes only after the commit has run.
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // Each failed save adds another paragraph, so repeated failures show several
                    // messages.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error saving the variables JSON: " + ex.Message));
                }
            }
            );

            AhControls.Add(this.MainContent,
                ctlError,
                new SlimFormField("Scope:", string.Join(", ", EnumerateScopeNames())),
                new SlimFormField("Variable JSON:", ctlEditor) { HelpText = JsonVariableEditor.HelpText },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }

        /// <summary>
        /// Yields one line for each id that is set, in the order server, server role, environment,
        /// application, application group. For example, ServerId 3 and EnvironmentId 1 give two
        /// entries joined as "Server: …, Environment: …". Each line looks up its name through DB or
        /// ApplicationCache.
        /// </summary>
        private IEnumerable<string> EnumerateScopeNames()
        {
            if (this.ServerId != null)
                yield return "Server: " + DB.Servers_GetServer(this.ServerId).Servers.First().Server_Name;
            if (this.ServerRoleId != null)
                yield return "Server role: " + DB.ServerRoles_GetServerRole(this.ServerRoleId).ServerRole_Name;
            if (this.EnvironmentId != null)
                yield return "Environment: " + DB.Environments_GetEnvironment(this.EnvironmentId).Environments_Extended.First().Environment_Name;
            if (this.ApplicationId != null)
                yield return "Application: " + ApplicationCache.GetApplication(this.ApplicationId.Value).Application_Name;
            if (this.ApplicationGroupId != null)
                yield return "Application group: " + DB.ApplicationGroups_GetApplicationGroup(this.ApplicationGroupId).ApplicationGroup_Name;
            // "Global" appears only when all five ids are null.
            if (new[] { this.ServerId, this.ServerRoleId, this.EnvironmentId, this.ApplicationId, this.ApplicationGroupId }.All(i => i == null))
            {
                yield return "Global";
            }
        }


        /// <summary>
        /// Chooses one check from the ids present. If only application or application group ids are
        /// set, it requires Releases_ManageRelease for those ids. If only server, server role or
        /// environment ids are set, it requires Infrastructure_ManageInfrastructure. If no ids are
        /// set, or both kinds are mixed, control falls through to Variables_ManageGlobalVariables.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            if (this.ServerId == null && this.ServerRoleId == null && this.EnvironmentId == null)
            {
                if (this.ApplicationId != null || this.ApplicationGroupId != null)
                {
                    if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, this.ApplicationGroupId, this.ApplicationId, null, null))
                        throw new System.Security.SecurityException();
                    return;
                }
            }
            else if (this.ApplicationId == null && this.ApplicationGroupId == null)
            {
                // This check receives the environment and server ids only; the server role id is
                // not passed.
                if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, null, null, this.EnvironmentId, this.ServerId))
                    throw new System.Security.SecurityException();
                return;
            }

            // This check is reached only when neither earlier branch has returned.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageGlobalVariables, null, null, null, null))
                throw new System.Security.SecurityException();

        }
    }
}
