/*
 * Renders a diagnostic page for one raft item, with its details, up to ten of its versions and its
 * raw text in an editable box. The raft, item type, name and ids come from the RaftItemPage base,
 * and the first returned version supplies the text and details. Post-back buttons either delete
 * the whole item or save the box's text without validation, then redirect to the raft's item list.
 * Single versions are deleted through an Ajax call to DeleteVersion, after which the page
 * refreshes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;

[CanonicalUrl("/rafts/items/edit")]
[PageTitle("Edit Raw Raft Item")]
[SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
internal sealed class EditRaftItemPage : RaftItemPage
{
    public static string BuildUrl(RaftItemId raftItemId)
    {
        return HttpArgumentProvider.BuildUrl<EditRaftItemPage>(
            Arg(nameof(RaftItemId), raftItemId)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        using var raft = await this.CreateRaftAsync();
        // Only the first ten returned versions are fetched, so the Recent Versions table lists at
        // most ten; First below needs at least one version and throws if the list is empty.
        var versions = await raft.GetRaftItemVersionsAsync(this.ItemType, this.ItemName).Take(10).ToListAsync();
        var item = versions.First();

        var txtContents = new AhTextArea
        {
            Value = item.ReadAllText()
        };
        txtContents.Attributes["style"] = "width:100%; height:500px";

        var breadcrumb = new BreadcrumbBanner();
        breadcrumb.Add("Administration", AdministrationOverviewPage.BuildUrl());
        // The Rafts crumb has no target page, so it links to "#".
        breadcrumb.Add("Rafts", "#");
        breadcrumb.Add("Items", ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId));
        breadcrumb.Add($"{item.ItemName} {item.ItemType}");

        this.MainContent.Add(
            breadcrumb,

            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Warning,
                    new H2("Caution: Diagnostic Purposes"),
                    new P("This page allows you to directly edit the raw contents of a raft item, or permanently delete it. You should use the item-specific pages ", "whenever possible: the content you save will not be validated, so it may break things unexpectedly.")
                ),
                new TwoColumnContainer(
                    new TitledContainer("Item Details", new StyledTable(
                        new StyledTableRow("Raft:", raft.RaftName),
                        new StyledTableRow("Application:", this.ApplicationId.Name ?? "(global)"),
                        new StyledTableRow("Type:", item.ItemType),
                        new StyledTableRow("Name:", item.ItemName),
                        new StyledTableRow("Last modified:", WUtil.FormatFriendlyUserActionTime(item.ModifiedByUser, item.LastWriteTime.UtcDateTime))
                    )),
                    new TitledContainer(
                        "Recent Versions",
                        new StyledTable(
                            (from ver in versions
                            select new StyledTableRow(
                                new PopupHyperlink(ViewRaftItemPage.BuildUrl(this.RaftItemId, ver.ItemVersion), "#" + ver.ItemVersion),
                                WUtil.FormatFriendlyUserActionTime(ver.ModifiedByUser, ver.LastWriteTime.UtcDateTime),
                                new SmallDeleteActionButton(ActionHandlerDirective.Create(new Action<int?, string>(DeleteVersion), (ver as Privobex.BuildMaster.Extensibility.RaftRepositories.DatabaseRaftItem2)?.RaftItemId, ver.ItemVersion)) 
                                { 
                                    // The per-version delete appears only for database rafts with
                                    // more than one listed version, so a lone version gets no
                                    // delete button; the cast to DatabaseRaftItem2 supplies the
                                    // item id that DeleteVersion receives.
                                    ConfirmationMessage = "Are you sure you want to delete the specific version?",
                                    Visible = versions.Count > 1 && raft is DatabaseRaftRepository2,
                                    RefreshOnClose = true
                                }
                            )).ToList()
                        )
                    )
                ),
                new TitledContainer(
                    "Raw Content",
                    txtContents,
                    new ActionButtonContainer(
                        new PostBackButtonLink("Delete Raft Item", () => 
                        {
                            // Deletes the item by RaftItemId, not just one version, then sends the
                            // browser back to the item list for the same raft and application.
                            Privobex.BuildMaster.Rafts.RaftItems.DeleteItem(this.RaftItemId);
                            this.Context.Response.Redirect(ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId));
                        }),
                        new PostBackButtonLink("Save Raw Contents", () => 
                        {
                            // The textarea's text is written as the item's contents exactly as
                            // entered, with no check against the item type.
                            Privobex.BuildMaster.Rafts.RaftItems.WriteItem(this.RaftItemId, txtContents.Value);
                            this.Context.Response.Redirect(ListRaftItemsPage.BuildUrl(this.RaftId, this.ApplicationId));
                        }))
                )
            )
        );
    }

    /// <summary>
    /// Invoked from the browser through the action handler built for each version row; the version
    /// arrives as a string and is parsed to an int, so a non-numeric value makes int.Parse throw.
    /// </summary>
    [AjaxMethod]
    private static void DeleteVersion(int? raftItemId, string version)
    {
        Data.DB.Rafts_DeleteRaftItemVersion(raftItemId, int.Parse(version));
    }
}
