/*
 * Lets an administrator reorder and re-parent environments. The page renders the current
 * environment tree into a Knockout script, with `ResequenceEnvironmentsPage.Init` as the entry
 * point. The client script writes the edited structure as JSON into a hidden form field. On "Save
 * Environments" the server reads that field as an ordered list of id/parentId pairs. It writes
 * each pair back with increasing sequence numbers inside one transaction, then redirects to the
 * environment list. Any exception is shown in an error box instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Environments;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using BTabs = Privobex.BuildMaster.Web.WebApplication.Controls.BreadcrumbBanner;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;

[CanonicalUrl("/administration/environments/resequence")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
[PageTitle("Environments")]
internal sealed class ResequenceEnvironmentsPage : BuildMasterSimplePage
{
    /// <summary>
    /// The same name is passed to the client script and read back from the posted form, so both
    /// sides must agree on it.
    /// </summary>
    private const string hiddenFieldId = "environment-tree-data";

    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<ResequenceEnvironmentsPage>();
    }

    protected override void CreateChildControls()
    {
        var ctlError = new InfoBox(new P("There was an error resequencing the environments:")) { Visible = false, BoxType = InfoBoxType.Error };

        var action = new PostBackButtonLink("Save Environments", (Action)(() =>
        {
            try
            {
                var structure = this.Deserialize();
                using (var context = new DB.Context())
                {
                    context.BeginTransaction();
                    // Sequence numbers follow the posted order and advance only for entries that
                    // have an id. For example, [{id:null},{id:5},{id:7,parentId:5}] gives 5 the
                    // value 1 and 7 the value 2.
                    var sequence = 1;
                    foreach (var env in structure)
                    {
                        if (env.id != null)
                        {
                            // Besides the id, only the parent and sequence are supplied; the first
                            // two arguments are passed as null.
                            context.Environments_CreateOrUpdateEnvironment(null, null, env.parentId, sequence++, env.id);
                        } 
                    }

                    // An exception before this point skips the commit and the redirect and goes to
                    // the catch block.
                    context.CommitTransaction();
                    Context.Response.Redirect(ListEnvironmentsPage.BuildUrl());
                }
            }
            catch (Exception ex)
            {
                // Each failure message is appended below the fixed error heading, and the hidden
                // box is then made visible.
                ctlError.Controls.Add(new P(ex.Message));
                ctlError.Visible = true;
            }
        }));

        var ctlBreadcrumbs = new BTabs
        {
            { "Administration", AdministrationOverviewPage.BuildUrl() },
            { "Environments", ListEnvironmentsPage.BuildUrl() },
            "Resequence Environments"
        };

        this.MainContent.Add(
            ctlBreadcrumbs,
            new ContentContainer(
                InfoBox.Info(new P("Resequencing or changing environment hierarchies may affect user permissions. Use caution when resequencing environments.")),
                ctlError,
                new KnockoutContainer(this)
                {
                    EntryPoint = "ResequenceEnvironmentsPage.Init",
                    InputArguments = new { root = new EnvironmentData(EnvironmentTree.Create().Root), hiddenFieldId },
                    AdditionalDependencies = { PrivobexLibWebCR.ah_kodragdrop }
                },
                new ActionButtonContainer(action)
            )
        );
    }

    private PostData[] Deserialize()
    {
        // Missing or empty data throws. The Save handler catches this and shows it in the error
        // box.
        var formValue = Context.Request.Form[hiddenFieldId];

        if (string.IsNullOrEmpty(formValue))
            throw new InvalidOperationException("No form data was POSTed for name: " + hiddenFieldId);

        return JsonConvert.DeserializeObject<PostData[]>(formValue);
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/infrastructure/environments/resequenceenvironmentspage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/infrastructure/environments/resequenceenvironmentspage.cs.js"));
    }

    /// <summary>
    /// Recursive view of a tree node passed to the client script, using lowercase property names as
    /// written.
    /// </summary>
    private sealed class EnvironmentData
    {
        public EnvironmentData(EnvironmentTreeNode node)
        {
            this.id = node.Environment?.Environment_Id;
            // Only the root node lacks an environment, so it gets a null id and the name "ROOT".
            this.name = node.Environment?.Environment_Name ?? "ROOT";
            // `Select` is lazy, so child nodes are built when the sequence is enumerated.
            this.children = node.Children.Select(c => new EnvironmentData(c));
        }

        public int? id { get; set; }
        public string? name { get; set; }
        public IEnumerable<EnvironmentData> children { get; set; }
    }

    /// <summary>
    /// One posted entry; entries with a null id are skipped when saving.
    /// </summary>
    private sealed class PostData
    {
        public int? id { get; set; }
        public int? parentId { get; set; }
    }
}
