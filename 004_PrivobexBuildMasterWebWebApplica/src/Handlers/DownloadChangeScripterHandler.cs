/*
 * Declares a request handler reached at a fixed canonical URL whose properties are filled from the
 * query string: the application id through the id argument, a release id and an optional
 * deployable id.
 */
using System;
using Privobex.BuildMaster.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Handlers
{
    [CanonicalUrl("/databases/build-inedosql")]
    internal sealed class DownloadChangeScripterHandler : SimpleHandler
    {
        [IdQueryStringArgument]
        public Privobex.BuildMaster.ApplicationId ApplicationId { get; set; }

        [QueryStringArgument]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// Only this argument is flagged optional, so requests may leave it out.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? DeployableId { get; set; }

        protected override void ProcessRequest(Privobex.Web.AhHttpContext context)
        {
        }
    }
}
