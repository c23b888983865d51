using System;
using System.Linq;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// Input for creating a release by copying a named template release within an application.
    /// </summary>
    internal sealed class CreateReleaseFromTemplateInput : CommonInput
    {
        public CreateReleaseFromTemplateInput() { }

        /// <summary>
        /// Application ID associated with the template release.
        /// </summary>
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }

        /// <summary>
        /// Application name associated with the template release.
        /// </summary>
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Desired release number.
        /// </summary>
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// Desired release name.
        /// </summary>
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Name of the template release to copy from.
        /// </summary>
        [JsonProperty("template")]
        public string Template { get; set; }

        /// <summary>
        /// Pipeline name associated with the new release.
        /// </summary>
        [JsonProperty("pipelineName")]
        public string PipelineName { get; set; }

        /// <summary>
        /// JSON body when the media type is "application/json" ignoring case, with or without
        /// parameters such as a charset. Otherwise form or query fields are used.
        /// </summary>
        public static CreateReleaseFromTemplateInput FromRequest(AhHttpRequest request)
        {
            if (IsJsonRequest(request))
            {
                return ReadJsonFromRequestContent<CreateReleaseFromTemplateInput>(request);
            }

            // On the form path a missing applicationId stays null. Prefixed fields become
            // variables.
            return new CreateReleaseFromTemplateInput
            {
                ApplicationId = AH.ParseInt(request["applicationId"]),
                ApplicationName = request["applicationName"],
                ReleaseNumber = request["releaseNumber"],
                Template = request["template"],
                ReleaseName = request["releaseName"],
                PipelineName = request["pipelineName"],
                Variables = ParseVariablesFromRequest(request),
            };
        }
    }
}
