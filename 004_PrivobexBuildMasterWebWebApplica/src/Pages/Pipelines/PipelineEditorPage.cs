/*
 * Provides the shared base for the pipeline editor pages, which edit a pipeline through a working
 * copy kept as JSON in the temporary-file store, separate from the saved raft version. The raft
 * load, the working copy and the manage permission are each computed lazily once per page
 * instance. The working copy is read from the temporary file when one exists and from the raft
 * otherwise. Saving writes it back as JSON, and the AJAX delete method throws the working copy
 * away so the raft version shows again.
 */
#nullable enable
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

[AllowGlobalAccess]
internal abstract class PipelineEditorPage : BuildMasterSimplePage, ISecuredByApplication, IApplicationHandler
{
    /// <summary>
    /// Held in Lazy so nothing reads PipelineId in the constructor; it is read only when a value is
    /// first used.
    /// </summary>
    private readonly Lazy<PipelineLoadResults> pipelineInfo;
    private readonly Lazy<Pipeline?> workingPipeline;
    private readonly Lazy<bool> canManage;

    public PipelineEditorPage()
    {
        this.pipelineInfo = new Lazy<PipelineLoadResults>(() => Pipeline.LoadFromRaft(this.PipelineId));
        // Any failure to build the working copy is turned into null here rather than thrown.
        this.workingPipeline = new Lazy<Pipeline?>(this.TryGetWorkingPipeline);
        this.canManage = new Lazy<bool>(() => this.User.CanPerformTask(BuildMasterSecuredTask.Pipelines_ManagePipeline, applicationId: this.PipelineId.ApplicationId));
    }

    public bool CanManage => this.canManage.Value;

    [RaftItemIdQueryStringArgument(ItemType = RaftItemType.Pipeline)]
    public RaftItemId PipelineId { get; set; }

    public ApplicationId ApplicationId { get; set; }

    ApplicationId ISecuredByApplication.ApplicationId => this.PipelineId.ApplicationId;

    protected Pipeline? WorkingPipeline => this.workingPipeline.Value;
    protected PipelineLoadResults RaftPipelineInfo => this.pipelineInfo.Value;

    /// <summary>
    /// Compares serialized JSON rather than objects; when both sides are null the strings match and
    /// this reports no change.
    /// </summary>
    protected bool WorkingPipelineChanged => !string.Equals(this.WorkingPipeline?.ToJson(), this.RaftPipelineInfo.Pipeline?.ToJson());

    protected static BuildMasterBanner CreatePageBanner(ApplicationId applicationId, string pageTitle)
    {
        return new BuildMasterBanner(applicationId, pageTitle)
        {
            { "Settings", ApplicationAllSettingsPage.BuildUrl(applicationId) },
            { "Pipelines", ListPipelinesPage.BuildUrl(applicationId) }
        };
    }

    protected Pipeline GetWorkingPipeline()
    {
        // Scans every temporary file for the name built from this pipeline's id; with no match the
        // cached raft version is returned.
        var savedPipeline = DB.TemporaryFiles_GetFiles()
            .FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.PipelineId));
        if (savedPipeline == null)
            return this.RaftPipelineInfo.Pipeline;

        return Pipeline.CreateFromJson(this.PipelineId, PrivobexLib.UTF8Encoding.GetString(savedPipeline.Content_Bytes));
    }
    /// <summary>
    /// Static variant for callers without a page instance; it loads the raft version fresh instead
    /// of using the cached one.
    /// </summary>
    protected static Pipeline GetWorkingPipeline(RaftItemId pipelineId)
    {
        var savedPipeline = DB.TemporaryFiles_GetFiles()
            .FirstOrDefault(t => t.File_Name == GetWorkingFilePath(pipelineId));
        if (savedPipeline == null)
            return Pipeline.LoadFromRaft(pipelineId).Pipeline;

        return Pipeline.CreateFromJson(pipelineId, PrivobexLib.UTF8Encoding.GetString(savedPipeline.Content_Bytes));
    }
    protected Pipeline? TryGetWorkingPipeline()
    {
        // A malformed saved file, or any other exception, yields null.
        try { return this.GetWorkingPipeline(); } catch { return null; }
    }

    protected void SaveWorkingPipelineAndClose()
    {
        if (this.WorkingPipeline == null)
            throw new InvalidOperationException("Pipeline not loaded");

        SaveWorkingPipeline(this.PipelineId, this.WorkingPipeline);
        this.CloseModalOptions = new() { TriggerRefresh = false };
    }
    public static void SaveWorkingPipeline(RaftItemId pipelineId, Pipeline pipeline)
    {
        DB.TemporaryFiles_WriteFile(GetWorkingFilePath(pipelineId), PrivobexLib.UTF8Encoding.GetBytes(pipeline.ToJson()));
    }
    public static string GetWorkingFilePath(RaftItemId pipelineId)
    {
        // Each run of characters invalid in file names becomes an underscore boundary; for example
        // "build/deploy" becomes "build_deploy".
        var cleanPipelineName = string.Join("_", pipelineId.ItemName.Split(Path.GetInvalidFileNameChars()));

        // Produces a path under "PipelineEditor" named raft id, application id and cleaned name
        // joined by dots, ending in ".json".
        return Path.Combine("PipelineEditor", $"{pipelineId.RaftId.Id}.{pipelineId.ApplicationId.Id}.{cleanPipelineName}.json");
    }

    /// <summary>
    /// The id string is parsed back with RaftItemId.Parse, so callers must pass the RaftItemId's
    /// string form.
    /// </summary>
    [Privobex.Web.Handlers.AjaxMethod]
    protected static void DeleteWorkingFile(string id)
    {
        DB.TemporaryFiles_DeleteFile(GetWorkingFilePath(RaftItemId.Parse(id)));
    }
}
