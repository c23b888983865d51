/*
 * A modal for creating or editing a resource monitor and its trigger. With MonitorId it loads the
 * stored monitor: scheduled-job monitors are redirected elsewhere, privileges are checked by
 * application, and monitors without a resource stop with a message. Without MonitorId it needs
 * MonitorType plus either ResourceId or ResourceType. Both paths then build an editor chosen by
 * monitor type and resource type, a trigger editor and an active checkbox. Save writes the editor
 * into a monitor instance and stores both objects as persisted XML. It then asks the service to
 * run the monitor's executer and closes the modal.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.ResourceMonitors;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.SecureResources;
using Privobex.IO;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;

[CanonicalUrl("/repository-monitors/edit")]
[ModalPage]
internal class EditResourceMonitorPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? MonitorId { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? MonitorType { get; set; }
    [IdQueryStringArgument(IsOptional = true)]
    public ApplicationId ApplicationId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ResourceId { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? ResourceType { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string[]? InitialValues { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public TriggerAction? InitialAction { get; set; }

    /// <summary>
    /// Edit mode: every other value is read from the stored monitor.
    /// </summary>
    public static string BuildUrl(int monitorId)
        => BuildUrlBase<EditResourceMonitorPage>(Arg(nameof(MonitorId), monitorId));

    /// <summary>
    /// This create-mode URL ties the new monitor to an existing secure resource, whose ID is saved
    /// with the monitor.
    /// </summary>
    public static string BuildUrl(Type monitorType, ApplicationId applicationId, int? resourceId, string[]? initialMonitorValues = null, TriggerAction? initialAction = default)
        => BuildUrlBase<EditResourceMonitorPage>(Arg(nameof(MonitorType), monitorType), Arg(nameof(ApplicationId), applicationId), Arg(nameof(ResourceId), resourceId), Arg(nameof(InitialValues), initialMonitorValues), Arg(nameof(InitialAction), initialAction));

    /// <summary>
    /// This create-mode URL gives only a resource type, so the editor is chosen by that type and
    /// SecureResource_Id is saved as null.
    /// </summary>
    public static string BuildUrl(Type monitorType, ApplicationId applicationId, Type? resourceType, string[]? initialMonitorValues = null, TriggerAction? initialAction = default)
        => BuildUrlBase<EditResourceMonitorPage>(Arg(nameof(MonitorType), monitorType), Arg(nameof(ApplicationId), applicationId), Arg(nameof(ResourceType), resourceType), Arg(nameof(InitialValues), initialMonitorValues), Arg(nameof(InitialAction), initialAction));

    protected override void CreateChildControls()
    {
        ResourceMonitorModel? model;
        Type monitorType;
        Type? resourceType;

        if (this.MonitorId != null)
        {
            model = ResourceMonitorModel.Create(this.MonitorId.Value);

            // Scheduled-job monitors have their own editor. The return stops this page from
            // building any controls after the redirect.
            if (model.Monitor is ScheduledJobMonitor)
            {
                this.Context.Response.Redirect(
                    EditScheduledJobPage.BuildUrl(this.MonitorId.Value, null)
                );
                return;
            }

            monitorType = model.Monitor.GetType();

            if (model.MonitorInfo.Application_Id == null)
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
            }
            else
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: model.MonitorInfo.Application_Id);
            }

            if (model.Resource == null)
            {
                // A Git monitor with non-empty LegacyProperties gets a read-only view of those
                // properties instead of an editor.
                if(model.Monitor is GitRepositoryMonitor gitMon && !string.IsNullOrEmpty(gitMon.LegacyProperties))
                {
                    this.MainContent.Add(
                        InfoBox.Warning(
                            "This Git monitor cannot be edited as of BuildMaster 2022. In prior versions of BuildMaster, you could specify a repository url and username/password in the monitor."
                            + "Now, you'll need to create a Git repository resource first."
                        ),
                        new SlimFormField("Properties:",
                            new AhTextArea
                            {
                                Value = gitMon.LegacyProperties,
                                ReadOnly = true,
                                Rows = 5
                            }
                       ),
                       new ActionButtonContainer(
                           new CloseModalButtonLink()
                       )
                    );
                    return;
                }

                // Any other monitor without a resource cannot be edited here, so only an error and
                // a close button are shown.
                this.MainContent.Add(
                    InfoBox.Error(
                        $"This {model.MonitorTypeDisplayName} is not associated with a {model.Monitor.ResourceTypeDisplayName}, and cannot be edited. "
                        + "This error should not occur; please consider contacting support for assistance, or deleting and recreating this monitor."
                    ),
                    new ActionButtonContainer(
                        new CloseModalButtonLink()
                    )
                );
                return;

            }

            resourceType = model.Resource.GetType();
            // For a monitor with no application, the name of its bound resource is shown at the
            // top as a read-only field.
            if (model.MonitorInfo.Application_Id == null && model.ResourceInfo != null)
            {
                this.MainContent.Add(
                    new SlimFormField("Resource:", model.ResourceInfo.SecureResource_Name)
                );
            }
        }
        else
        {
            model = null;
            // Create mode needs the monitor type and throws ArgumentNullException without it.
            ArgumentNullException.ThrowIfNull(this.MonitorType);

            monitorType = this.MonitorType;
            Data.Tables.SecureResources? resource = null;
            if (this.ResourceId != null)
            {
                resource = DB.SecureResources_GetSecureResource(this.ResourceId)
                    ?? throw new InvalidOperationException($"Resource ID={this.ResourceId} Not Found");

                // The resource's configuration XML is deserialized in safe mode only to learn its
                // runtime type, which selects the editor.
                resourceType = Serialization.Persistence.DeserializeFromPersistedObjectXml<SecureResource>(resource.Configuration_Xml, inSafeMode: true).GetType();
            }
            else if (this.ResourceType != null)
            {
                resourceType = this.ResourceType;
            }
            else
            {
                // Create mode must be given either a resource ID or a resource type.
                throw new ArgumentException("Invalid arguments");
            }

            if (this.ApplicationId == null)
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
            }
            else
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors, applicationId: this.ApplicationId);
            }


            // Global create mode shows the resource name, matching the edit path above.
            if (this.ApplicationId.IsGlobal && resource != null)
            {
                this.MainContent.Add(
                    new SlimFormField("Resource:", resource.SecureResource_Name)
                );
            }
        }

        var monitorAttr = monitorType.GetCustomAttribute<DisplayNameAttribute>();
        // The title falls back to the type name without a DisplayName attribute; for example, a
        // new GitRepositoryMonitor without it is titled "Create GitRepositoryMonitor".
        this.Title = (model == null ? "Create " : "Edit ") + (monitorAttr?.DisplayName ?? monitorType.Name);

        ResourceMonitorEditor ctlMonitorEditor = ResourceMonitorEditor.GetEditor(monitorType, resourceType);
        if (model == null)
        {
            // Initial values apply only when creating, and only to a
            // BuildMasterResourceMonitorEditor. The Git wizard, for instance, sends its branch
            // expression here.
            if (this.InitialValues != null && ctlMonitorEditor is BuildMasterResourceMonitorEditor bmEditor)
            {
                bmEditor.BindToInitialValues(this.InitialValues);
            }
        }
        else
        {
            ctlMonitorEditor.BindToInstance(model.Monitor);
        }

        // The checkbox shows the inverse of Inactive_Indicator, so new monitors start checked.
        // Save stores !Checked.
        AhCheckboxInput chkInactive = new AhCheckboxInput("Resource monitor is active")
        {
            Checked = !(model?.MonitorInfo.Inactive_Indicator ?? false)
        };

        // A new monitor's trigger editor starts from the application and the optional preset
        // action; an existing one is loaded from the model.
        ResourceMonitorTriggerEditor ctlTriggerEditor = model == null
            ? new ResourceMonitorTriggerEditor(this.ApplicationId, this.InitialAction)
            : new ResourceMonitorTriggerEditor(model);

        if (model != null)
        {
            // The branches link appears only once LastRun_Date is set.
            this.MainContent.Add(
                new SlimFormField("Last run:",
                    model.MonitorInfo.LastRun_Date.HasValue
                        ? new SimplePageControl(WUtil.FormatUtcDateTime(model.MonitorInfo.LastRun_Date), " ", new A(ListResourceMonitorStatesPage.BuildUrl(model.MonitorInfo.ResourceMonitor_Id), "[view branches]"))
                        : new I("not run yet")
                )
            );
        }

        this.MainContent.Add(
            ctlMonitorEditor.EditorControl,
            ctlTriggerEditor,
            new SlimFormField("Active:", chkInactive),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(
                        DeleteResourceMonitorPage.BuildUrl(model?.MonitorInfo.ResourceMonitor_Id ?? 0),
                        "Delete..."
                    )
                    {
                        Visible = (model != null),
                        Color = ButtonColor.Red
                    }
                ),
                new PostBackButtonLink("Save", async () =>
                {
                    // Editing mutates the loaded monitor. Creating needs a parameterless
                    // constructor on monitorType.
                    object instance = model?.Monitor ?? Activator.CreateInstance(monitorType)!;
                    ctlMonitorEditor.WriteToInstance(instance);

                    var triggerInstance = ctlTriggerEditor.CreateInstance();

                    // A null ResourceMonitor_Id creates a row; otherwise that row is updated. When
                    // editing, application and resource IDs come from the stored row, not the
                    // query string. The call returns the monitor's ID.
                    var monitorId = await DB.ResourceMonitors_CreateOrUpdateResourceMonitorAsync(
                        Serialization.Persistence.SerializeToPersistedObjectXml(instance),
                        Serialization.Persistence.SerializeToPersistedObjectXml(triggerInstance),
                        Application_Id: model?.MonitorInfo.Application_Id ?? this.ApplicationId,
                        SecureResource_Id: model?.MonitorInfo.SecureResource_Id ?? this.ResourceId,
                        Inactive_Indicator: !chkInactive.Checked,
                        ResourceMonitor_Id: model?.MonitorInfo.ResourceMonitor_Id
                    );

                    // Asks the service to run the executer for the saved monitor right away.
                    BuildMasterServiceMessenger.RunResourceMonitorExecuter(monitorId!.Value);

                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Intentionally empty: the privilege checks are made in CreateChildControls, once the
    /// application is known.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
