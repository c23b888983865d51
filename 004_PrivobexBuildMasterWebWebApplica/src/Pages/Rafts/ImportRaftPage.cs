/*
 * Imports an uploaded zip archive as a new raft. The page shows a name field and a file upload,
 * and the Import button runs importAsync. That handler writes the upload to a temporary file,
 * opens it as a zip raft repository and creates the raft record. CopyRaftAsync then copies the
 * items and project-scoped rafts into the new raft and commits. If a failure happens after the
 * record exists, the record is deleted and the error rethrown, and the temporary file is removed
 * in every case.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.RaftRepositories;
using Privobex.IO;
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
/// Modal page for importing a zip archive as a new raft; requires the Rafts_ManageRafts task.
/// </summary>
[ModalPage, PageTitle("Import Raft"), CanonicalUrl("/rafts/import")]
[SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
internal sealed class ImportRaftPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ImportRaftPage>();

    protected override void CreateChildControls()
    {
        var ctlUpload = new AhFileUpload();

        var txtRaftName = new AhTextInput
        {
            Required = true,
            Pattern = @"[A-Za-z][-_A-Za-z0-9]{0,49}",
            ServerValidate = val =>
            {
                // The duplicate-name check runs before the common name rules, so a taken name
                // reports this message first.
                if (DB.Rafts_GetRaft(null, (string)val) is not null)
                    return new ValidationResults(false, "Another raft with that name exists.");

                return CommonNameValidator.Raft(val);
            }
        };

        async Task importAsync()
        {
            // Stays 0 until the raft record is created, so the catch filter skips cleanup for
            // failures while saving the upload or opening the zip.
            var raftId = 0;
            var raftTempFileName = Path.GetTempFileName();
            try
            {
                using (var tempZipStream = File.Create(raftTempFileName))
                {
                    // The upload is saved to disk because the zip repository is opened by file
                    // name.
                    await ctlUpload.UploadedFile.CopyToAsync(tempZipStream);
                }

                using (var zipRaft = new ZipRaftRepository2 { FileName = raftTempFileName })
                {
                    // Setting raftId here enables the cleanup in the catch filter for every later
                    // failure.
                    raftId = DB.Rafts_CreateOrUpdateRaft((string)txtRaftName.Value).Value;

                    using (var targetRaft = await Factory.CreateRaftAsync(new RaftId(raftId)))
                    {
                        await CopyRaftAsync(zipRaft, targetRaft, this.Context.CancellationToken);
                        // The modal closes only after the copy and commit have finished.
                        this.CloseModalWindow(true);
                    }
                }
            }
            catch when (raftId != 0)
            {
                try
                {
                    // Errors from the delete are swallowed so the original exception is the one
                    // rethrown.
                    DB.Rafts_DeleteRaft(raftId);
                }
                catch { }

                throw;
            }
            finally
            {
                try
                {
                    // A failed temp-file delete is ignored so it cannot replace the import's
                    // result or exception.
                    FileEx.Delete(raftTempFileName);
                }
                catch { }
            }
        }

        this.MainContent.Add(
            new SlimFormField("Raft name:", txtRaftName),
            new SlimFormField("Archived raft:", ctlUpload),
            new ActionButtonContainer(
                new PostBackButtonLink("Import", importAsync),
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Copies the top-level items first, then recurses into each project's scoped repositories, so
    /// each project raft is committed before the outer target commits at the end.
    /// </summary>
    private static async Task CopyRaftAsync(RaftRepository2 source, RaftRepository2 target, CancellationToken cancellationToken)
    {
        await foreach (var item in source.GetRaftItemsAsync(cancellationToken))
        {
            using (var sourceStream = item.OpenRead())
            {
                // The source's write time and user are passed along so each copied item keeps its
                // recorded metadata.
                await target.WriteRaftItemAsync(item.ItemType, item.ItemName, sourceStream, item.LastWriteTime, item.ModifiedByUser, cancellationToken: cancellationToken);
            }
        }

        await foreach (var project in source.GetProjectsAsync(false, cancellationToken))
        {
            using (var sourceProjectRaft = await source.GetProjectScopedRaftRepositoryAsync(project, cancellationToken))
            using (var targetProjectRaft = await target.GetProjectScopedRaftRepositoryAsync(project, cancellationToken))
            {
                await CopyRaftAsync(sourceProjectRaft, targetProjectRaft, cancellationToken);
            }
        }

        await target.CommitAsync(WebUserContext.UserInfo, cancellationToken);
    }
}
