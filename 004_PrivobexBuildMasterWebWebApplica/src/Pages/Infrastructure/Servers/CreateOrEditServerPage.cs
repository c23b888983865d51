/*
 * Modal page that creates a server, or edits the one named by the ServerId query string.
 * CreateChildControls loads the server, which is null when creating, and builds the name, agent,
 * environment and flag inputs. It also builds a save button whose callback serializes the agent
 * editor's result to XML, passes everything to a single create-or-update call with the current id,
 * asks the service to run the "Server Checker" executer, and closes the modal. Any exception in
 * that callback is shown in an error box instead, and the modal stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    [ModalPage(MinimumHeight = 450, MinimumWidth = 640)]
    [PageTitle("Create Server")]
    [CanonicalUrl("/servers/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    internal sealed partial class CreateOrEditServerPage : BuildMasterSimplePage
    {
        /// <summary>
        /// This is absent when creating a server. Its value, null or not, goes straight to the
        /// create-or-update call.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }

        /// <summary>
        /// A null id builds the create URL. The agent editor uses this URL as the return address
        /// for its SSH credential link.
        /// </summary>
        public static string BuildUrl(int? serverId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditServerPage>(Arg("ServerId", serverId));
        }

        protected override void CreateChildControls()
        {
            // This is called even when ServerId is null; the first server row is then absent and
            // server stays null.
            var serverInfo = DB.Servers_GetServer(this.ServerId);
            var server = serverInfo.Servers.FirstOrDefault();

            if (this.ServerId != null)
                this.Title = "Edit Server";

            // Uniqueness compares trimmed names case-insensitively against the servers returned by
            // Servers_GetServers(true), skipping the server being edited. For example, " Web01"
            // and "web01" collide. Names that pass are then checked by the common name rules.
            var txtServerName = new AhTextInput
            {
                Required = true,
                Value = server?.Server_Name,
                ServerValidate = value =>
                {
                    if (DB.Servers_GetServers(true).Any(s => string.Equals(s.Server_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && s.Server_Id != server?.Server_Id))
                        return new ValidationResults(false, "Servers must have a unique name.");
                    return CommonNameValidator.Server(value);
                }
            };
            var txtEnvironments = new MultipleEnvironmentSelector(serverInfo.Environments_Extended);
            // A new server starts active with error logging on and restriction off; an edited
            // server keeps its stored flags.
            var chkActive = new AhCheckboxInput
            {
                LabelText = "Server is active",
                Checked = server?.Active_Indicator ?? true
            };
            var chkLogServerErrors = new AhCheckboxInput
            {
                LabelText = "Log errors when this server is not accessible",
                Checked = server?.LogServerErrors_Indicator ?? true
            };
            var chkRestrictServerEnvironments = new AhCheckboxInput
            {
                LabelText = "Restrict execution on this server to associated environments",
                Checked = server?.Restricted_Indicator ?? false
            };
            // Shares the name input so the agent's hostname can fall back to the server name.
            var ctlAgentEditor = new FauxAgentEditor(server, txtServerName);

            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };
            // The name is trimmed before saving. Environments are sent as comma-separated ids, and
            // a null serverId makes the call create a server.
            var pPostbackServers = new PostBackButtonLink("Save Server", () =>
            {
                try
                {
                    int? serverId = ServerId;

                    string serverName = txtServerName.Value.Trim();
                    string agentConfig = Persistence.SerializeToPersistedObjectXml(ctlAgentEditor.Agent);
                    bool isActive = chkActive.Checked;
                    bool restricted = chkRestrictServerEnvironments.Checked;
                    bool logErrors = chkLogServerErrors.Checked;

                    serverId = DB.Servers_CreateOrUpdateServer(serverName, agentConfig, isActive, restricted, txtEnvironments.SelectedEnvironmentIdsCsv, null, logErrors, serverId);


                    // This runs only after the save call returns without throwing.
                    BuildMasterServiceMessenger.RunExecuter("Server Checker");

                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    // The exception message is added as a paragraph and the hidden error box is
                    // revealed; the modal is not closed.
                    ctlError.Controls.Add(new Privobex.Web.Controls.SimpleHtml.P("An error occurred saving the agent: " + ex.Message));
                    ctlError.Visible = true;
                }
            });

            // The rename warning appears only when editing. The restriction field appears only
            // when the agent configuration enforces server restrictions.
            this.MainContent.Add(
                ctlError,
                new InfoBox(InfoBoxType.Warning, new B("Renaming a server may break plans. "), "Plans target reference servers by name, so renaming an server without editing your plans may cause errors.")
                {
                    Visible = this.ServerId != null
                },
                new SlimFormField("Name:", txtServerName),
                ctlAgentEditor,
                new SlimFormField("Active:", chkActive)
                {
                    HelpText = "A server that is marked as inactive will not be initialized during an execution and will not be automatically updated by BuildMaster.",
                },
                new SlimFormField("Error logging:", chkLogServerErrors),
                new SlimFormField("Environments:", txtEnvironments),
                new SlimFormField("Restriction:", chkRestrictServerEnvironments)
                {
                    Visible = BuildMasterConfig.Agents.EnforceServerRestrictions,
                    HelpText = "If restricted, targeting this server directly or through a server variable in the context of any environments not listed above will cause deployments to fail."
                },
                new ActionButtonContainer(pPostbackServers, new CloseModalButtonLink())
            );
        }

        #region MultipleEnvironmentSelector

        /// <summary>
        /// Tag input that lets users pick environments by name and turns the picked names back into
        /// ids.
        /// </summary>
        private sealed class MultipleEnvironmentSelector : Privobex.Web.Controls.TagTextBox
        {
            private readonly Dictionary<string, int> environmentNameToIdMap;

            public MultipleEnvironmentSelector(
                IEnumerable<Privobex.BuildMaster.Data.Tables.Environments_Extended> selectedEnvironments = null)
            {
                // A null argument becomes an empty array, so no environments start selected.
                selectedEnvironments = selectedEnvironments ?? new Privobex.BuildMaster.Data.Tables.Environments_Extended[0];
                var allEnvironments = DB.Environments_GetEnvironments();

                this.Tags = allEnvironments.Select(s => s.Environment_Name);

                this.SelectedTags.AddRange(
                    selectedEnvironments.Select(s => s.Environment_Name)
                );

                this.Placeholder = "Select environments...";

                // Environment names must be distinct, because ToDictionary throws on a duplicate
                // key.
                this.environmentNameToIdMap = allEnvironments.ToDictionary(
                    s => s.Environment_Name,
                    s => s.Environment_Id
                );
            }
            public string SelectedEnvironmentIdsCsv
            {
                get
                {
                    // Each selected tag must be a known environment name, or the indexer throws
                    // KeyNotFoundException. For example, tags "Dev" and "Prod" with ids 1 and 4
                    // give "1,4", and no tags give an empty string.
                    return string.Join(",", this.SelectedTags.Select(tag => this.environmentNameToIdMap[tag].ToString()));
                }
            }
        }
        #endregion
    }
}
