/*
 * Lists the raw items of a raft, or of an application's raft when ApplicationId is given, with
 * optional filters for item type and count. Each row links to the item's edit page and to its
 * version list. Dropdowns for raft, application, count and type sit in a SimpleFilter that reloads
 * the page with those query arguments. The application list only offers applications where the
 * current user may view rafts.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;

[PageTitle("View Raw Raft Items"), CanonicalUrl("/rafts/items")]
[SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
internal sealed class ListRaftItemsPage : BuildMasterSimplePage
{
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; } = RaftId.DefaultRaftId;
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public RaftItemType? Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ApplicationId { get; set; }

    public static string BuildUrl(RaftId? raftId = null, ApplicationId applicationId = default) => HttpArgumentProvider.BuildUrl<ListRaftItemsPage>(Arg("RaftId", raftId ?? RaftId.DefaultRaftId), Arg("ApplicationId", (int?)applicationId));

    protected override async Task CreateChildControlsAsync()
    {
        // With an ApplicationId, the application raft is opened and RaftId only feeds the item ids
        // built for links.
        using var raft = this.ApplicationId is int appId ? Factory.CreateApplicationRaft((ApplicationId)(int?)appId) : Factory.CreateRaft(this.RaftId);
        var raftItems = this.Type is not null ? raft.GetRaftItemsAsync(this.Type.Value) : raft.GetRaftItemsAsync();

        if (this.Count is not null)
            raftItems = raftItems.Take(this.Count.Value);

        var tblRaftItems = new StyledTable(new StyledTableHeaderRow("Name", "Type", "Version", "Size", "Last Modified"));

        foreach (var item in await raftItems.ToListAsync())
        {
            tblRaftItems.Rows.Add(new StyledTableRow(
                new A(EditRaftItemPage.BuildUrl(RaftItemId.FromRaftItem(item, this.RaftId, (ApplicationId)this.ApplicationId)), item.ItemName),
                item.ItemType,
                new A(ListRaftItemVersionsPage.BuildUrl(RaftItemId.FromRaftItem(item, this.RaftId, (ApplicationId)(int?)(this.ApplicationId ?? 0)), true), item.ItemVersion),
                (Math.Ceiling((item.ItemSize ?? 0) / 1024d)).ToString() + "k",
                WUtil.FormatFriendlyUserActionTime(item.ModifiedByUser, item.LastWriteTime.UtcDateTime)
            ));
        }

        // Rows includes the header row, so a count of 1 means no items matched, and the
        // placeholder spans all five columns.
        if (tblRaftItems.Rows.Count == 1)
        {
            tblRaftItems.Rows.Add(
                new StyledTableRow(
                    new StyledTableCell("No items with the selected filters.") { ColumnSpan = 5 }
                )
            );
        }

        var ddlCount = new Select(
            from n in new[] { 50, 100, 250, 500, 1000 }
            select new Option(n.ToString()),
            new Option("all", "")
        );

        // Type options are the enum member names, which bind back to Type; "any" has an empty
        // value that clears the filter.
        var ddlType = new Select(
            new Option("any", ""),
            from s in Enum.GetNames(typeof(RaftItemType))
            select new Option(s)
        );

        // The global option has an empty value, which leaves ApplicationId null. Applications are
        // grouped by application group and sorted by group and then name.
        var ddlApplication = new Select(
            new Option("(global)", ""),
            from a in ApplicationCache.GetApplications(false)
            where this.User.CanPerformTask(BuildMasterSecuredTask.Rafts_ViewRafts, applicationId: a.Application_Id)
            orderby a.ApplicationGroup_Name, a.Application_Name
            select new Option(a.Application_Name, a.Application_Id.ToString()) { OptGroup = a.ApplicationGroup_Name }
        );

        var ddlRaft = new Select(
            from r in await DB.Rafts_GetRaftsAsync()
            select new Option(r.Raft_Name, r.Raft_Id.ToString())
        );

        // The keys match the query argument names, so each selection maps back onto the property
        // of the same name on reload.
        var ctlFilter = new SimpleFilter(tblRaftItems)
        {
            { "RaftId", ddlRaft },
            { "ApplicationId", ddlApplication },
            { "Count", ddlCount },
            { "Type", ddlType }
        };

        this.HeadContent.Add(ctlFilter);
        this.MainContent.Add(
            new BreadcrumbBanner(
                new BannerSection("Raft:", ddlRaft),
                new BannerSection("Application:", ddlApplication),
                new BannerSection("Count:", ddlCount),
                new BannerSection("Item type:", ddlType)
            ) { { "Administration", AdministrationOverviewPage.BuildUrl() }, { "Rafts", ListRaftsPage.BuildUrl() }, "Items" },
            new ContentContainer(new BorderBox(tblRaftItems))
        );
    }
}
