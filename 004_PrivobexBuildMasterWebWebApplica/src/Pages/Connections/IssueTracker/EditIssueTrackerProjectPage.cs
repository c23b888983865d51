/*
 * A modal editing page for one secure resource that must hold an issue tracker project. It lets
 * the user set how release versions map to the tracker and edit the editor's advanced mapping
 * properties, and it shows the last sync result. A dropdown and a custom text box together produce
 * the single SimpleVersionMappingExpression, and the bound editor supplies the other properties.
 * On Save, both are applied to the same project object, which is serialized back to the same
 * resource with its other stored fields passed through, and the modal closes.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.IssueTracking;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.IssueTracker;

[ModalPage]
[PageTitle("Edit Issue Tracker Project")]
[CanonicalUrl("/connections/issues/edit-project")]
[SecuredTaskRequired(BuildMasterSecuredTask.Issues_ManageIssues)]
internal sealed class EditIssueTrackerProjectPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Identifies the secure resource being edited; BuildUrl puts it into the query string under
    /// this property's name.
    /// </summary>
    [QueryStringArgument]
    public int SecureResourceId { get; set; }

    public static string BuildUrl(int secureResourceId) => BuildUrlBase<EditIssueTrackerProjectPage>(Arg(nameof(SecureResourceId), secureResourceId));

    protected override void CreateChildControls()
    {
        var projectInfo = DB.SecureResources_GetSecureResource(SecureResourceId);

        // Pages are only built for issue tracker resources, so any other resource type stops
        // rendering with an exception instead of a broken form.
        if (projectInfo.Resource is not IssueTrackerProject project)
            throw new ArgumentException($"{projectInfo.SecureResource_Name} (ID=${projectInfo.SecureResource_Id}) is not a {nameof(IssueTrackerProject)}", nameof(projectInfo));

        var service = IssuesUtil.GetService(project);

        // Repeats the privilege check, scoped to the application that owns this resource.
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Issues_ManageIssues, applicationId: projectInfo.Application_Id);

        var ddlMappingExpression = new Select(
            new Option("$ReleaseNumber", "$ReleaseNumber"),
            new Option("$ReleaseName", "$ReleaseName"),
            new Option("User another variable expression...", "..."))
        {
            SelectedValue = project.SimpleVersionMappingExpression is null or "" or "$ReleaseNumber" or "$ReleaseName" ? project.SimpleVersionMappingExpression : "..."
        };

        var txtVariableExpression = new AhTextInput()
        {
            Placeholder = "e.g. v$ReleaseNumber",
            Value = project.SimpleVersionMappingExpression,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = (val) =>
                ddlMappingExpression.SelectedValue != "..." ? true :
                !string.IsNullOrEmpty(val) ?
                    (val.Contains('$') ? true : new ValidationResults(false, "Value must contain a variable expression (e.g. $ReleaseNumber)")) :
                    new ValidationResults(false, "Required"),
        };

        // The editor shows only the advanced mapping properties and is bound before rendering, so
        // its fields start with the project's current values.
        var editor = IssueTrackerProjectEditor.GetEditor(project.GetType());
        editor.DisplayOnlyAdvancedMappingProperties = true;
        editor.BindToInstance(project);

        var fullProjectName = IssuesUtil.FullProjectName(project);
        // There are three states: never synced is a warning, synced without error is OK, and a
        // stored error shows as an error block with the error text as its title.
        SimplePageControl statusBlock = !project.LastSync.HasValue ?
            new InfoBlock(InfoBlockType.Warning, "Never synchronized") :
            (string.IsNullOrEmpty(project.LastSyncError) ?
                new InfoBlock(InfoBlockType.OK, "Synchronized " + WUtil.FormatUtcDateTime(project.LastSync)) :
                new InfoBlock(InfoBlockType.Error, "Error synchronizing on " + WUtil.FormatUtcDateTime(project.LastSync))
                {
                    Title = project.LastSyncError
                });
        // Appends a troubleshoot link for this same resource next to whichever status block was
        // chosen.
        statusBlock = new SimplePageControl(statusBlock, " ", new A(TroubleshootIssueTrackerPage.BuildUrl(this.SecureResourceId), "[troubleshoot]"));

        this.MainContent.Add(
            new SlimFormField(service.ProjectDisplayName + ":", fullProjectName),
            new SlimFormField(service.VersionDisplayName + " mapping:", ddlMappingExpression),
            new Hideable(new SlimFormField("Custom expression:", txtVariableExpression))
            {
                Hideable.ShowIf(ddlMappingExpression, "...")
            },
            editor.EditorControl,
            new SlimFormField("Status:", statusBlock),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(new ButtonLink(DeleteConnectionPage.BuildUrl(this.SecureResourceId), "Delete") { Color = ButtonColor.Red }),
                new PostBackButtonLink("Save", () =>
                {
                    // The mapping is set before the editor writes, so both edits are on the
                    // project when it is serialized. With "..." selected and "v$ReleaseNumber"
                    // typed, the text box value is stored; otherwise the dropdown token is stored.
                    project.SimpleVersionMappingExpression = (ddlMappingExpression.SelectedValue == "...") ? txtVariableExpression.Value : ddlMappingExpression.SelectedValue;
                    editor.WriteToInstance(project);
                    // Passing the existing SecureResource_Id makes this an update of the loaded
                    // resource. Name, description, application, type and credential are resent
                    // unchanged.
                    DB.SecureResources_CreateOrUpdateSecureResource(projectInfo.SecureResource_Name, projectInfo.SecureResource_Description, projectInfo.Application_Id, projectInfo.ResourceType_Code, Persistence.SerializeToPersistedObjectXml(project), projectInfo.Credential_Name, projectInfo.SecureResource_Id);
                    this.CloseModalWindow(true);
                }),
                new CloseModalButtonLink()
            ));
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
