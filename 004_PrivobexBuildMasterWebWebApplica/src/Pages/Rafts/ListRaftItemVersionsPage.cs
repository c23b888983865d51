/*
 * Shows the stored versions of one raft item in a table, optionally limited by the Count query
 * argument. Each row links to that version, and every row after the first links to a comparison
 * against the first listed version. A Count dropdown inside a SimpleFilter reloads the page with a
 * new limit. Access is checked per item type through IPrivilegesValidator, not through a page
 * attribute.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Artifacts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;

[PageTitle("View Raw Raft Items"), CanonicalUrl("/rafts/item/versions")]
internal sealed class ListRaftItemVersionsPage : RaftItemPage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public bool AdminView { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; }

    /// <summary>
    /// No Count is included, so links built here list all versions.
    /// </summary>
    public static string BuildUrl(RaftItemId raftItemId, bool? adminView = null) => HttpArgumentProvider.BuildUrl<ListRaftItemVersionsPage>(Arg("RaftItemId", raftItemId), Arg("AdminView", adminView));

    protected override async Task CreateChildControlsAsync()
    {
        using var raft = await this.CreateRaftAsync();
        var items = raft.GetRaftItemVersionsAsync(this.RaftItemId.ItemType, this.RaftItemId.ItemName);
        // Take is applied before materializing, so only that many versions are read.
        if (this.Count != null)
            items = items.Take(this.Count.Value);

        var itemList = await items.ToListAsync();
        var tblRaftItems = new StyledTable(new StyledTableHeaderRow("Version", "Size", "Last Modified", " "));

        for (int i = 0; i < itemList.Count; i++)
        {
            var row = itemList[i];
            tblRaftItems.Rows.Add(new StyledTableRow(
                new PopupHyperlink(ViewRaftItemPage.BuildUrl(this.RaftItemId, row.ItemVersion), "#" + row.ItemVersion),
                (Math.Ceiling((row.ItemSize ?? 0) / 1024d)).ToString() + "k",
                WUtil.FormatFriendlyUserActionTime(row.ModifiedByUser, row.LastWriteTime.UtcDateTime),
                new PopupHyperlink(CompareRaftItemVersionsPage.BuildUrl(this.RaftItemId, row.ItemVersion, itemList[0].ItemVersion), "compare with current")
                {
                    Visible = i > 0
                }
            ));
        }

        var ddlCount = new Select(
            from n in new int[] { 25, 50, 100 }
            select new Option(n.ToString()),
            new Option("all", "")
        );

        var ctlFilter = new SimpleFilter(tblRaftItems)
        {
            { "Count", ddlCount }
        };

        this.HeadContent.Add(ctlFilter);
        this.MainContent.Add(
            CreateBannerControl(this.ItemName + " Versions", this.AdminView, new BannerSection("Count:", ddlCount)),
            new ContentContainer(tblRaftItems)
        );
    }

    /// <summary>
    /// Artifact items require Rafts_ManageRafts, while every other item type requires Rafts_ViewRafts.
    /// Either check is scoped to the item's application when one is set.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
        var privileges = this.RaftItemId.ItemType == RaftItemType.Artifacts
            ? BuildMasterSecuredTask.Rafts_ManageRafts
            : BuildMasterSecuredTask.Rafts_ViewRafts;

        // Only the application scope is supplied; the other scope arguments are left null.
        WebUserContext.ValidatePrivileges(
            privileges,
            null,
            (int?)this.ApplicationId,
            null,
            null
        );
    }
}
