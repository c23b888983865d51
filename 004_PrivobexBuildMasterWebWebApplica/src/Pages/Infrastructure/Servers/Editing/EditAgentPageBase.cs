/*
 * Builds the shared add/edit server modal form: a server name checked for uniqueness, environment
 * pickers, an active checkbox and a Save button. Each subclass adds its own agent fields through
 * CreateEditAgentControls and returns a factory. Save calls that factory only after postback, so
 * the agent is built from the posted field values and stored as serialized XML with the server.
 * The name box is created before the hook runs, so subclasses may read or overwrite it.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers.Editing;

internal abstract class EditAgentPageBase<TAgent> : EditServerPageBase
    where TAgent : BuildMasterAgent
{
    /// <summary>
    /// Set at the start of CreateChildControls, before the subclass hook, so subclasses can change
    /// its value and read it in their agent factories.
    /// </summary>
    protected AhTextInput txtServerName;

    /// <summary>
    /// When true, Save closes the modal by moving to the saved server's details page rather than
    /// just closing it.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool RedirectToServerPage { get; set; }

    /// <summary>
    /// The agent is null when none could be read from the server; implementations must assign
    /// createAgent, which Save invokes once.
    /// </summary>
    protected abstract void CreateEditAgentControls(TAgent agent, Data.Tables.Servers server, out Func<TAgent> createAgent);

    protected sealed override void CreateChildControls()
    {
        if (this.Server == null)
        {
            this.Title = "Add Server";
        }
        else
        {
            this.Title = "Edit Server " + this.Server.Server_Name;
        }

        this.txtServerName = new AhTextInput
        {
            Required = true,
            Value = this.Server?.Server_Name,
            ServerValidate = value =>
            {
                // Names are compared trimmed and case-insensitively, so " Build01" clashes with
                // "build01". A server's own row is excluded by id. When adding, Server is null, so
                // every existing row counts.
                if (DB.Servers_GetServers().Any(s => string.Equals(s.Server_Name.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase) && s.Server_Id != this.Server?.Server_Id))
                    return new ValidationResults(false, "Servers must have a unique name.");

                // Runs only once the name is unique, then applies the general server-name rules.
                return CommonNameValidator.Server(value);
            }
        };


        var environments = DB.Environments_GetEnvironments();

        // Holds a blank entry, one entry per environment and the "..." sentinel that switches to
        // the multi-select.
        var ddlSingleEnvironment = new Select2();
        ddlSingleEnvironment.Controls.Add(
            new Option(),
            environments.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())),
            new Option("(multiple environments)", "...")
        );

        // Shown only while the sentinel is selected, through the Hideable added below.
        var ddlMultipleEnvironments = new Select2(environments.Select(e => new Option(e.Environment_Name, e.Environment_Id.ToString())))
        {
            AllowMultiple = true
        };

        // One stored environment preselects it directly; several select the sentinel plus each id
        // in the multi-select; none leaves the blank entry.
        if (this.ServerEnvironments?.Count == 1)
        {
            ddlSingleEnvironment.SelectedValue = this.ServerEnvironments[0].Environment_Id.ToString();
        }
        else if (this.ServerEnvironments?.Count > 1)
        {
            ddlSingleEnvironment.SelectedValue = "...";
            ddlMultipleEnvironments.SelectedValues = this.ServerEnvironments.Select(e => e.Environment_Id.ToString()).ToArray();
        }

        var agent = TryGetAgent(this.Server);
        var chkActive = new AhCheckboxInput
        {
            LabelText = "Server is active",
            Checked = this.Server?.Active_Indicator ?? true
        };

        this.MainContent.Add(
            new SlimFormField("Server name:", this.txtServerName),
            new SlimFormField(
                "Environment:",
                ddlSingleEnvironment,
                new Hideable(
                    new Div(ddlMultipleEnvironments)
                ).Add(Hideable.ShowIf(ddlSingleEnvironment, "..."))
            )
        );

        // Runs after the name and environment fields are added, so agent fields that use Add
        // appear between those and the Active field.
        this.CreateEditAgentControls(agent, this.Server, out var createAgent);

        this.MainContent.Add(
            new SlimFormField("Active:", chkActive)
            {
                HelpText = "A server that is marked as inactive will not be initialized during an execution and will not be automatically updated by BuildMaster."
            },
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // An empty selection becomes an empty list (no environment; null would keep
                    // the server's environments); "..." is replaced by the comma-joined ids of the
                    // multi-select.
                    string environmentIds = ddlSingleEnvironment.SelectedValue ?? "";
                    // For example, picking "..." with environments 3 and 7 selected sends "3,7".
                    if (ddlSingleEnvironment.SelectedValue == "...")
                    {
                        environmentIds = string.Join(",", ddlMultipleEnvironments.SelectedValues);
                    }

                    int? serverId = this.ServerId;
                    // The agent is built here from the posted subclass fields; the returned id
                    // feeds the redirect below.
                    var id = DB.Servers_CreateOrUpdateServer(this.txtServerName.Value.Trim(), createAgent().SerializeToPersistedObjectXml(), chkActive.Checked, null, environmentIds, null, null, serverId);

                    // Starts the "Server Checker" executer and waits two seconds before the modal
                    // closes.
                    BuildMasterServiceMessenger.RunExecuter("Server Checker");
                    System.Threading.Thread.Sleep(2000);
                    if (this.RedirectToServerPage)
                        this.CloseModalWindow(ServerDetailsPage.BuildUrl(id!.Value));
                    else
                        this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Any exception, including the one from a null server when adding, yields null instead of an
    /// agent.
    /// </summary>
    private static TAgent TryGetAgent(Data.Tables.Servers server)
    {
     try
     {
            return server.Agent_Configuration.DeserializeFromPersistedObjectXml<TAgent>(true);
        }
    catch
        {
            return null;
        }
    }
}
