/*
 * Lists text templates for one application or for the global scope, in a table with edit,
 * version-history and delete actions. Query arguments choose the scope (ApplicationId, Global) and
 * how many rows are shown (Count). Rows come from a RaftItemSource, are cut to that count, and
 * fill a StyledTable that a SimpleFilter ties to a count dropdown. Create and delete controls are
 * visible only to users who can manage scripts. Delete goes through the DeleteScript Ajax method,
 * which checks the privilege again on the server.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.ScriptAssets;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.TextTemplates
{
    [CanonicalUrl("/text-templates")]
    [PageTitle("Text Templates")]
    [Privobex.BuildMaster.Web.WebApplication.PageFree.AllowGlobalAccess]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.Scripts_ViewScripts)]
    internal sealed class TextTemplatesOverviewPage : BuildMasterSimplePage, ISecuredByApplicationShim, IApplicationHandler
    {
        /// <summary>
        /// A string rather than an int so that it can carry "all" as well as numbers.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool Global { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        /// <summary>
        /// Global is nullable so that it can be left out of the URL.
        /// </summary>
        public static string BuildUrl(
            Privobex.BuildMaster.ApplicationId applicationId = default(Privobex.BuildMaster.ApplicationId),
            bool? global = null
        ) => BuildUrlBase<TextTemplatesOverviewPage>(
            applicationId,
            Arg("Global", global));

        protected override async Task CreateChildControlsAsync()
        {
            // The scope is global when the requested application id is itself global or the Global
            // flag is set; otherwise it is the requested application.
            var appIdInContext = this.ApplicationId.IsGlobal || this.Global ? ApplicationId.Global : this.ApplicationId;
            // Permission is checked against the requested application, not the resolved scope, so
            // the Global tab follows the application's Scripts_ManageScripts right.
            bool canManageScripts = UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Scripts_ManageScripts, applicationId: this.ApplicationId);

            // "all" becomes int.MaxValue, so Take keeps every item; when ParseInt yields null, 50
            // is used. Example: Count "250" gives 250, and with no Count the page shows 50.
            int count = this.Count == "all" ? int.MaxValue : Privobex.AH.ParseInt(this.Count) ?? 50;
            // The source is disposed when this block ends, after every row has been built.
            using (var raftItems = new RaftItemSource())
            {
                // Take runs on the fetched results, so every item in the scope is read and only
                // the first count are kept.
                var scripts = (await raftItems.GetItemsAsync(appIdInContext, RaftItemType.TextTemplate)).Take(count).ToList();

                var dataTable = new StyledTable(
                    new StyledTableHeaderRow("Name", "Type", "Last Modified", " ")
                );

                foreach (var txtTemplate in scripts)
                {
                    var itemType = txtTemplate.RaftItemId.ItemType;
                    dataTable.Rows.Add(
                        new StyledTableRow(
                            new PopupHyperlink(
                                EditTextTemplatePage.BuildUrl(txtTemplate.RaftItemId), 
                                txtTemplate.GetScopedName(appIdInContext)),
                            "Text Template (generic)",
                            new A(
                                ListRaftItemVersionsPage.BuildUrl(txtTemplate.RaftItemId), 
                                WUtil.FormatFriendlyUserActionTime(txtTemplate.ModifiedByUser, txtTemplate.LastWriteTime.UtcDateTime, Privobex.Web.DateTimeFormat.FullString)),
                            new ActionButtonContainer(
                                new SmallDeleteActionButton(
                                        ActionHandlerDirective.Create<string>(DeleteScript, txtTemplate.RaftItemId.ToString()),
                                        "Are you sure you want to delete this text template?"
                                    )
                                    {
                                        Visible = canManageScripts,
                                        UpdateOnClose = dataTable
                                    }
                            ))
                    );
                }

                // Adds one spanning message row when the scope has no text templates.
                if (!scripts.Any())
                {
                    dataTable.Rows.Add(
                        new StyledTableRow(
                            new StyledTableCell("There are no text templates in the system.")
                            {
                                ColumnSpan = 6
                            }
                        )
                    );
                }

                // The numeric options use the number as their value, and "all" uses "all", which
                // are the forms the Count parsing above accepts.
                var countDropdown = new Select(
                    from n in new[] { 50, 100, 250, 500, 1000 }
                    select new Option(n.ToString()),
                    new Option("all", "all")
                );

                // Registered under the key "Count", the same name as the query argument read
                // above.
                var filter = new SimpleFilter(dataTable)
                {
                    {"Count", countDropdown}
                };

                this.HeadContent.Add(filter);

                base.MainContent.Add(
                    new BuildMasterBanner(this.ApplicationId, Title,
                        new BannerSection("Count:", countDropdown)
                    ),
                    new ContentContainer(
                        new SolidTabs(
                            new Tab("Application", BuildUrl(this.ApplicationId), !Global),
                            new Tab("Global (Shared)", BuildUrl(this.ApplicationId, global: true), Global)
                        )
                        {
                            // Hidden when the page's own application id is global, because then
                            // both tabs resolve to the global scope.
                            Visible = !this.ApplicationId.IsGlobal
                        },
                        new TitledContainer(
                            new TitledContainerHeading("Text Templates", new ActionButtonContainer(
                                new ModalHyperLink(CreateTextTemplatePage.BuildUrl(appIdInContext), "create")
                                {
                                    Visible = canManageScripts
                                })
                            ),
                            dataTable),
                        new ActionButtonContainer(
                            new Privobex.Web.Controls.ButtonLinks.OpenModalButtonLink(CreateTextTemplatePage.BuildUrl(appIdInContext), "Create Text Template") 
                            {
                                Visible = canManageScripts
                            })
                    )
                );
            }
        }

        /// <summary>
        /// Parses the id string, then checks Scripts_ManageScripts scoped to the item's application
        /// on the server, whatever the button's visibility was. Items of any other type pass the
        /// check but are not deleted, so only text templates are ever removed through this method.
        /// </summary>
        [AjaxMethod]
        private static void DeleteScript(
            string itemIdString /* I don't know why, but the RaftItemId wasn't getting deserialized correctly */ 
        )
        {
            var itemId = RaftItemId.Parse(itemIdString);
            UserContext.Current.ValidatePrivileges(new ScopedTask(BuildMasterSecuredTask.Scripts_ManageScripts, itemId.ApplicationId));
            if (itemId.ItemType == RaftItemType.TextTemplate)
            {
                RaftItems.DeleteItem(itemId);
            }
        }
    }
}
