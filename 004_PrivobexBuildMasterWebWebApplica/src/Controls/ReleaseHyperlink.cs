/*
 * Renders a link to a release's overview page containing the release name, the release number when
 * it differs from the name, and a badge for the release's pipeline. The badge uses the pipeline
 * colour as its background, with a contrasting text colour. ShowPipeLine toggles whether the badge
 * is visible.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ReleaseHyperlink : A
    {
        private readonly Span pipelineInfo;
        public bool ShowPipeLine
        {
            get { return pipelineInfo.Visible; }
            set
            {
                pipelineInfo.Visible = value;
            }
        }

        public ReleaseHyperlink(IReleaseDataMini release)
        {
            this.Href = ReleaseOverviewPage.BuildUrl(release.Application_Id, release.Release_Id);
            this.Controls.Add(new Span(release.Release_Name) { Class = "release-name" });
            // The number is shown only when it differs from the name, so the same text is not
            // shown twice.
            if(release.Release_Name != release.Release_Number)
            {
                this.Controls.Add(new Span(release.Release_Number) { Class = "release-number" });
            }
            var pipeline = PipelineCache.GetPipeline(release.Application_Id, release.Pipeline_Name);
            if(pipeline.Valid)
            {
                pipelineInfo = new Span(pipeline.Name) { Class = "pipeline-info" };
                if(!string.IsNullOrEmpty(pipeline.Pipeline.Color))
                {
                    pipelineInfo.Style = $"background-color: {pipeline.Pipeline.Color}; color: {pipeline.Pipeline.Color.GetContrastingTextColor()};";
                }
                this.Controls.Add(pipelineInfo);
            }
            else
            {
                // When the pipeline is not valid, this empty span is never added to Controls; it
                // gives ShowPipeLine something to read and set, but nothing is rendered.
                pipelineInfo = new Span();
            }
            this.Classes.Add("release-link");
        }

    }
}
