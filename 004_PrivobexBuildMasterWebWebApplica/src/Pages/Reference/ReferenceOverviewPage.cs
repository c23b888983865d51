/*
 * Landing page of the reference section. It shows a banner, the reference tabs with Overview
 * selected, and a list linking to the generated operations, functions and API pages, plus a link
 * to the native API documentation. Below that it builds a row of image tiles through DocLink that
 * open online documentation in a new tab. The version shown comes from this page's own assembly,
 * and a page stylesheet is added as a side-by-side resource.
 */
using System;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Functions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Operations;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference
{
    [CanonicalUrl("/reference")]
    [PageTitle("Reference Overview")]
    internal sealed class ReferenceOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ReferenceOverviewPage>();

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                new Banner(this.Title),
                new ContentContainer(
                    new ReferenceTabs(ReferenceTabs.SelectedTab.Overview),
                    new TitledContainer(
                        "Built-in Documentation",
                        new P(
                            "The links on the tabs above are automatically generated from components based on your current version (v",
                            this.GetType().Assembly.GetName().Version.ToString(3),
                            ") of BuildMaster and the extensions you have installed."),
                        new Ul(
                            new Li(
                                new A(OperationsListingPage.BuildUrl(), "Operations"),
                                " are used in deployment plans to perform all sorts of tasks"),
                            new Li(
                                new A(FunctionsListingPage.BuildUrl(), "Functions"),
                                " are also used in deployment plans to control and provide information about the execution context"),
                            new Li(
                                new A(ApiReferencePage.BuildUrl(), "API"),
                                " are the ",
                                new A("http://docs.example/support/documentation/buildmaster/reference/api?utm_source=buildmaster&utm_medium=referenceoverview&utm_campaign=bminternal5#native", "Native API") { Target = "_blank" },
                                " methods, callable through JSON, SQL, or SOAP"))),
                    new TitledContainer(
                        "Online Documentation",
                        new P("We also have some fairly extensive documentation available online that covers the concepts at a more broad level."),
                        new Div(
                            DocLink("/support/documentation/buildmaster/core-concepts/release", "Releases", "releases-bm-icon.png"),
                            DocLink("/support/documentation/buildmaster/core-concepts/deployment-plans", "Deployment Plans", "plans-bm-icon.png"),
                            DocLink("/support/documentation/buildmaster/core-concepts/pipelines", "Pipelines", "pipelines-bm-icon.png"),
                            DocLink("/support/documentation/buildmaster/core-concepts/environments", "Environments", "env-bm-icon.png")
                        )
                        {
                            Class = "image-container"
                        },
                        new P(
                            "See the rest at ",
                            new A("http://docs.example/support/documentation/buildmaster?utm_source=buildmaster&utm_medium=referenceoverview&utm_campaign=bminternal5", "docs.example/support/documentation/buildmaster") { Target = "_blank" },
                            ".")
                    )
                )
            );
        }

        /// <summary>
        /// Builds one documentation tile: an image from the layout images folder above a title
        /// span, wrapped in an anchor. The anchor's href puts a fixed host in front of the relative
        /// path and a fixed tracking query string after it, and the link opens in a new tab. The
        /// anchor is wrapped in a Div so each tile is its own block inside the image-container.
        /// </summary>
        private static Div DocLink(string relativeDocUrl, string title, string relativeImgUrl)
        {
            var anchor = new A(
                new Img("/resources/images/layout/" + relativeImgUrl),
                new Span(title)
            )
            {
                Href = "http://docs.example" + relativeDocUrl + "?utm_source=buildmaster&utm_medium=referenceoverview&utm_campaign=bminternal5",
                Target = "_blank"
            };

            return new Div(anchor);
        }

        /// <summary>
        /// The body is empty, so validating privileges adds no check of its own for this page.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        /// <summary>
        /// The stylesheet path mirrors this page's source path.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/reference/referenceoverviewpage.cs.css"));
        }
    }
}
