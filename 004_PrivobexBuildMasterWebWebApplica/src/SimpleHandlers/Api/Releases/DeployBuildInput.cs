using System;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// Input for deploying a build to a pipeline stage. The build is identified by id, or by number
    /// together with an application or release.
    /// </summary>
    internal sealed class DeployBuildInput : CommonInput
    {
        public DeployBuildInput() { }
        /// <summary>
        /// Build ID to deploy.
        /// </summary>
        [JsonProperty("buildId")]
        public int? BuildId { get; set; }

        /// <summary>
        /// Build number to deploy.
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
        /// Name of pipeline stage to which the build should be deployed.
        /// </summary>
        [JsonProperty("toStage")]
        public string ToStage { get; set; }

        /// <summary>
        /// Deploy the build even if it is in a failed state.
        /// By default, failed builds cannot be deployed.
        /// </summary>
        [JsonProperty("force")]
        public bool Force { get; set; }

        /// <summary>
        /// Time at which the deployment should start, overriding any configured schedule.
        /// </summary>
        [JsonProperty("startTime")]
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// Legacy aliases. Both Package members read and write BuildId and BuildNumber, so setting
        /// either name changes the same value.
        /// </summary>
        public int? PackageId { get => this.BuildId; set => this.BuildId = value; }
        public string PackageNumber { get => this.BuildNumber; set => this.BuildNumber = value; }

        /// <summary>
        /// JSON body when the media type is "application/json" ignoring case, with or without
        /// parameters such as a charset. Otherwise form or query fields are used.
        /// </summary>
        public static DeployBuildInput FromRequest(AhHttpRequest request)
        {
            if (IsJsonRequest(request))
            {
                return ReadJsonFromRequestContent<DeployBuildInput>(request);
            }

            // buildId takes precedence over packageId, and buildNumber over packageNumber. Force
            // is true only for "true", ignoring case. startTime is parsed with its offset and
            // stored as UTC, and DateTimeOffset.Parse throws on a non-empty value it cannot read.
            var result = new DeployBuildInput
            {
                ApplicationId = AH.ParseInt(request["applicationId"]),
                ApplicationName = request["applicationName"],
                BuildId = AH.ParseInt(request["buildId"] ?? request["packageId"]),
                BuildNumber = request["buildNumber"] ?? request["packageNumber"],
                ReleaseId = AH.ParseInt(request["releaseId"]),
                ReleaseNumber = request["releaseNumber"],
                ToStage = request["toStage"],
                Force = string.Equals(request["force"], "true", StringComparison.OrdinalIgnoreCase),
                StartTime = !string.IsNullOrEmpty(request["startTime"]) ? DateTimeOffset.Parse(request["startTime"]).UtcDateTime : null,
                Variables = ParseVariablesFromRequest(request),
            };

            return result;
        }
    }
}
