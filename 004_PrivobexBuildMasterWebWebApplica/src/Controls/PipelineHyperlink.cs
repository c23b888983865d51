/*
 * Renders a pipeline reference as a coloured block that links to the pipeline overview page, or as
 * an error badge when the pipeline fails to load. The link is a SecuredLink tied to the pipeline
 * view and manage tasks. Two constructors look the pipeline up in PipelineCache and delegate to
 * the one that takes load results. A hidden span with the same text and colours lets Enabled swap
 * the link for plain text.
 */
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class PipelineHyperlink : SimplePageControl
    {
        private Element pipelineLink;
        private Element pipelineName;

        public PipelineHyperlink(ApplicationId applicationId, string appRelativeId) : this(PipelineCache.GetPipeline(applicationId, appRelativeId), applicationId) { }
        public PipelineHyperlink(RaftItemId pipelineId, ApplicationId? context = null) : this(PipelineCache.GetPipeline(pipelineId), context) { }
        /// <summary>
        /// Reading gives null and writing does nothing when the pipeline failed to load, because no
        /// link exists then.
        /// </summary>
        public string Target
        {
            get => this.pipelineLink?.Attributes["target"];
            set
            {
                if (this.pipelineLink != null)
                    this.pipelineLink.Attributes["target"] = value;
            }
        }

        public PipelineHyperlink(PipelineLoadResults info, ApplicationId? context = null, string stageName = null)
        {
            if (info.Valid)
            {
                string name = info.PipelineId.ToAppRelativeId();
                // A stage name is appended in parentheses, for example "Build (Integration)".
                if (!string.IsNullOrWhiteSpace(stageName))
                {
                    name = name + " (" + stageName + ")";
                }

                // The block uses the pipeline's colour with a contrasting text colour, and no
                // style when the colour is empty. In Any mode, permission for either task is
                // enough for the link.
                this.pipelineLink = new SecuredLink()
                {
                    Class = "pipeline-block",
                    Style = string.IsNullOrEmpty(info.Pipeline.Color) ? null : $"background-color: {info.Pipeline.Color}; color: {info.Pipeline.Color.GetContrastingTextColor()}",
                    Href = PipelineOverviewPage.BuildUrl(info.PipelineId, context),
                    InnerText = name,
                    Tasks = new[] { Privobex.Security.BuildMasterSecuredTask.Pipelines_ManagePipeline, Privobex.Security.BuildMasterSecuredTask.Pipelines_ViewPipeline },
                    TaskMode = SecuredLink.TaskValidationMode.Any,
                    ApplicationId = (int?)info.PipelineId.ApplicationId,
                    Visible = true
                };
                this.pipelineName = new Span(name) { Class = "pipeline-block", Style = string.IsNullOrEmpty(info.Pipeline.Color) ? null : $"background-color: {info.Pipeline.Color}; color: {info.Pipeline.Color.GetContrastingTextColor()}", Visible = false };

                AhControls.Add(this.Controls, this.pipelineLink, this.pipelineName);
                return;
            }

            // An invalid pipeline gets an error badge whose tooltip is the load error.
            this.Controls.Add(new InfoBlock(info.PipelineId?.ToAppRelativeId(context)) { BlockType = InfoBlockType.XError }.WithAttribute("title", info.Error));
        }

        public bool Enabled
        {
            // Reads true when there is no link, and the setter then does nothing.
            get => this.pipelineLink?.Visible ?? true;
            set
            {
                if (this.pipelineLink == null)
                    return;

                this.pipelineLink.Visible = value;
                this.pipelineName.Visible = !value;
            }
        }
    }
}
