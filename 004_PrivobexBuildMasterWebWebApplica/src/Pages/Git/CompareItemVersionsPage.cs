/*
 * Shows a popup window that compares two versions of one file from a Git connection's local
 * repository. BuildUrl puts the application, connection name, both blob IDs and the file name into
 * the query string. CreateChildControlsAsync reads them back to reopen the connection and load
 * both blobs as text. The old blob is passed first and the new one second to a Monaco diff editor
 * inside a modal with a close button.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Extensibility.Git;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Git;

/// <summary>
/// Same secured task as the commit page that links here.
/// </summary>
[PageTitle("Compare File")]
[CanonicalUrl("/git/item/compare")]
[Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Connections_ViewConnections)]
internal sealed class CompareItemVersionsPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// ApplicationId and ConnectionName together are how the connection is found again when the
    /// page renders.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }
    [QueryStringArgument]
    public string ConnectionName { get; set; }
    [QueryStringArgument]
    public string? ObjectId { get; set; }
    [QueryStringArgument]
    public string OldObjectId { get; set; }
    [QueryStringArgument]
    public string FileName { get; set; }

    /// <summary>
    /// Uses the popup window layout, because the commit page opens this through a popup link.
    /// </summary>
    protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

    /// <summary>
    /// The application ID comes from the connection's own resource info, not from the caller.
    /// </summary>
    public static string BuildUrl(GitConnection connection, string? objectId, string oldObjectId, string fileName) =>
        BuildUrlBase<CompareItemVersionsPage>(
            Arg("ApplicationId", (ApplicationId)connection.ResourceInfo.Application_Id),
            Arg("ConnectionName", connection.ConnectionName),
            Arg("ObjectId", objectId),
            Arg("OldObjectId", oldObjectId),
            Arg("FileName", fileName)
        );

    /// <summary>
    /// The file name appears in the title and is given to the diff editor. Both blobs are read from
    /// the same repository before the modal is built.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        this.Title = "Compare " + this.FileName + " Versions";
        var connection = GitConnection.FromSecureResourceName(this.ApplicationId, this.ConnectionName);
        using var repo = await connection.GetLocalRepositoryAsync();
        var diffEditor = new MonacoDiffEditor(repo.ReadBlobAsString(this.OldObjectId), repo.ReadBlobAsString(this.ObjectId)) { DarkMode = this.IsDarkModeEnabled, FileName = this.FileName };
        var modal = new FlexPopupEditor(new Div(diffEditor) { Class = "flex-content" }, new FlexActionButtonContainer(new CloseModalButtonLink())) { ID = "compare-raft-items-modal" };
        this.MainContent.Add(modal);
    }

    /// <summary>
    /// Adds the page stylesheet, plus the dark-mode sheet only when dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/git/compareitemversionspage.cs.css"));
        if (this.IsDarkModeEnabled)
            this.IncludeClientResource(new StylesheetResource("/pages/git/compareitemversionspage.cs.darkmode.css"));
    }
}
