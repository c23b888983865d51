/*
 * Shows the pipelines an application can use as a select list whose items are built once, in the
 * constructor, from the pipeline cache. Each option uses the app-relative pipeline id as both
 * value and text, carries the pipeline colour in a data-color attribute, and is grouped under
 * "Global Pipelines" when the pipeline belongs to the global application. When Enabled, the list
 * is written with a startup script that hands the control's ID to a client function, using the
 * script resources declared here. When disabled, only a coloured read-only label for the current
 * item is written.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Rafts;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class PipelinePicker : Privobex.Web.Controls.SelectList
    {
        public bool Enabled { get; set; } = true;
        private ApplicationId applicationId;
        /// <summary>
        /// GetItems is static and takes applicationId as an argument because the base constructor
        /// argument is evaluated before the field below is assigned.
        /// </summary>
        public PipelinePicker(ApplicationId applicationId, RaftItemId selectedPipeline= null) : base(GetItems(applicationId, selectedPipeline))
        {
            // The startup script in WriteHtml refers to the control by this.ID.
            IsIdRequired = true;
            this.applicationId = applicationId;
        }

        private static IEnumerable<SelectListItem> GetItems(ApplicationId applicationId, RaftItemId selectedPipeline)
        {
            var pipelines = Privobex.BuildMaster.Pipelines.PipelineCache.GetPipelinesAccessibleToApplication(applicationId, false, false);

            // Non-global pipelines get a null option group, so they are listed outside the "Global
            // Pipelines" group.
            return pipelines.Select(p => new { p, selected = p.PipelineId == selectedPipeline })
                .Select(a => new { a, optionGroup = a.p.PipelineId.ApplicationId.IsGlobal ? "Global Pipelines" : null })
                .Select(a => new { a, pid = a.a.p.PipelineId.ToAppRelativeId(applicationId) })
                .Select(a => new SelectListItem(a.pid, a.pid, a.a.a.selected, a.a.optionGroup)
                {
                    Attributes = { ["data-color"
                    ] = a.a.a.p.Pipeline?.Color
                    }
                });
        }


        protected override IEnumerable<ClientResource> GetClientResources()
        {
                yield return this.GetSideBySideJavaScriptResource();
                yield return PrivobexLibCR.select2;

        }
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if(Enabled)
            {
                base.WriteHtml(writer);

                writer.Write("<script type=\"text/javascript\">");
                writer.Write("$(function(){inedobmx_WorkflowPicker('" + this.ID + "');});");
                writer.Write("</script>");
            }
            else
            {

                // Chooses the item whose value matches SelectedValue, then the first item marked
                // selected, then the first item at all; with no items nothing is written.
                var item = Items.FirstOrDefault(i => i.Value == SelectedValue) ?? Items.FirstOrDefault(i => i.Selected) ?? Items.FirstOrDefault();

                if(item != null)
                {
                    writer.Write("<span class=\"pipeline-block color\"");
                    if(!string.IsNullOrWhiteSpace(item?.Attributes?["data-color"]))
                    {
                        // The colour comes from pipeline data and goes into an attribute, so it is
                        // attribute-encoded here.
                        writer.Write(" style=\"background-color: " + System.Web.HttpUtility.HtmlAttributeEncode(item.Attributes["data-color"]) + ";\"");
                    }
                    writer.Write('>');
                    writer.Write("<span class=\"name\">");
                    writer.WriteEncodedText(item.Text);
                    writer.Write("</span>");
                    writer.Write("</span>");
                }
            }
        }
    }}
