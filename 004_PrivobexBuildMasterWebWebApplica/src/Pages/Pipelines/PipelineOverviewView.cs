/*
 * The views of a pipeline overview: pipeline, variables and event listeners.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    public enum PipelineOverviewView
    {
        Pipeline,
        Variables,
        EventListeners
    }
}
