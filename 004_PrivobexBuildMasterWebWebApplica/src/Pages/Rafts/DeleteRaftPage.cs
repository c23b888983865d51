/*
 * Shows a confirmation dialog for deleting the raft given by the RaftId query argument, and
 * deletes it on post-back. The raft is loaded only to choose which warnings to show. The delete
 * itself goes through the database by id, and then the modal closes. If the raft cannot be loaded,
 * the dialog closes without showing anything.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;

/// <summary>
/// Modal confirmation page for deleting one raft; requires the Rafts_ManageRafts task.
/// </summary>
[CanonicalUrl("/administration/rafts/delete")]
[PageTitle("Delete Raft")]
[ModalPage(MinimumHeight = 350)]
[SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
internal sealed class DeleteRaftPage : BuildMasterSimplePage
{
    [IdQueryStringArgument]
    public RaftId RaftId { get; set; }

    /// <summary>
    /// Builds this page's URL with the raft id as a query argument, which the IdQueryStringArgument
    /// property reads back.
    /// </summary>
    public static string BuildUrl(RaftId raftId)
    {
        return HttpArgumentProvider.BuildUrl<DeleteRaftPage>(
            Arg(nameof(RaftId), raftId)
        );
    }

    protected override async Task CreateChildControlsAsync()
    {
        // The loaded repository is disposed when this method returns; the Delete handler below
        // uses only RaftId, so it does not need this object to stay open.
        using var raft = await Factory.CreateRaftAsync(RaftId);
        if (raft is null)
        {
            this.CloseModalWindow();
            return;
        }

        // Every notice is added but shown only when its condition holds: the default-raft note on
        // a case-insensitive name match ("default" also counts), the database warning for database
        // rafts, and the disk warning with the repository path for directory rafts.
        MainContent.Add(
            InfoBox.Info(
                new P(new B("Are you sure you want to delete this raft?")),
                new P("Deleting the ", new B(raft.RaftName), " raft cannot be undone, and may cause errors in your jobs or plans."),
                new P("Because is the ", new I("Default"), " raft, all operations and jobs that don't explicitly reference a raft will need to.") { Visible = RaftRepository2.DefaultName.Equals(raft.RaftName, System.StringComparison.OrdinalIgnoreCase) }
            ),
            new InfoBox("Because this raft is stored in BuildMaster's database, the contents will also be permanently deleted.") { BoxType = InfoBoxType.Warning, Visible = raft is DatabaseRaftRepository2 },
            new InfoBox("Deleting the raft will not remove the raft's contents from disk: ", (raft as Privobex.Extensions.RaftRepositories.DirectoryRaftRepository2)?.RepositoryPath ?? "") { BoxType = InfoBoxType.Warning, Visible = raft is Privobex.Extensions.RaftRepositories.DirectoryRaftRepository2 },
            new ActionButtonContainer(new PostBackButtonLink("Delete Raft", () => { Data.DB.Rafts_DeleteRaft(RaftId); this.CloseModalWindow(); }), new CloseModalButtonLink { InnerText = "Cancel" })
        );
    }
}
