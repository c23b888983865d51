using System;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// Contains the information that is returned when using the get_release_build meta-function.
    /// </summary>
    internal sealed class BuildJsonModel : CommonInput
    {
        /// <summary>
        /// Parameterless constructor used by the JSON deserializer and by FromRequest's form path.
        /// </summary>
        public BuildJsonModel() { }
        /// <summary>
        /// Builds a response from a build row. Dates become round-trip "o" strings, and a null date
        /// stays null. With DefaultValueHandling.Ignore, rejectedBy and rejectedOn are then left
        /// out of the JSON for builds that were never rejected.
        /// </summary>
        public BuildJsonModel(Builds_Extended p)
        {
            this.Id = p.Build_Id;
            this.Number = p.Build_Number;
            // Status comes from the domain name, not the raw column, so clients see lowercase
            // names.
            this.Status = GetPackageStatus(p);
            this.CreatedBy = p.CreatedBy_User_Name;
            this.CreatedOn = p.CreatedOn_Date?.ToString("o");
            this.RejectedBy = p.RejectedBy_User_Name;
            this.RejectedOn = p.Rejected_Date?.ToString("o");
            this.ApplicationId = p.Application_Id;
            this.ApplicationName = p.Application_Name;
            this.PipelineName = p.Pipeline_Name;
            this.FurthestStage = p.Furthest_PipelineStage_Name;
            this.ReleaseId = p.Release_Id;
            this.ReleaseNumber = p.Release_Number;
            this.ReleaseName = p.Release_Name;
        }

        /// <summary>
        /// ID for the build.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Package name or number.
        /// </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary>
        /// Package status.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// User that created the package.
        /// </summary>
        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        /// <summary>
        /// ISO formatted string indicating when the package got added to BuildMaster..
        /// </summary>
        [JsonProperty("createdOn")]
        public string CreatedOn { get; set; }

        /// <summary>
        /// User that rejected the package.
        /// </summary>
        [JsonProperty("rejectedBy", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string RejectedBy { get; set; }

        /// <summary>
        /// ISO formatted string indicating when the package was rejected.
        /// </summary>
        [JsonProperty("rejectedOn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string RejectedOn { get; set; }

        /// <summary>
        /// Application ID associated with the build.
        /// </summary>
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }

        /// <summary>
        /// Application name associated with the build.
        /// </summary>
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Name of pipeline that the build has been deployed to.
        /// </summary>
        [JsonProperty("pipelineName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PipelineName { get; set; }

        /// <summary>
        /// Name of pipeline stage that the package most recently reached,
        /// including pipeline stages that were subsequently marked as failed.
        /// </summary>
        [JsonProperty("furthestStage", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FurthestStage { get; set; }

        /// <summary>
        /// Release ID associated with the deployable.
        /// </summary>
        [JsonProperty("releaseId")]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// Release number associated with the deployable.
        /// </summary>
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// Release name associated with the deployable.
        /// </summary>
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Obsolete.
        /// </summary>
        [JsonProperty("buildNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string BuildNumber { get => this.Number; set => this.Number = value; }

        /// <summary>
        /// Reads the body as JSON only when the media type is "application/json" ignoring case,
        /// with or without parameters such as a charset. Any other value is read as form or query
        /// fields.
        /// </summary>
        public static BuildJsonModel FromRequest(AhHttpRequest request)
        {
            if (IsJsonRequest(request))
            {
                return ReadJsonFromRequestContent<BuildJsonModel>(request);
            }

            // Each field accepts legacy aliases, and the first key present wins. For example,
            // buildId beats packageId, which beats id. On this path, ids that are missing or
            // unparsable become 0, not null, so applicationId and releaseId are always written.
            return new BuildJsonModel
            {
                ApplicationId = AH.ParseInt(request["applicationId"]) ?? 0,
                ApplicationName = request["applicationName"],
                Id = AH.ParseInt(request["buildId"] ?? request["packageId"] ?? request["id"]) ?? 0,
                Number = request["buildNumber"] ?? request["packageNumber"] ?? request["number"],
                ReleaseId = AH.ParseInt(request["releaseId"]) ?? 0,
                ReleaseNumber = request["releaseNumber"],
                ReleaseName = request["releaseName"],
                PipelineName = request["pipelineName"],
                FurthestStage = request["furthestStage"],
                Status = request["status"],
                Variables = ParseVariablesFromRequest(request),
            };
        }

        /// <summary>
        /// Maps the stored status name through BuildStatus.GetName and lowercases it, so the status
        /// string is stable whatever casing is stored.
        /// </summary>
        internal static string GetPackageStatus(Builds_Extended p) => BuildStatus.GetName(p.BuildStatus_Name).ToLowerInvariant();
    }
}
