/*
 * Renders a drop-down list of an application's releases. Options come from the release collection
 * given to the constructor or, when none was given, from the database by ApplicationId.
 * InitializeAsync adds items in a fixed order (no-release, all-releases, each release, create) and
 * applies the preselection. WriteHtml then emits a script that hooks the rendered list up to
 * ReleasePicker.js, which GetClientResources loads together with select2.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Microsoft.AspNetCore.Http;

namespace Privobex.BuildMaster.Web.Controls
{
    internal sealed class ReleasePicker : SelectList
    {
        /// <summary>
        /// Null when the parameterless constructor is used, which makes InitializeAsync load
        /// releases from the database instead.
        /// </summary>
        private readonly IEnumerable<IReleaseData> releases;

        public ReleasePicker()
        {
        }
        public ReleasePicker(IEnumerable<IReleaseData> releases)
        {
            this.releases = releases;
        }

        public int ApplicationId { get; set; }
        public bool OnlyActiveReleases { get; set; }
        public string SelectedReleaseNumber { get; set; }
        public bool ShowCreateOption { get; set; }
        
        public bool ShowNoReleaseOption { get; set; }
        public bool AllowAllReleases { get; set; }
        public string AllReleasesText { get; set; }

        protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            base.WriteHtml(writer);

            writer.Write(@"<script type=""text/javascript"">");
            // Runs on document ready and passes the control ID so the script can find this list;
            // it is written after the base markup.
            writer.Write("$(function(){inedobmx_ReleasePicker('" + this.ID + "');});");
            writer.Write("</script>");
        }
        protected override async Task InitializeAsync()
        {
            await base.InitializeAsync();
            var releases = this.releases ?? DB.Releases_GetReleasesSlim(this.ApplicationId);
            if (this.OnlyActiveReleases)
                releases = releases.Where(r => r.ReleaseStatus_Name == "Active");
            if (this.ShowNoReleaseOption)
                Items.Add(new SelectListItem("no release", ""));

            if (AllowAllReleases)
            {
                // Uses the same empty value as the no-release option, so the two cannot be told
                // apart by value alone.
                Items.Add(new SelectListItem(AllReleasesText ?? "", ""));
            }
            foreach (var release in releases)
            {
                var plRaftId = RaftItemId.TryParse(RaftItemType.Pipeline, release.Application_Id, release.Pipeline_Name);
                // Releases whose pipeline name does not parse into a pipeline ID are left out of
                // the list.
                if (plRaftId == null)
                    continue;

                var p = PipelineCache.GetPipeline(plRaftId);
                var item = new SelectListItem(release.Release_Name, release.Release_Number);
                item.Attributes.Add("data-wfnam", release.Pipeline_Name);
                item.Attributes.Add("data-wfcol", p.Pipeline?.Color);
                Items.Add(item);

            }

            // Added only when requested and when the user may manage releases for this
            // application. It is disabled so it cannot be chosen as a value, and its data-url
            // holds the create-release page URL built with the current raw request URL.
            if (this.ShowCreateOption && WebUserContext.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, applicationId: this.ApplicationId))
            {
                var request = AhHttpContext.Current.Request;
                var item = new SelectListItem("Create...", "create");
                item.Attributes.Add("disabled", "disabled");
                item.Attributes.Add("data-url", CreateReleasePage.BuildUrl(this.ApplicationId, request.RawUrl));
                Items.Add(item);

            }

            // A preselection is applied only when a release number was given.
            if (this.SelectedReleaseNumber != null)
                this.SelectedValue = this.SelectedReleaseNumber;
            else if (this.ShowNoReleaseOption)
                this.SelectedReleaseNumber = "";

        }
        protected override IEnumerable<ClientResource> GetClientResources()
        {
            return new[] {
                new JavascriptResource("/Controls/ReleasePicker.js", PrivobexLibWebCR.select2)
            };
        }
    }
}
