/*
 * Shows a modal page with the state of one Git repository connection, found by the secure resource
 * id in the query string. It loads the resource and returns 404 if it is missing, checks the
 * user's privilege for that resource's application, then builds a GitConnection. Next it picks one
 * panel from the repository's local-sync setting and cached connection status: a warning for
 * remote-only or never-synced repositories, an error for remote or local failures, or a details
 * table read from the opened local repository. Every path ends with the same button row: Delete, a
 * sync or clone button, and Close. The sync label is set by the status branches, so they must run
 * before that row is built.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.Git;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Connections.Git;

[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
[ModalPage]
[PageTitle("Git Repository Details")]
[CanonicalUrl("/connections/git/repository")]
internal sealed class GitRepositoryDetailsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument]
    public int SecureResourcelId { get; set; }

    /// <summary>
    /// Builds this page's URL with the id as its query string argument; the Delete Local Cache
    /// handler below uses it to reload the page.
    /// </summary>
    public static string BuildUrl(int secureResourcelId) => BuildUrlBase<GitRepositoryDetailsPage>(Arg(nameof(SecureResourcelId), secureResourcelId));

    protected override async Task CreateChildControlsAsync()
    {
        var resource = DB.SecureResources_GetSecureResource(this.SecureResourcelId)
            ?? throw new HttpException(404, "Secure resource not found.");

        // The privilege check is made here, with the resource's application id, because the
        // explicit ValidatePrivileges at the end of the class does nothing.
        WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: resource.Application_Id);

        // Default label; the remote-only and not-yet-synced branches change it to "Clone
        // Repository" before the button row at the end reads it.
        string syncRepositoryText = "Resync Repository";

        var connection = GitConnection.FromSecureResourceId(this.SecureResourcelId);
        // SyncLocal is tested before the cached status, so a remote-only repository gets only this
        // warning whatever its status says.
        if (!connection.Repository.SyncLocal)
        {
            this.MainContent.Add(InfoBox.Warning(
                new H2("Remote-only Repository"),
                new P($"This repository ({resource.SecureResource_Name}) was not cloned to the BuildMaster server, which will limit functionality in the user interface."),
                new P("Use the Clone Repository button below to synchronize this repository with BuildMaster.")
            ));

            syncRepositoryText = "Clone Repository";
        }
        else if (connection.AhCache.ConnectionStatus == GitConnectionStatus.Unknown)
        {
            this.MainContent.Add(InfoBox.Warning(
                new H2("Repository Not Yet Synced"),
                new P($"This repository ({resource.SecureResource_Name}) has not been synced to the BuildMaster server yet."),
                new P("Use the Clone Repository button below to synchronize this repository with BuildMaster.")
            ));

            syncRepositoryText = "Clone Repository";
        }
        else if (connection.AhCache.ConnectionStatus == GitConnectionStatus.RemoteError)
        {
            // When Service is null the message names "<<unknown>>"; the time shown is the last
            // cache time, not the time of the failure.
            this.MainContent.Add(InfoBox.Error(
                new H2("Unable to Sync Remote Repository"),
                new P($"{connection.Service?.ServiceName ?? "<<unknown>>"} reported the following error on {WUtil.FormatUtcDateTime(connection.AhCache.LastCached)}: {connection.AhCache.ConnectionMessage}"),
                new P("Errors generally occur due to account permissions or a missing repository on the server.")
            ));
        }
        else if (connection.AhCache.ConnectionStatus == GitConnectionStatus.LocalError)
        {
            this.MainContent.Add(InfoBox.Error(
                new H2("Unable to Access to Local Repository"),
                new P($"An unexpected error occurred on {WUtil.FormatUtcDateTime(connection.AhCache.LastCached)}, after attempting to clone or fetch: {connection.AhCache.ConnectionMessage}"),
                new P("This may mean that the local repository is corrupt, and you may need to delete the repository and recreate it.")
            ));
        }
        else
        {
            // Typed as object so the table row can take either an italic "anonymous" control, the
            // plain display name, or the name with an edit link.
            object account;
            if (connection.CredentialInfo == null)
            {
                account = new I("anonymous");
            }
            else
            {
                account = connection.CredentialDisplayName;
                // The edit link is added only when the user may manage credentials for the
                // connection's application.
                if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Credentials_ManageCredentials, applicationId: connection.ResourceInfo.Application_Id))
                {
                    // The link target depends on whether the credential XML deserializes as
                    // GitServiceCredentials: if it does, the Git credentials editor is used,
                    // otherwise the generic secure credentials editor.
                    account = new SimplePageControl(
                        connection.CredentialDisplayName,
                        " [",
                        new A(Serialization.Persistence.TryDeserializeFromPersistedObjectXml<GitServiceCredentials>(connection.CredentialInfo.Configuration_Xml, out _, true)
                            ? EditGitCredentialsPage.BuildUrl(connection.CredentialInfo.Credential_Id)
                            : Pages.Credentials.EditSecureCredentialsPage.BuildUrl(connection.CredentialInfo.Credential_Id), "edit"),
                        "]"
                    );
                }
            }

            try
            {
                // The repository handle is disposed when the block ends; an exception from opening
                // it, listing branches or computing its size lands in the catch below.
                using (var repo = await connection.GetLocalRepositoryAsync())
                {
                    var branches = await connection.GetBranchesAsync().ToListAsync();

                    var repositoryDetailsTable = new AhTable();

                    // Namespace and repository rows appear only for service-backed repositories;
                    // other repositories start with the remote URL.
                    if (connection.Repository is GitServiceRepository gsr)
                    {
                        repositoryDetailsTable.AddRow(connection.Service.NamespaceDisplayName + ":", gsr.Namespace);
                        repositoryDetailsTable.AddRow(connection.Service.RepositoryDisplayName + ":", gsr.RepositoryName);
                    }

                    repositoryDetailsTable.AddRow("Remote URL:", connection.AhCache.RepositoryUrl);
                    repositoryDetailsTable.AddRow("Connect as:", account);
                    repositoryDetailsTable.AddRow("Local path:", repo.LocalPath);
                    repositoryDetailsTable.AddRow("Repository size:", AH.FormatSize(repo.ComputeSize()));
                    repositoryDetailsTable.AddRow("Last sync date:", WUtil.FormatUtcDateTime(connection.AhCache.LastCached));

                    // LastCached is nullable, so the difference is a nullable TimeSpan; when it is
                    // null the comparison is false and the success box is shown. For example, a
                    // repository cached 15 minutes ago gives 15 > 10 and the "may be outdated"
                    // box, while 5 minutes ago gives the success box.
                    AhControls.Add(this.MainContent, (DateTime.UtcNow - connection.AhCache.LastCached)?.TotalMinutes > 10
                        ? InfoBox.Info(
                            [
                                new H2("Repository May be Outdated"),
                                new P("BuildMaster will periodically synchronize active repositories, but this repository has not been recently synchronize. You can try to manually resync.")
                            ]
                        )
                        : InfoBox.Success(new H2("Repository Successfully Synced")),
                        repositoryDetailsTable
                    );
                }
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning and the page still renders, offering to
                // delete the local cache.
                Logger.Log(MessageLevel.Warning, ex.Message, "Git", ex.ToString(), ex);

                this.MainContent.Add(InfoBox.Error(
                    new H2("Unable to Access the Local Repository"),
                    new P("An error occurred attempting to access the local repository."),
                    new P("This may mean that the local repository is corrupt. Deleting the local repository and recreating it may resolve the problem."),
                    new ActionButtonContainer(
                        new PostBackButtonLink("Delete Local Cache", async () =>
                        {
                            // After the local copy is deleted, the redirect reloads this page so
                            // its panels are rebuilt from the new state.
                            await GitLocalRepo.DeleteAsync(connection.ResourceInfo);
                            this.Context.Response.Redirect(BuildUrl(connection.ResourceInfo.SecureResource_Id));
                        })
                        {
                            Color = ButtonColor.Red
                        }
                    )
                ));
            }
        }

        this.MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(DeleteGitRepositoryPage.BuildUrl(this.SecureResourcelId), "Delete")
                    {
                        Color = ButtonColor.Red
                    }
                ),
                new PostBackButtonLink(
                    syncRepositoryText,
                    async () =>
                    {
                        // A failed sync start does not throw here; the loop below reads the outcome
                        // from the local status.
                        await connection.BeginSyncAsync();

                        // Polls once a second for up to ten seconds; the request's cancellation
                        // token ends the wait if the request is aborted. If the repository is
                        // cached, the modal closes and the parent page refreshes; if there is an
                        // error, this page reloads.
                        for (int i = 0; i < 10; ++i)
                        {
                            await Task.Delay(1000, this.Context.CancellationToken);
                            var (status, error, cached) = connection.GetLocalRepositoryStatus();
                            if (cached)
                            {
                                this.CloseModalWindow(refreshParent: true);
                                return;
                            }
                            else if (error != null)
                            {
                                this.Context.Response.Redirect(this.Context.Request.RawUrl); // this triggers the UI to reload so we can show the error afterwards
                                return;
                            }
                        }

                        // Reached when ten polls saw neither a cached repository nor an error; the
                        // clone status page continues the wait.
                        this.Context.Response.Redirect(CloneGitRepositoryStatusPage.BuildUrl(connection.ResourceInfo.SecureResource_Id));
                    }
                ),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Left empty; the application-scoped check is made in CreateChildControlsAsync once the
    /// resource is loaded.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}
