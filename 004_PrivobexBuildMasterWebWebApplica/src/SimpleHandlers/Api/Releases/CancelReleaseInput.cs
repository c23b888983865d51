using System;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// Input for cancelling a release. The release is given by id, number or name, with an optional
    /// application id or name.
    /// </summary>
    internal sealed class CancelReleaseInput : CommonInput
    {
        public CancelReleaseInput() { }
        /// <summary>
        /// Release ID.
        /// </summary>
        [JsonProperty("releaseId")]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// Release number.
        /// </summary>
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// Release name.
        /// </summary>
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Application ID for the build.
        /// </summary>
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }

        /// <summary>
        /// Application name for the build.
        /// </summary>
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Reason for the cancelation (optional).
        /// </summary>
        [JsonProperty("reason")]
        public string Reason { get; set; }

        /// <summary>
        /// JSON body when the media type is "application/json" ignoring case, with or without
        /// parameters such as a charset. Otherwise form or query fields are used.
        /// </summary>
        public static CancelReleaseInput FromRequest(AhHttpRequest request)
        {
            if (IsJsonRequest(request))
            {
                return ReadJsonFromRequestContent<CancelReleaseInput>(request);
            }

            // Ids that are missing or unparsable stay null here, unlike the 0 used by the JSON
            // models. Prefixed fields become variables.
            return new CancelReleaseInput
            {
                ApplicationId = AH.ParseInt(request["applicationId"]),
                ApplicationName = request["applicationName"],
                ReleaseId = AH.ParseInt(request["releaseId"]),
                ReleaseNumber = request["releaseNumber"],
                ReleaseName = request["releaseName"],
                Reason = request["reason"],
                Variables = ParseVariablesFromRequest(request),
            };
        }
    }
}
