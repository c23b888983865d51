/*
 * Lists every setup template sorted by name, with active ones shown by default and inactive ones
 * shown struck through when ShowInactive is true. Each name opens the edit modal, and each row has
 * a delete button that calls the Ajax method and refreshes when closed. The create button opens
 * the edit modal with no arguments and updates the table when the modal closes.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.SetupTemplates
{
    [CanonicalUrl("/administration/setup-templates")]
    [PageTitle("Setup Templates")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class SetupTemplatesOverviewPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Only an explicit true shows inactive templates, so null and false behave the same.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool? ShowInactive { get; private set; }

        protected override void CreateChildControls()
        {
            // The list is built once so the row filter and both Any checks use the same data.
            // TryCreate may return null, and the display name then falls back to the stored name.
            var templates = (from t in DB.SetupTemplates_GetSetupTemplates()
                             orderby t.SetupTemplate_Name
                             select new { Data = t, SetupTemplate = SetupTemplate.TryCreate(t) }).ToList();

            // The inactive filter is applied per row here, while the full list still decides the
            // empty message and the Show Inactive button.
            var table = new StyledTable(
                new StyledTableHeaderRow("Name", "Display Name", new StyledTableHeaderCell(" ") { Style = "width: 130px;" }),
                from st in templates
                where this.ShowInactive == true || st.Data.Active_Indicator
                select new StyledTableRow(
                    new ModalHyperLink(EditSetupTemplatePage.BuildUrl(st.Data.SetupTemplate_Id), st.Data.SetupTemplate_Name) { Style = st.Data.Active_Indicator ? "" : "text-decoration: line-through;" },
                    st.SetupTemplate?.Title ?? st.Data.SetupTemplate_Name,
                    new ActionButtonContainer(
                        new SmallDeleteActionButton(ActionHandlerDirective.Create<int>(DeleteSetupTemplate, st.Data.SetupTemplate_Id))
                        {
                            ConfirmationMessage = "Are you sure you want to delete this setup template? This cannot be undone.",
                            RefreshOnClose = true
                        }
                    )
                ),
                new StyledTableRow(
                    new StyledTableCell("There are no setup templates configured in the system.") { ColumnSpan = 4 }
                )
                {
                    // The empty row depends on the unfiltered list. When every template is
                    // inactive and hidden, this row stays hidden and the Show Inactive button is
                    // the only cue.
                    Visible = !templates.Any()
                }
            );

            // Show Inactive appears only while inactive templates are hidden and at least one
            // exists, while Hide Inactive appears only when they are shown.
            this.MainContent.Add(
                new SimpleAdministrationBanner(this.Title),
                new ContentContainer(
                    InfoBox.Info(
                        "Setup Templates provide a quick overview of important settings in an application and gives insight into ",
                        "whether it's properly configured. See our ", PrivobexDocsLink.SetupTemplates("Setup Templates Documentation"), " to learn more. ",
                        "You can configure the Setup Template on the Advanced Settings page in each application."
                    ),
                    table,
                    new ActionButtonContainer(
                        new ButtonLink
                        {
                            InnerText = "Show Inactive",
                            Class = "button",
                            Visible = this.ShowInactive != true && templates.Any(st => !st.Data.Active_Indicator),
                            Href = BuildUrl(true)
                        },
                        new ButtonLink
                        {
                            InnerText = "Hide Inactive",
                            Class = "button",
                            Visible = this.ShowInactive == true,
                            Href = BuildUrl(false)
                        },
                        new OpenModalButtonLink(EditSetupTemplatePage.BuildUrl(), "Create Setup Template") { UpdateOnClose = table }
                    )
                ) 
            );
        }

        /// <summary>
        /// The argument name matches the ShowInactive property so the value binds back on load.
        /// </summary>
        public static string BuildUrl(bool? ShowInactive = null)
        {
            return HttpArgumentProvider.BuildUrl<SetupTemplatesOverviewPage>(
                Arg("ShowInactive", ShowInactive)
            );
        }

        /// <summary>
        /// This is invoked from the row's delete button through its action directive with the
        /// template id. After the confirmation, the page refreshes when the dialog closes.
        /// </summary>
        [AjaxMethod]
        private static void DeleteSetupTemplate(int id)
        {
            DB.SetupTemplates_DeleteSetupTemplate(id);
        }
    }
}
