/*
 * Renders a table of stored secure credentials, limited by the user's view rights and by the
 * optional Type and ApplicationId query arguments, with links to edit, delete and add credentials.
 * CreateChildControls loads every credential and every secure resource from the database once. It
 * deserializes each credential's configuration XML and skips rows the user may not see or that
 * fail the filters. Each remaining credential gets a row for name, type, description, function
 * access, scope, resource usage and a delete button. The two select controls feed both the banner
 * and a SimpleFilter bound to the table. Deletion runs through an Ajax method that checks manage
 * rights against the stored record before removing it.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.BuildMaster.Web.Security;
using Privobex.Serialization;
using Privobex.Web.Handlers;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials
{
    [Privobex.Web.PageFree.CanonicalUrl("/secure-credentials")]
    [Privobex.Web.PageFree.PageTitle("Services & Credentials")]
    internal sealed class ListSecureCredentialsPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The first builder scopes the list to an application. The second pre-selects a credential
        /// type. Each sets only one of the two query arguments.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId = default) => BuildUrlBase<ListSecureCredentialsPage>(Arg(nameof(ApplicationId), applicationId));
        public static string BuildUrl(Type type) => BuildUrlBase<ListSecureCredentialsPage>(Arg(nameof(Type), type));

        /// <summary>
        /// When set, only credentials whose deserialized runtime type equals this type exactly are
        /// listed. The comparison is plain equality, so subclasses don't match.
        /// </summary>
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type? Type { get; set; }
        /// <summary>
        /// When not global, the list keeps this application's credentials plus the credentials that
        /// have no application. When global, no application filter is applied.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        protected override void CreateChildControls()
        {
            // Only applications where the user may view credentials are offered. The empty option
            // value stands for any application.
            var appFilter = new Select(
                new Option("any", ""),
                Enumerable.Select(
                    Enumerable.Where(ApplicationCache.GetApplications(false), a => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ViewCredentials, applicationId: a.Application_Id)),
                    a => new Option(a.Application_Name, a.Application_Id.ToString())
                )
            );
            // Every SecureCredentials component is offered, sorted by name. The option value is
            // the component's type name with its assembly.
            var typeFilter = new Select(
                new Option("any type", ""),
                Enumerable.Select(
                    Enumerable.OrderBy(
                        Extensibility.ExtensionsManager.GetComponentsByBaseClass<SecureCredentials>(),
                        s => s.Name
                    ),
                    s => new Option(s.Name, s.ComponentTypeNameAndAssembly)
                )
            );

            // Resources are read once here and then matched to each credential in memory, instead
            // of being queried per row.
            var resources = DB.SecureResources_GetSecureResources();

            // Seven columns; the unnamed last one holds the delete button.
            var table = new StyledTable(new StyledTableHeaderRow("Name", "Type", "Description", "Function Usage", "Scope", "Resource Usage", ""));

            foreach (var data in DB.Credentials_GetCredentials())
            {
                SecureCredentials? credential = null;
                string? errorMessage = null;
                // A configuration that fails to deserialize doesn't abort the page. Its exception
                // message is kept, and the row is still shown as a warning if it passes the
                // filters.
                try
                {
                    credential = Persistence.DeserializeFromPersistedObjectXml<SecureCredentials>(data.Configuration_Xml, true);
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                }

                // Credentials tied to an application the user can't view are skipped. Credentials
                // with no application always pass this check.
                if (data.Application_Id != null && !UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ViewCredentials, applicationId: data.Application_Id))
                    continue;
                // A credential that failed to deserialize has a null type here, so it is hidden
                // whenever a Type filter is given.
                if (this.Type != null && this.Type != credential?.GetType())
                    continue;
                // With a specific application selected, only that application's credentials and
                // those with no application remain.
                if (!this.ApplicationId.IsGlobal && data.Application_Id != this.ApplicationId && data.Application_Id != null)
                    continue;

                // Manage rights are checked with the credential's environment. Only the non-global
                // branch also passes the application.
                bool hasPermission = data.Application_Id != ApplicationId.Global
                    ? UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: data.Application_Id, environmentId: data.Environment_Id)
                    : UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, environmentId: data.Environment_Id);

                var row = new StyledTableRow();

                // Credentials with no application get a prefix, so "deploy" becomes
                // "global::deploy". This displayed name is also used below to match resources.
                string name = data.Application_Id != null ? data.Credential_Name : "global::" + data.Credential_Name;
                // A deserialization error takes precedence over the edit link, even when the user
                // has manage rights. The exception message becomes the warning's title tooltip.
                if (errorMessage != null)
                {
                    var errorBlock = new InfoBlock(name) { BlockType = InfoBlockType.Warning };
                    errorBlock.Attributes.Add("title", errorMessage);
                    row.Cells.Add(
                        new StyledTableCell(
                            errorBlock
                        )
                    );
                }
                else if (hasPermission)
                {
                    // The edit page opens in a modal, and UpdateOnClose refreshes the table after
                    // it closes.
                    row.Cells.Add(
                        new StyledTableCell(
                            new ModalHyperLink(EditSecureCredentialsPage.BuildUrl(data.Credential_Id), name) { UpdateOnClose = table }
                        )
                    );
                }
                else
                {
                    row.Cells.Add(new StyledTableCell(name));
                }
                // The type column shows the DisplayNameAttribute of the runtime type. It shows "-"
                // when the attribute is absent or the credential didn't deserialize.
                row.Cells.Add(new StyledTableCell(credential?.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? "-"));
                // A missing description still adds an empty cell so the columns stay aligned.
                var description = credential?.GetDescription();
                if(description != null)
                {
                    row.Cells.Add(new StyledTableCell(
                        new LiteralHtml(description.ToHtml(), false)
                    ));
                }
                else
                {
                    row.Cells.Add(new StyledTableCell());
                }
                row.Cells.Add(
                    new StyledTableCell(
                        (bool)data.AllowFunctionAccess_Indicator
                            ? new InfoBlock("Allowed") { BlockType = InfoBlockType.Success, Solid = false }
                            : new InfoBlock("Prevented") { BlockType = InfoBlockType.Error, Solid = false }
                    )
                );
                // Scope shows "global" for credentials with no application. It shows plain
                // "application" when the page is already scoped to one. Otherwise it shows a link
                // to that application's overview.
                var app = data.Application_Id == null
                    ? (ISimpleControl)new I("global")
                    : !this.ApplicationId.IsGlobal
                    ? new I("application")
                    : new A(ApplicationOverviewPage.BuildUrl(data.Application_Id.Value), data.Application_Name);

                // The environment name is appended in parentheses only when the credential is tied
                // to an environment.
                var env = new I(data.Environment_Id == null ? "" : " (" + data.Environment_Name + ")");

                row.Cells.Add(new StyledTableCell(app, env));

                // Because && binds tighter than ||, a resource matches when it has no application,
                // or shares the credential's application, and it also names the displayed
                // credential name. Example: credential "x" in application 5 matches a resource in
                // application 5 named "x" and a resource with no application named "x". It doesn't
                // match a resource in application 6.
                var resourcesForCredential = resources.Where(
                    res => (res.Application_Id != null && res.Application_Id == data.Application_Id || res.Application_Id == null)
                        && res.Credential_Name == name
                ).ToList();

                // Zero matches shows "unused". One to four show individual links. Five or more
                // collapse into one link to the resource list, e.g. "7 Resources".
                if (resourcesForCredential.Count == 0)
                {
                    row.Cells.Add(
                       new StyledTableCell(
                            new I("unused")
                       )
                   );
                }
                else if (resourcesForCredential.Count < 5)
                {
                    row.Cells.Add(
                        new StyledTableCell(
                            resourcesForCredential.Select(
                                u => new Div(
                                    new A(
                                        EditSecureResourcePage.BuildUrl(u.SecureResource_Id),
                                        u.SecureResource_Name
                                    )
                                )
                            )
                        )
                    );
                }
                else
                {
                    row.Cells.Add(
                        new StyledTableCell(
                            new A(
                                ListSecureResourcesPage.BuildUrl(),
                                $"{resourcesForCredential.Count} Resources"
                            )
                        )
                    );
                }

                // The delete button is always built but hidden without manage rights. The Ajax
                // handler repeats the permission check on the server.
                row.Cells.Add(
                    new StyledTableCell(
                        new ActionButtonContainer(
                            new SmallDeleteActionButton(
                                ActionHandlerDirective.Create<int>(DeleteSecureCredential, data.Credential_Id),
                                "Are you sure you want to delete this secure credential\n\nThis may cause errors in scripts or other things that use this credential."
                            )
                            {
                                UpdateOnClose = table,
                                Visible = hasPermission
                            }
                        )
                    )
                );

                table.Rows.Add(row);
            }

            // A count of one means only the header row exists, so no credential passed the
            // filters.
            if (table.Rows.Count == 1)
            {
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no secure credentials that match the specified criteria.") { ColumnSpan = 6 }));
            }

            // The keys must equal the query-argument property names, so the selects bind to Type
            // and ApplicationId.
            var filter = new SimpleFilter(table)
            {
                { nameof(Type), typeFilter },
                { nameof(ApplicationId), appFilter }
            };

            this.HeadContent.Add(filter);

            // The application selector is shown only when the page isn't already scoped to an
            // application. The type selector is always shown.
            this.MainContent.Add(
                new BuildMasterBanner(this.ApplicationId, true, this.Title,
                    new BannerSection("Application:", appFilter) { Visible = this.ApplicationId.IsGlobal },
                    new BannerSection("Type:", typeFilter)
                ),
                new ContentContainer(
                    InfoBox.Warning(
                        new P(
                            new B("This page is intended for advanced usage."),
                            "\"Services\" & \"Credentials\" are used behind-the-scenes, along with ",
                            new A(ListSecureResourcesPage.BuildUrl(this.ApplicationId), "Secure Resources"),
                            " to provide access to services like Git repositories, ProGet servers, etc. See our ",
                            PrivobexDocsLink.SecureCredentials("Credentials & Resources Documentation"),
                            " to learn more."
                        )
                    ),
                    new TabsAndButtonContainer(
                        new SolidTabs(
                            new Tab("Services & Credentials", BuildUrl(this.ApplicationId), true),
                            new Tab("Resources", ListSecureResourcesPage.BuildUrl(this.ApplicationId), false)
                        ),
                        new ActionButtonContainer(
                            new MultiButtonLink(
                                new A(SelectServiceAccountTypePage.BuildUrl(this.ApplicationId), "Add Service Account").ToModalLink(table),
                                new A(EditSecureCredentialsPage.BuildUrl(typeof(PrivateKeyCredentials), this.ApplicationId), "Add Private Key").ToModalLink(table),
                                new A(EditSecureCredentialsPage.BuildUrl(typeof(UsernamePasswordCredentials), this.ApplicationId), "Add User/Pass").ToModalLink(table),
                                new A(EditSecureCredentialsPage.BuildUrl(typeof(TokenCredentials), this.ApplicationId), "Add Token / API Key").ToModalLink(table)
                            )
                        )
                        {
                            // The add buttons appear only if the user may manage credentials in
                            // the page's application scope.
                            Visible = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: this.ApplicationId)
                        }
                    ),
                    new BorderBox(table)
                )
            );
        }
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // we don't require any permissions to view the UI, because they can still create a server credential
        }

        /// <summary>
        /// The record is loaded first so the permission check uses its own application and
        /// environment. Validation must come before the delete call.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static void DeleteSecureCredential(int id)
        {
            var result = DB.Credentials_GetCredential(id);
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: result.Application_Id, environmentId: result.Environment_Id);
            DB.Credentials_DeleteCredential(id);
        }
    }
}
