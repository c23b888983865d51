/*
 * Modal editor that creates or edits one issue source. If IssueSourceId is given, the stored
 * record is loaded and turned into an instance, and that instance's runtime type replaces
 * IssueSourceType. Otherwise a new instance of IssueSourceType is created. The page builds a name
 * box, an application/group picker, a resource list filtered to the type's compatible resources,
 * and the type's extension editor bound to the instance. The save postback writes the editor
 * values into the instance, checks privileges again for restricted users, stores the instance as
 * serialized XML, then redirects to a local ReturnUrl or closes the modal.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Issues
{
    [ModalPage, CanonicalUrl("/administration/issue-sources/edit"), PageTitle("Create Issue Source")]
    internal sealed class EditIssueSourcePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type IssueSourceType { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public int? IssueSourceId { get; set; }

        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// Every argument is optional; callers pass an id to edit, or a type to create, plus an
        /// optional application and return URL.
        /// </summary>
        public static string BuildUrl(int? issueSourceId = null, Type type = null, string returnUrl = null, ApplicationId applicationId = default)
        {
            return HttpArgumentProvider.BuildUrl<EditIssueSourcePage>(
                Arg(nameof(IssueSourceType), type),
                Arg(nameof(IssueSourceId), issueSourceId),
                Arg(nameof(ReturnUrl), returnUrl),
                Arg(nameof(ApplicationId), applicationId)
            );
        }

        protected override async Task CreateChildControlsAsync()
        {
            ExtensionEditor ctlEditor;
            Privobex.BuildMaster.Web.WebApplication.Controls.ApplicationAndGroupPicker ddlApplicationsAndGroups;

            var issueSourceInstance = (IssueSource)null;
            var issueSourceData = this.IssueSourceId.HasValue ? DB.IssueSources_GetIssueSource(this.IssueSourceId) : null;
            if (this.IssueSourceId.HasValue)
            {
                try
                {
                    // If the record cannot be turned into an instance, for example because its
                    // extension is not loaded, the catch shows an error with a close button and
                    // returns before any form is built.
                    issueSourceInstance = Factory.CreateIssueSource(issueSourceData);
                    this.IssueSourceType = issueSourceInstance.GetType();
                }
                catch (Exception ex)
                {
                    this.MainContent.Add(
                        InfoBox.Error(
                            new P(
                                "Error loading issue source. This is typically caused when the extension that contains the issue source is not installed or loaded.",
                                "Error was: " + ex.Message
                            )
                        ),
                        new ActionButtonContainer(new CloseModalButtonLink())
                    );
                    return;
                }
            }

            if (issueSourceInstance != null)
            {
                this.Title = "Edit Issue Source";
            }

            bool lockApplications = false;
            // Users without global permission are checked against the source's stored application
            // or group. For a new source they are checked against the page's application, where id
            // 0 becomes null. The picker is then locked for these users.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.Issues_ManageIssues))
            {
                WebUserContext.ValidatePrivileges(
                    BuildMasterSecuredTask.Issues_ManageIssues,
                    issueSourceData?.ApplicationGroup_Id,
                    issueSourceData != null ? issueSourceData.Application_Id : AH.NullIf<int>(this.ApplicationId.Id, 0)
                );
                lockApplications = true;
            }

            // The fallback name comes from DisplayName or else the type name. A type named
            // FooSource with no DisplayName, opened for application "Web", gives "FooSource for
            // Web".
            string defaultName = (this.IssueSourceType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.IssueSourceType.Name);
            if (this.ApplicationId.IsNotGlobal)
            {
                defaultName += " for " + ApplicationCache.GetApplication(this.ApplicationId).Application_Name;
            }

            // A stored source's application takes precedence over the page's application when
            // resolving resources and credentials.
            var appId = issueSourceData?.Application_Id ?? (int?)this.ApplicationId;

            // This check applies only to new sources, because an existing instance's type came
            // from the factory.
            if (issueSourceInstance == null && !typeof(IssueSource).IsAssignableFrom(this.IssueSourceType))
                throw new ArgumentException($"{this.IssueSourceType.Name} is not an issue source.", nameof(this.IssueSourceType));

            // Lists only secure resources that resolve for this application and whose instance
            // type fits one of the issue source's CompatibleResources.
            var ddlResources = new Select(
                from info in SDK.GetSecureResources(new ResourceResolutionContext(appId))
                let types = (issueSourceInstance ?? (IssueSource)Activator.CreateInstance(this.IssueSourceType)).CompatibleResources
                where types.Any(t => t.IsAssignableFrom(info.InstanceType))
                select new Option(info.QualifiedName, info.QualifiedName)
            );

            // The empty-value "(anonymous)" entry goes first, and the stored ResourceName is
            // preselected when editing.
            ddlResources.Items.Insert(0, new Option("(anonymous)", ""));
            ddlResources.SelectedValue = issueSourceInstance?.ResourceName;

            ddlApplicationsAndGroups = await Privobex.BuildMaster.Web.WebApplication.Controls.ApplicationAndGroupPicker.CreateAsync(lockApplications);
            // An application selection wins over a group selection when both are stored.
            if (issueSourceData?.Application_Id != null)
            {
                ddlApplicationsAndGroups.SelectedApplicationId = issueSourceData.Application_Id;
            }
            else if (issueSourceData?.ApplicationGroup_Id != null)
            {
                ddlApplicationsAndGroups.SelectedApplicationGroupId = issueSourceData.ApplicationGroup_Id;
            }

            var txtName = new AhTextInput
            {
                Value = issueSourceData?.IssueSource_Name,
                Placeholder = defaultName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val =>
                {
                    // An empty entry is validated as the default name, which matches what the save
                    // handler stores.
                    val = AH.CoalesceString(val, defaultName);

                    if (string.IsNullOrEmpty(val?.Trim()))
                    {
                        return new ValidationResults(false, "Name is required.");
                    }

                    // Names must be unique across all sources, ignoring case. Editing source 5
                    // named "Foo" and entering "foo" matches source 5 itself and passes; a new
                    // source, with a null id, fails on any match.
                    var issue = DB.IssueSources_GetIssueSources(null).FirstOrDefault(s => string.Equals(val, s.IssueSource_Name, StringComparison.OrdinalIgnoreCase));
                    if (issue != null && issue.IssueSource_Id != this.IssueSourceId)
                    {
                        return new ValidationResults(false, "There is already an issue source with that name.");
                    }

                    return new ValidationResults(true);
                }
            };

            // The resource is read through a delegate, so the editor sees the dropdown's current
            // value when it is used, with null mapped to the same empty string as "(anonymous)".
            ctlEditor = IssueSourceEditor.GetEditor(this.IssueSourceType, () => ddlResources.SelectedValue ?? "");
            ctlEditor.EditorContext = new CredentialResolutionContext(appId);
            if (issueSourceInstance != null)
            {
                ctlEditor.BindToInstance(issueSourceInstance);
            }

            var saveButton = new PostBackButtonLink("Save Issue Source", () =>
            {
                // Reuses the loaded instance when editing, so any properties the editor does not
                // write keep their stored values.
                var issueSource = issueSourceInstance ?? (IssueSource)Activator.CreateInstance(this.IssueSourceType);
                ctlEditor.WriteToInstance(issueSource);

                // A non-zero page application overrides the picker; with id 0 the picker's
                // application is used.
                var appId = AH.NullIf<int>(this.ApplicationId.Id, 0) ?? ddlApplicationsAndGroups.SelectedApplicationId;
                var appGroupId = ddlApplicationsAndGroups.SelectedApplicationGroupId;

                // Restricted users are checked again against the application and group actually
                // posted, since those can differ from the ones checked when the page loaded.
                if (lockApplications)
                {
                    WebUserContext.ValidatePrivileges(
                        BuildMasterSecuredTask.Issues_ManageIssues,
                        appGroupId,
                        appId
                    );
                }

                // IssueSourceId is null for a new source and carries the existing id when editing.
                string name = AH.CoalesceString(txtName.Value, defaultName);
                DB.IssueSources_CreateOrUpdateIssueSource(
                    name,
                    appId,
                    appGroupId,
                    Persistence.SerializeToPersistedObjectXml(issueSource),
                    this.IssueSourceId
                );

                // Only local return URLs are followed; otherwise the modal closes with true.
                if (this.ReturnUrl != null && WUtil.IsLocalUrl(this.ReturnUrl))
                    this.Context.Response.Redirect(this.ReturnUrl);
                else
                    this.CloseModalWindow(true);
            });

            this.MainContent.Add(
                new SlimFormField("Source name:", txtName),
                new SlimFormField("Run for application/group:", ddlApplicationsAndGroups) { Visible = this.ApplicationId.IsGlobal },
                new SlimFormField("Resource:", ddlResources),
                ctlEditor.EditorControl,
                new ActionButtonContainer(
                    saveButton,
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }

        /// <summary>
        /// Privilege checks for this page run in CreateChildControlsAsync and in the save handler,
        /// scoped to the source's application or group.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
