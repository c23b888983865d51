/*
 * Builds a page banner from a breadcrumb trail and an H1 heading, both held in one banner section
 * created up front. An Add call with a link appends a breadcrumb entry, while one without a link
 * sets the heading, so the last unlinked call decides the heading. The constructors that take an
 * execution record fill the trail and heading from that record in order. Rendering writes only the
 * child controls, with no wrapping tag of its own.
 */
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
#pragma warning disable CA1812
    /// <summary>
    /// Implementing the non-generic IEnumerable together with the public Add overloads is what lets
    /// C# collection-initializer syntax such as new BreadcrumbBanner { { text, href }, text }
    /// compile.
    /// </summary>
    internal sealed class BreadcrumbBanner : Element, System.Collections.IEnumerable // Just here to appease the analyzers; this class has a bad interface
#pragma warning restore CA1812 // Avoid uninstantiated internal classes
    {
        /// <summary>
        /// The heading and breadcrumb are created before the banner section that wraps them, and
        /// later Add calls change these same attached instances.
        /// </summary>
        public BreadcrumbBanner() : base("uninclused")
        {
            this.Heading = new H1();
            this.Breadcrumb = new Breadcrumb();

            this.Banner = new Banner(new BannerSection(this.Breadcrumb, this.Heading));

            this.Controls.Add(this.Banner);
        }

        public BreadcrumbBanner(params BannerSection[] sections) : this()
        {
            this.Banner.Controls.Add((object[])sections);
        }

        /// <summary>
        /// Trail order is application, release, build; the application and release entries appear
        /// only when their ids are set, and the heading becomes the creation time in short form.
        /// </summary>
        public BreadcrumbBanner(PipelineStageTargetExecutions_Extended exec) : this()
        {
            if (exec.Application_Id != null)
                this.Add(exec.Application_Name, ApplicationOverviewPage.BuildUrl(exec.Application_Id.Value));

            if (exec.Release_Id != null)
            {
                this.Add("Release " + exec.Release_Name, ReleaseOverviewPage.BuildUrl((ApplicationId)exec.Application_Id, exec.Release_Id.Value));
            }

            this.Add("Build " + exec.Build_Number, BuildOverviewPage.BuildUrl(exec));
            this.Add(WUtil.FormatUtcDateTime(exec.CreatedOn_Date, DateTimeFormat.ShortTime));
        }

        public BreadcrumbBanner(DatabaseChangeScriptExecutions_Extended exec) : this()
        {
            this.Add(exec.Application_Name, ApplicationOverviewPage.BuildUrl(exec.Application_Id.Value));
            this.Add("Change Scripts", ChangeScriptsOverviewPage.BuildUrl(exec.Application_Id.Value));
            this.Add("Execution #" + exec.Execution_Id);
        }

        public BreadcrumbBanner(ManualExecutions_Extended exec) : this()
        {
            this.Add("Administration", AdministrationOverviewPage.BuildUrl());
            this.Add("Executions", ListExecutionsPage.BuildUrl(null));
            this.Add(exec.ExecutionType_Name);
        }

        public Banner Banner { get; }
        public Breadcrumb Breadcrumb { get; }
        public H1 Heading { get; }

        /// <summary>
        /// A null or empty href sends the text to the heading, e.g. Add("Build 7", url) adds a
        /// crumb while a later Add("Build 8") replaces the heading text.
        /// </summary>
        public void Add(string text, string href)
        {
            if (string.IsNullOrEmpty(href))
                this.Heading.InnerText = text;
            else
                this.Breadcrumb.Add(text, href);
        }
        public void Add(string text)
        {
            this.Add(text, null);
        }

        protected override void WriteHtml(Privobex.Web.SlimHtmlTextWriter writer)
        {
            this.WriteInnerHtml(writer);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
