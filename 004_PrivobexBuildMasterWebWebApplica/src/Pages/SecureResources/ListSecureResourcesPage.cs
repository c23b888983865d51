/*
 * Lists stored secure resources in a filterable table and deletes them through an AJAX method.
 * CreateChildControls builds three filter dropdowns and loads every resource. It tries to
 * deserialize each configuration and drops rows that fail the view-permission check or the
 * query-string filters. Each remaining resource becomes a row with name, description, type,
 * credential, scope and delete cells. A SimpleFilter ties the dropdowns to the table, and the
 * banner shows them. Edit, add and delete actions refresh the table when they close, and
 * DeleteSecureResource rechecks the manage permission on the server before removing the record.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using CredentialsBll = Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources
{
    [CanonicalUrl("/secure-resources")]
    [PageTitle("Secure Resources")]
    [AllowGlobalAccess]
    internal sealed class ListSecureResourcesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Only ApplicationId goes into the URL, so links built here open with no Type or
        /// CredentialName filter applied.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default)
        {
            return BuildUrlBase<ListSecureResourcesPage>(Arg("ApplicationId", applicationId));
        }

        /// <summary>
        /// These three optional query-string values drive the row filtering below, and the matching
        /// dropdowns registered on the SimpleFilter set them.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type Type { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string CredentialName { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            // This local copy is the one captured by the lambda below and used in the row
            // comparisons.
            var applicationId = this.ApplicationId;
            // The dropdown offers only applications whose credentials the user may view. The
            // empty-valued "any" option leaves the filter unset.
            var applicationsSelect = new Select(
                new Option("any", ""),
                ApplicationCache.GetApplications(false).Where(a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ViewCredentials, applicationId: a.Application_Id))
                    .Select(a => new Option(a.Application_Name, a.Application_Id.ToString()))
            );
            // Each option's value is the component's type-name-and-assembly string, the form sent
            // back as the Type argument.
            var typesSelect = new Select(
                new Option("any type", ""),
                from s in ExtensionsManager.GetComponentsByBaseClass<SecureResource>()
                orderby s.Name
                select new Option(s.Name, s.ComponentTypeNameAndAssembly)
            );
            // When the page is scoped to an application, only global credentials and that
            // application's credentials are offered. A global credential appears as "global::"
            // plus its name. The "(none)" value selects resources that use no credential.
            var credentialsSelect = new Select(
                new Option("any", ""),
                new Option("none (anonymous)", "(none)"),
                from c in CredentialsBll.Credentials_GetCredentials()
                where this.ApplicationId.IsGlobal || (c.Application_Id == null || c.Application_Id == this.ApplicationId)
                select (c.Application_Name == null ? "global::" : "") + c.Credential_Name into s
                select new Option(s, s)
            );

            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Description", "Type", "Credential", new StyledTableHeaderCell("Scope") { Visible = this.ApplicationId.IsGlobal }, "")
            );
            // Passing null fetches every resource, so all scoping happens in the checks inside the
            // loop.
            foreach (var data in CredentialsBll.SecureResources_GetSecureResources(null))
            {
                SecureResource obj = null;
                string deserializationError = null;
                // A bad configuration must not break the whole page. The exception message is kept
                // and shown as the name cell's tooltip, and obj stays null.
                try
                {
                    obj = Persistence.DeserializeFromPersistedObjectXml<SecureResource>(data.Configuration_Xml, true);
                }
                catch (Exception ex)
                {
                    deserializationError = ex.Message;
                }

                // Application-scoped resources are hidden when the user cannot view that
                // application's credentials. Global resources (null Application_Id) are not
                // checked here.
                if (data.Application_Id != null && !UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ViewCredentials, applicationId: data.Application_Id))
                    continue;
                // When a type filter is set, a resource whose configuration failed to deserialize
                // is always dropped, because obj?.GetType() is null and never equals Type.
                if (Type != null)
                {
                    if (Type != obj?.GetType())
                        continue;
                }
                // On an application-scoped page, resources of other applications are skipped,
                // while global ones stay visible alongside the application's own.
                if (!this.ApplicationId.IsGlobal && data.Application_Id != applicationId && data.Application_Id != null)
                    continue;
                if (this.ApplicationId.IsGlobal && !applicationId.IsGlobal && data.Application_Id != applicationId)
                    continue;
                // Example: choosing "none (anonymous)" sends "(none)", which is meant to keep only
                // rows whose Credential_Name is null.
                if (this.CredentialName != null && AH.NullIf(this.CredentialName, "(none)") != data.Credential_Name)
                    continue;

                // This edit right controls both the name link and the delete button's visibility,
                // and DeleteSecureResource repeats the same check.
                var userCanEdit = data.Application_Id != ApplicationId.Global ? UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: data.Application_Id) : UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials);
                var row = new StyledTableRow();
                // The "global::" prefix distinguishes global resources from application resources
                // with the same name.
                string name = data.Application_Id == null ? "global::" + data.SecureResource_Name : data.SecureResource_Name;
                // The name cell takes one of three forms, checked in this order: an error block
                // when deserialization failed, even for editors; a modal edit link for users who
                // may manage; or plain text.
                if (deserializationError != null)
                {
                    row.Cells.Add(
                        new StyledTableCell(
                            new InfoBlock(name)
                            {
                                BlockType = InfoBlockType.Error,
                            }.ApplyTo(t => t.Attributes.Add("title", deserializationError))
                        )
                    );
                }
                else if (userCanEdit)
                {
                    row.Cells.Add(new StyledTableCell(
                        new ModalHyperLink(EditSecureResourcePage.BuildUrl(data.SecureResource_Id), name) { UpdateOnClose = table }
                    ));
                }
                else
                {
                    row.Cells.Add(new StyledTableCell(
                        name
                    ));
                }
                row.Cells.Add(new StyledTableCell(data.SecureResource_Description ?? ""));
                // The type column shows the DisplayName attribute of the deserialized type, or "-"
                // when the attribute is missing or deserialization failed.
                row.Cells.Add(new StyledTableCell(obj?.GetType().GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? "-"));
                if (data.Credential_Name == null)
                {
                    row.Cells.Add(new StyledTableCell(new I("anonymous")));
                }
                else
                {
                    // The stored credential name is matched case-insensitively against the
                    // QualifiedName of credentials resolved for the resource's application, and
                    // the first match wins.
                    var credential = SDK.GetCredentials(new CredentialResolutionContext(data.Application_Id, null)).FirstOrDefault(c => data.Credential_Name.Equals(c.QualifiedName, StringComparison.OrdinalIgnoreCase));
                    // If no credential matches, the name is shown in an error style with a
                    // "credential not found" tooltip, and it links to the resource's edit page
                    // rather than a credential page.
                    if (credential == null)
                    {
                        row.Cells.Add(new StyledTableCell(
                            new InfoBlock(new ModalHyperLink(EditSecureResourcePage.BuildUrl(data.SecureResource_Id), data.Credential_Name)) { BlockType = InfoBlockType.Error, Solid = false }.ApplyTo(t => t.Attributes.Add("title", "credential not found"))
                        ));
                    }
                    else
                    {
                        row.Cells.Add(new StyledTableCell(
                            new ModalHyperLink(EditSecureCredentialsPage.BuildUrl(credential.Id), data.Credential_Name)
                        ));
                    }
                }
                // The scope column, like its header, shows only on the global page. An application
                // resource links to its overview and shows the name from the application cache.
                row.Cells.Add(new StyledTableCell(object.Equals(data.Application_Id, null) ? new I("global") : (object)new A(ApplicationOverviewPage.BuildUrl(data.Application_Id.Value), ApplicationCache.GetApplication(data.Application_Id.Value)?.Application_Name)) { Visible = this.ApplicationId.IsGlobal });
                // The delete button asks for confirmation, refreshes the table afterwards, and is
                // hidden from users without the edit right computed above.
                row.Cells.Add(new StyledTableCell(
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSecureResource, data.SecureResource_Id), "Are you sure you want to delete this secure resource\n\nThis may cause errors in scripts or other things that use this resource")
                        {
                            UpdateOnClose = table,
                            Visible = userCanEdit
                        }
                    )
                ));

                table.Rows.Add(row);
            }

            // A count of one means only the header row was added, so every resource was filtered
            // out or none exist.
            if (table.Rows.Count == 1)
            {
                table.Rows.Add(
                    new StyledTableRow(new StyledTableCell("There are no secure resources that match the specified criteria.") { ColumnSpan = 5 })
                );
            }

            // The filter keys match the query-string property names, so a dropdown change reloads
            // the page with that argument set.
            var filter = new SimpleFilter(table);
            filter.Add("ApplicationId", applicationsSelect);
            filter.Add("Type", typesSelect);
            filter.Add("CredentialName", credentialsSelect);

            this.HeadContent.Add(filter);
            // The application dropdown appears only on the global page. The add buttons show only
            // to users who may manage credentials for the current application scope.
            this.MainContent.Add(
                new BuildMasterBanner(applicationId, true, this.Title,
                    new BannerSection("Application:", applicationsSelect) { Visible = this.ApplicationId.IsGlobal },
                    new BannerSection("Type:", typesSelect),
                    new BannerSection("Uses Credential:", credentialsSelect)
                ).ApplyTo(b => b.Add("Services & Credentials", ListSecureCredentialsPage.BuildUrl(this.ApplicationId))),
                new ContentContainer(
                    InfoBox.Warning(
                        new P(
                            new B("This page is intended for advanced usage."), "\"Resources\" are used behind-the-scenes, along with ", new A(ListSecureCredentialsPage.BuildUrl(this.ApplicationId), "Credentials & Services"), " to provide access to services like Git repositories, ProGet servers, etc. See our ", PrivobexDocsLink.SecureCredentials("Credentials & Resources Documentation")," to learn more."
                        )
                    ),
                    new TabsAndButtonContainer(
                        new SolidTabs(
                            new Tab("Services & Credentials", ListSecureCredentialsPage.BuildUrl(this.ApplicationId), false),
                            new Tab("Resources", BuildUrl(this.ApplicationId), true)
                        ),
                        new MultiButtonLink(
                            new A(SelectSecureResourceTypePage.BuildUrl(applicationId, null), "Add Secure Resource")
                                .ToModalLink(table),
                            new A(SelectSecureResourceTypePage.BuildUrl(applicationId, "git"), "Add Git Repository")
                                .ToModalLink(table),
                            new A(SelectSecureResourceTypePage.BuildUrl(applicationId, "ci"), "Add CI Project")
                                .ToModalLink(table)
                        ) { Visible = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: (int?)this.ApplicationId) }
                    ),
                    new BorderBox(table)
                )
            );
        }

        /// <summary>
        /// The resource is found by searching the full list for the id. If it exists, the same
        /// manage-permission rule as in CreateChildControls is enforced before the delete, so a
        /// hidden button alone does not guard deletion.
        /// </summary>
        [AjaxMethod]
        private static void DeleteSecureResource(int id)
        {
            var data = CredentialsBll.SecureResources_GetSecureResources(null).FirstOrDefault(r => r.SecureResource_Id == id);
            if (data != null && !(data.Application_Id != ApplicationId.Global ? UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: data.Application_Id) : UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials)))
                throw new UnauthorizedAccessException();
            CredentialsBll.SecureResources_DeleteSecureResource(id);
        }

        /// <summary>
        /// No page-level check is made here; access is narrowed per row and per action by the task
        /// checks above.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
