/*
 * Modal form that creates or edits one database connection for an application. The stored
 * connection record is loaded lazily from ProviderId and shared by the privilege check and the
 * form. When the record exists, its configuration XML is deserialized into a DatabaseConnection;
 * this prefills the connection string and fixes the connection type. Saving builds a fresh
 * instance of that type holding only the trimmed connection string, serializes it, and passes it
 * with the other fields to a create-or-update call keyed by the existing id. The modal then
 * closes.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.DatabaseConnections;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Databases;

[ModalPage]
[CanonicalUrl("/databases/edit-provider")]
[SecuredTaskRequired(BuildMasterSecuredTask.DatabaseChangeScripts_ManageChangeScripts)]
internal sealed class EditDatabaseProviderPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Cached so the record is fetched at most once per request, whether ValidatePrivileges or
    /// CreateChildControls reads it first; it is null in create mode.
    /// </summary>
    private readonly Lazy<DatabaseConnections_Extended?> connection;

    public EditDatabaseProviderPage()
    {
        // ProviderId is read on the first access to Value, not at construction, so the
        // query-string value must already be bound by then. The result, including null, is cached.
        this.connection = new Lazy<DatabaseConnections_Extended?>(() => ProviderId == null ? null : DB.DatabaseConnections_GetConnection(ProviderId));
    }

    /// <summary>
    /// Required id argument; every URL and the privilege checks are scoped to it.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// A null value selects create mode; a value selects edit mode for that connection.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ProviderId { get; set; }

    /// <summary>
    /// Omitting databaseConnectionId produces a create-mode URL.
    /// </summary>
    public static string BuildUrl(ApplicationId applicationId, int? databaseConnectionId = null)
    {
        return HttpArgumentProvider.BuildUrl<EditDatabaseProviderPage>(
            SimplePageBase.Arg("ApplicationId", applicationId),
            SimplePageBase.Arg("ProviderId", databaseConnectionId)
        );
    }

    protected override void CreateChildControls()
    {
        // Materialized as a list because the save handler looks up the chosen type by its
        // position.
        var connectionTypes = ExtensionsManager.GetComponentsByBaseClass<DatabaseConnection>().ToList();
        // With no connection types installed, the page shows only a warning and a close button.
        if (!connectionTypes.Any())
        {
            MainContent.Add(
                InfoBox.Warning(
                    new P("There are no database providers in any currently installed extensions."),
                    new P("Visit the ", new A("extensions page")
                    {
                        Href = ExtensionsOverviewPage.BuildUrl(),
                        Target = "_top"
                    }, " in BuildMaster administration to install an extension.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
            // Stops before any form controls or the save handler are created.
            return;
        }

        // Stays null in create mode. Later steps use this null to decide whether the type dropdown
        // is shown and which type is saved.
        var instance = this.connection.Value != null
            ? Persistence.DeserializeFromPersistedObjectXml<DatabaseConnection>(this.connection.Value.DatabaseConnection_Configuration, true)
            : null;

        // Each option's value is its index in connectionTypes, for example "2" for the third type.
        // The save handler parses this index back.
        var ddlTypes = new Select(
            connectionTypes.Select((t, i) => new Option(t.Name, i.ToString()))
        );

        // Names are limited to 50 characters and are trimmed on save.
        var txtName = new AhTextInput
        {
            MaxLength = 50,
            Required = true,
            Value = this.connection.Value?.DatabaseConnection_Name
        };

        var txtConnectionString = new AhTextInput
        {
            Required = true,
            Value = instance?.ConnectionString
        };

        var txtDescription = new AhTextInput
        {
            Value = this.connection.Value?.DatabaseConnection_Description
        };

        // The selected value is set before the options are added; in create mode it is null.
        var ddlServer = new Select
        {
            SelectedValue = this.connection.Value?.ExecuteOn_Server_Id.ToString()
        };
        foreach (var server in DB.Servers_GetServers(isException: false))
            ddlServer.Items.Add(new Option(server.Server_Name, server.Server_Id.ToString()));

        var ddlEnvironment = new Select
        {
            SelectedValue = this.connection.Value?.Environment_Id.ToString()
        };
        // Only environments where the user may manage infrastructure are listed. A saved
        // environment outside that set therefore has no matching option.
        foreach (var env in DB.Environments_GetEnvironments())
        {
            bool canViewEnv = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, applicationId: this.ApplicationId, environmentId: env.Environment_Id);
            if (canViewEnv)
                ddlEnvironment.Items.Add(new Option(env.Environment_Name, env.Environment_Id.ToString()));
        }

        // Unchecked in create mode; otherwise reflects the stored flag.
        var chkEnvironmentRestriction = new AhCheckboxInput
        {
            LabelText = "Restrict deployments using this connection to selected environment",
            Checked = this.connection.Value?.RestrictEnvironment_Indicator ?? false
        };


        // Runs on postback, reading the values that have been posted back into the controls
        // created above.
        var saveButton = new PostBackButtonLink("Save", () =>
        {
            // Edit mode keeps the stored type, because the type dropdown is hidden. Create mode
            // uses the dropdown index, so value "1" picks connectionTypes[1].
            var connectionType = instance?.GetType() ?? connectionTypes[int.Parse(ddlTypes.SelectedValue)].ComponentType;
            // A new instance is created, so only ConnectionString is copied from the form into the
            // serialized configuration.
            var connection = (DatabaseConnection)Activator.CreateInstance(connectionType)!;
            connection.ConnectionString = txtConnectionString.Value.Trim();

            // The last argument is null in create mode and the existing id in edit mode, so one
            // call covers both. The server and environment values are parsed as integers.
            DB.DatabaseConnections_CreateOrUpdateConnection(
                txtName.Value.Trim(),
                AH.NullIf(txtDescription.Value.Trim(), string.Empty),
                Persistence.SerializeToPersistedObjectXml(connection),
                int.Parse(ddlServer.SelectedValue),
                ApplicationId,
                int.Parse(ddlEnvironment.SelectedValue),
                chkEnvironmentRestriction.Checked,
                this.connection.Value?.DatabaseConnection_Id
            );
            // Closes the modal, which lets the list page refresh its table.
            CloseModalWindow();
        });

        // The type selector appears only when creating; the other fields appear in both modes.
        MainContent.Add(
            new SlimFormField("Type:", ddlTypes)
            {
                Visible = instance == null
            },
            new SlimFormField("Name:", txtName),
            new SlimFormField("Server:", ddlServer)
            {
                HelpText = "Server association is only used for manual database change script deployments and as a default server for legacy plan action groups. In those cases, scripts will execute on the selected server, as if a \"for server\" statement were used in OtterScript. If you are unsure which server to select, choose \"localhost\" or whatever server represents the server that BuildMaster is installed on."
            },
            new SlimFormField("Environment:", ddlEnvironment),
            new SlimFormField("Environment restriction:", chkEnvironmentRestriction),
            new SlimFormField("Description:", txtDescription),
            new SlimFormField("Connection string:", txtConnectionString),
            new ActionButtonContainer(
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Guards both modes. In create mode only the Applications_ManageApplication check runs.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        // Edit mode: the connection must belong to the requested application, and the user needs
        // infrastructure rights in its environment.
        if (this.ProviderId != null)
        {
            var connection = this.connection.Value;
            // If no connection is found, the null Application_Id also differs from ApplicationId,
            // so a missing record gives the same 400 response.
            if ((ApplicationId?)connection?.Application_Id != this.ApplicationId)
                throw new HttpException(400, "AppliationId and connection Application_Id do not match.");
            
            // Checked against the stored connection's application and environment, not against the
            // values submitted on the form.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, applicationId: connection?.Application_Id, environmentId: connection?.Environment_Id);
        }

        // Runs in both modes, after the edit-mode checks.
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, applicationId: this.ApplicationId);
    }
}
