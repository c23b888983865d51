/*
 * Renders a link to a build's overview page whose text starts as the release name and build
 * number, then at render time adjusts that text, adds an application icon and a date, and marks
 * the link with a title and CSS class for its status.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Web;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class BuildHyperlink : A
    {
        private readonly IBuildDataExtended build;

        public bool ShowApplication { get; set; }
        public bool HideRelease { get; set; }
        public bool HideDate { get; set; }

        public BuildHyperlink(IBuildDataExtended build) : base(BuildOverviewPage.BuildUrl(build), $"{build.Release_Name} #{build.Build_Number}")
        {
            this.build = build;
            this.Class = "build-link";
        }

        /// <summary>
        /// The flags are applied here rather than in the constructor so values set after
        /// construction still count; HideRelease runs first, so with both flags the text becomes
        /// e.g. "App #12", and the icon is inserted at index 0 to precede the text.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (this.HideRelease)
            {
                this.InnerText = $"#{build.Build_Number}";
            }
            if (this.ShowApplication)
            {
                this.InnerText = $"{build.Application_Name} {this.InnerText}";
                this.Controls.Insert(0, new ApplicationIcon((ApplicationId)build.Application_Id, ApplicationIconSize.Icon16) { Style = "margin-right: 3px;" });
            }

            if (!this.HideDate)
            {
                // A missing creation date is shown as DateTime.MinValue rather than skipped.
                this.Controls.Add(new Span(WUtil.FormatUtcDateTime(build.CreatedOn_Date ?? DateTime.MinValue, DateTimeFormat.ShortDate_ShortTime)) { Class = "date" });
            }

            // Error and warning execution codes take precedence over the build status; a build in
            // any other status gets no title or status class.
            if (build.Latest_Execution_Status_Code == "E")
            {
                this.Title = "Errored";
                this.Classes.Add("build-error");
            }
            else if (build.Latest_Execution_Status_Code == "W")
            {
                this.Title = "Warning";
                this.Classes.Add("build-warning");
            }
            else if (build.BuildStatus_Name == "Active")
            {
                this.Title = build.BuildStatus_Name;
                this.Classes.Add("build-active");
            }
            else if (build.BuildStatus_Name == "Deployed")
            {
                this.Title = build.BuildStatus_Name;
                this.Classes.Add("build-deployed");
            }
            else if (build.BuildStatus_Name == "Rejected")
            {
                this.Title = build.BuildStatus_Name;
                this.Classes.Add("build-rejected");
            }


            base.WriteHtml(writer);
        }
    }
}
