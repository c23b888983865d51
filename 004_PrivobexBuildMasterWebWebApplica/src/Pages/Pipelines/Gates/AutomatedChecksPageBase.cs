/*
 * Base for gate pages that look up a pipeline stage by the StageName query argument in the working
 * pipeline and close the modal when it is not found. It then exposes that stage's gate automated
 * checks.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines.Gates;

internal abstract class AutomatedChecksPageBase : PipelineEditorPage
{
    [QueryStringArgument]
    public string StageName { get; set; }

    protected Lazy<PipelineStage> Stage => new(() =>
    {
        var stage = this.WorkingPipeline?.TryGetStage(this.StageName);
        if (stage == null)
        {
            this.CloseModalWindow(true); // the stage has been deleted, so go back to the previous page
            return null;
        }

        return stage;
    });

    protected Lazy<AutomatedChecks> Checks => new(() => this.Stage.Value.Gate.AutomatedChecks);
}
