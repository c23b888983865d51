/*
 * Carries a release between the API and its callers in both directions: the constructor flattens a
 * Releases_Extended row into JSON-named properties for output, and FromRequest builds an instance
 * from either a JSON body or form and query fields. Several properties are aliases that read and
 * write another property's storage, so the package-named keys and the releaseName/releaseNumber
 * keys always hold the same values as their build-named and plain counterparts.
 */
using System;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    internal sealed class ReleaseJsonModel : CommonInput
    {
        public ReleaseJsonModel()
        {
        }

        /// <summary>
        /// Copies each column of the extended release row one to one, converting only the status
        /// and the three dates to strings.
        /// </summary>
        public ReleaseJsonModel(Releases_Extended r)
        {
            this.Id = r.Release_Id;
            this.Number = r.Release_Number;
            this.Name = r.Release_Name;
            this.Sequence = r.Release_Sequence;
            // Status is sent as the lowercased name that ReleaseStatus.GetName returns, not as a
            // numeric code.
            this.Status = ReleaseStatus.GetName(r.ReleaseStatus_Name).ToLowerInvariant();
            this.CreatedBy = r.CreatedBy_User_Name;
#pragma warning disable CETV003 // Attribute string parameters should be localized
            // The "o" format gives a round-trip ISO 8601 timestamp; a null date stays null through
            // the ?. operator, so createdOn is written as null while the ignored canceledOn and
            // targetDate keys are left out.
            this.CreatedOn = r.CreatedOn_Date?.ToString("o");
            this.CanceledBy = r.CancelledBy_User_Name;
            this.CanceledOn = r.CancelledOn_Date?.ToString("o");
            this.TargetDate = r.Target_Date?.ToString("o");
#pragma warning restore CETV003 // Attribute string parameters should be localized
            this.ApplicationId = r.Application_Id;
            this.ApplicationName = r.Application_Name;
            this.PipelineName = r.Pipeline_Name;
            this.FurthestBuildId = r.Furthest_Build_Id;
            this.FurthestBuildNumber = r.Furthest_Build_Number;
            this.LatestBuildId = r.Latest_Build_Id;
            this.LatestBuildNumber = r.Latest_Build_Number;
        }

        [JsonProperty("id")]
        public int Id { get; set; }
        [JsonProperty("number")]
        public string Number { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("sequence")]
        public long Sequence { get; set; }
        /// <summary>
        /// Neither the constructor nor the form branch of FromRequest sets Template, so in this
        /// file it only gets a value from a JSON body.
        /// </summary>
        [JsonProperty("template", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Template { get; set; }
        [JsonProperty("status")]
        //enum
        public string Status { get; set; }

        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }
        [JsonProperty("createdOn")]
        public string CreatedOn { get; set; }
        /// <summary>
        /// DefaultValueHandling.Ignore drops the key from output whenever the value is null, so an
        /// uncanceled release carries no canceledBy or canceledOn.
        /// </summary>
        [JsonProperty("canceledBy", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? CanceledBy { get; set; }
        [JsonProperty("canceledOn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string? CanceledOn { get; set; }
        [JsonProperty("targetDate", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string TargetDate { get; set; }

        [JsonProperty("applicationId")]
        public int ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }

        [JsonProperty("pipelineName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PipelineName { get; set; }

        [JsonProperty("furthestBuildId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? FurthestBuildId { get; set; }
        [JsonProperty("furthestBuildNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FurthestBuildNumber { get; set; }

        [JsonProperty("latestBuildId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? LatestBuildId { get; set; }
        [JsonProperty("latestBuildNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string LatestBuildNumber { get; set; }

        /// <summary>
        /// These obsolete properties have no storage of their own; setting furthestPackageId in a
        /// JSON body fills FurthestBuildId, and output repeats the build values under the package
        /// keys.
        /// </summary>
        [Obsolete("Use FurthestBuildId instead."), JsonProperty("furthestPackageId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? FurthestPackageId { get => this.FurthestBuildId; set => this.FurthestBuildId = value; }
        [Obsolete("Use FurthestBuildNumber instead."), JsonProperty("furthestPackageNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FurthestPackageNumber { get => this.FurthestBuildNumber; set => this.FurthestBuildNumber = value; }

        [Obsolete("Use LatestBuildId instead."), JsonProperty("latestPackageId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? LatestPackageId { get => this.LatestBuildId; set => this.LatestBuildId = value; }
        [Obsolete("Use LatestBuildNumber instead."), JsonProperty("latestPackageNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string LatestPackageNumber { get => this.LatestBuildNumber; set => this.LatestBuildNumber = value; }

        /// <summary>
        /// Also an alias, so serializing writes the same value under both "name" and "releaseName",
        /// and reading either key sets Name.
        /// </summary>
        [JsonProperty("releaseName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ReleaseName { get => this.Name; set => this.Name = value; }
        [JsonProperty("releaseNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ReleaseNumber { get => this.Number; set => this.Number = value; }

        public static ReleaseJsonModel FromRequest(AhHttpRequest request)
        {
            // A substring match, so "application/json; charset=utf-8" also counts as JSON.
            if (request.ContentType.IndexOf("application/json", StringComparison.OrdinalIgnoreCase) > -1)
            {
                return ReadJsonFromRequestContent<ReleaseJsonModel>(request);
            }
            else
            {
                // "releaseId" wins over "id" and "releaseNumber" over "number"; a missing or
                // unparsable id becomes 0 rather than null, because Id and ApplicationId are
                // non-nullable ints.
                return new ReleaseJsonModel
                {
                    ApplicationId = request["applicationId"].ParseInt() ?? 0,
                    ApplicationName = request["applicationName"],

                    Id = (request["releaseId"] ?? request["id"]).ParseInt() ?? 0,
                    Number = request["releaseNumber"] ?? request["number"],
                    Name = request["releaseName"] ?? request["name"],
                    PipelineName = request["pipelineName"],
                    Status = request["status"],
                    Variables = CommonInput.ParseVariablesFromRequest(request)
                };
            }
        }
    }
}
