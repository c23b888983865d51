using System;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// Input for rejecting a build. The build is identified by id, or by number together with an
    /// application or release.
    /// </summary>
    internal sealed class RejectBuildInput : CommonInput
    {
        public RejectBuildInput() { }
        /// <summary>
        /// ID of build to reject.
        /// </summary>
        [JsonProperty("buildId")]
        public int? BuildId { get; set; }

        /// <summary>
        /// Build number to reject.
        /// </summary>
        [JsonProperty("buildNumber")]
        public string BuildNumber { get; set; }

        /// <summary>
        /// Release ID, which can be used with build number
        /// if application ID cannot be specified.
        /// </summary>
        [JsonProperty("releaseId")] 
        public int? ReleaseId { get; set; }

        /// <summary>
        /// Release number, which can be used with build number
        /// if application ID cannot be specified.
        /// </summary>
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// Release name, which can be used with build number
        /// if application ID cannot be specified.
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
        /// Legacy aliases. Both Package members read and write BuildId and BuildNumber.
        /// </summary>
        public int? PackageId { get => this.BuildId; set => this.BuildId = value; }
        public string PackageNumber { get => this.BuildNumber; set => this.BuildNumber = value; }

        /// <summary>
        /// JSON body when the media type is "application/json" ignoring case, with or without
        /// parameters such as a charset. Otherwise form or query fields are used.
        /// </summary>
        public static RejectBuildInput FromRequest(AhHttpRequest request)
        {
            if (IsJsonRequest(request))
            {
                return ReadJsonFromRequestContent<RejectBuildInput>(request);
            }

            // buildId takes precedence over packageId, and buildNumber over packageNumber. Missing
            // or unparsable ids stay null.
            var result = new RejectBuildInput
            {
                ApplicationId = AH.ParseInt(request["applicationId"]),
                ApplicationName = request["applicationName"],
                BuildId = AH.ParseInt(request["buildId"] ?? request["packageId"]),
                BuildNumber = request["buildNumber"] ?? request["packageNumber"],
                ReleaseId = AH.ParseInt(request["releaseId"]),
                ReleaseNumber = request["releaseNumber"],
                ReleaseName = request["releaseName"],
                Variables = ParseVariablesFromRequest(request),
            };

            return result;
        }
    }
}
