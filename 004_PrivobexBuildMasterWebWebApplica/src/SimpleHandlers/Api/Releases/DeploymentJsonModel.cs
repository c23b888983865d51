/*
 * Turns pipeline execution rows into the JSON returned by the release API, and also binds incoming
 * requests to the same shape. Two constructors copy fields from deployment-execution rows and
 * target-execution rows. They format dates with the round-trip "o" specifier and derive Status
 * through GetDeploymentStatus. Only the target-execution constructor sets Plan, and neither
 * constructor sets the environment fields. FromRequest reads either a JSON body or form and query
 * fields. The obsolete package aliases share storage with the build fields.
 */
using System;
using System.Text;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    /// <summary>
    /// JSON formatted data contract for deployment (execution) data.
    /// </summary>
    internal class DeploymentJsonModel
    {
        /// <summary>
        /// Parameterless constructor used by JsonConvert when deserializing and by the object
        /// initializer in FromRequest.
        /// </summary>
        public DeploymentJsonModel() { }
        /// <summary>
        /// Leaves Plan null, and because "plan" has no Ignore handling it serializes as null.
        /// EnvironmentId and EnvironmentName stay null and are omitted. Started and CreatedOn are
        /// always formatted. Ended and CanceledOn become null when the row has no date.
        /// </summary>
        public DeploymentJsonModel(PipelineStageDeploymentExecutions_Extended e)
        {
            this.Id = e.Execution_Id;
            this.Status = GetDeploymentStatus(e);
            this.Started = e.ExecutionStart_Date.ToString("o");
            this.Ended = e.ExecutionEnded_Date?.ToString("o");
            this.CreatedBy = e.CreatedBy_User_Name;
            this.CreatedOn = e.CreatedOn_Date.ToString("o");
            this.CanceledBy = e.CanceledBy_User_Name;
            this.CanceledOn = e.CanceledOn_Date?.ToString("o");
            this.PipelineName = e.Pipeline_Name;
            this.PipelineStageName = e.PipelineStage_Name;
            this.ApplicationId = e.Application_Id;
            this.ApplicationName = e.Application_Name;
            this.ReleaseId = e.Release_Id;
            this.ReleaseNumber = e.Release_Number;
            this.ReleaseName = e.Release_Name;
            this.BuildId = e.Build_Id;
            this.BuildNumber = e.Build_Number;
        }

        /// <summary>
        /// Same mapping as the other constructor, plus Plan taken from the row's plan name. When
        /// adding a field, keep the two constructors in step.
        /// </summary>
        public DeploymentJsonModel(PipelineStageTargetExecutions_Extended e)
        {
            this.Id = e.Execution_Id;
            this.Status = GetDeploymentStatus(e);
            this.Started = e.ExecutionStart_Date.ToString("o");
            this.Ended = e.ExecutionEnded_Date?.ToString("o");
            this.CreatedBy = e.CreatedBy_User_Name;
            this.CreatedOn = e.CreatedOn_Date.ToString("o");
            this.CanceledBy = e.CanceledBy_User_Name;
            this.CanceledOn = e.CanceledOn_Date?.ToString("o");
            this.PipelineName = e.Pipeline_Name;
            this.PipelineStageName = e.PipelineStage_Name;
            this.ApplicationId = e.Application_Id;
            this.ApplicationName = e.Application_Name;
            this.ReleaseId = e.Release_Id;
            this.ReleaseNumber = e.Release_Number;
            this.ReleaseName = e.Release_Name;
            this.BuildId = e.Build_Id;
            this.BuildNumber = e.Build_Number;
            this.Plan = e.Plan_Name;
        }

        /// <summary>
        /// ID of execution.
        /// </summary>
        [JsonProperty("id")]
        public int Id { get; set; }

        /// <summary>
        /// Plan name for execution.
        /// </summary>
        [JsonProperty("plan")]
        public string Plan { get; set; }

        /// <summary>
        /// Execution status.
        /// </summary>
        [JsonProperty("status")]
        public string Status { get; set; }

        /// <summary>
        /// ISO formatted string with start date.
        /// </summary>
        [JsonProperty("started")]
        public string Started { get; set; }

        /// <summary>
        /// ISO formated string with end date, or null if the execution did not complete.
        /// </summary>
        [JsonProperty("ended")]
        public string Ended { get; set; }

        /// <summary>
        /// User that created the execution.
        /// </summary>
        [JsonProperty("createdBy")]
        public string CreatedBy { get; set; }

        /// <summary>
        /// ISO formatted string indicating when the execution was created.
        /// </summary>
        [JsonProperty("createdOn")]
        public string CreatedOn { get; set; }

        /// <summary>
        /// User that canceled the execution.
        /// </summary>
        [JsonProperty("canceledBy", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string CanceledBy { get; set; }

        /// <summary>
        /// ISO formatted string indicating when the execution was canceled.
        /// </summary>
        [JsonProperty("canceledOn", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string CanceledOn { get; set; }

        /// <summary>
        /// Name of pipeline that the build has been deployed to.
        /// </summary>
        [JsonProperty("pipelineName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PipelineName { get; set; }

        /// <summary>
        /// Name of pipeline stage that the execution is deploying to.
        /// </summary>
        [JsonProperty("pipelineStageName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PipelineStageName { get; set; }

        /// <summary>
        /// Environment ID that the execution is deploying to.
        /// </summary>
        [JsonProperty("environmentId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? EnvironmentId { get; set; }

        /// <summary>
        /// Environment name that the execution is deploying to.
        /// </summary>
        [JsonProperty("environmentName", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string EnvironmentName { get; set; }

        /// <summary>
        /// Application ID associated with the execution.
        /// </summary>
        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }

        /// <summary>
        /// Application name associated with the execution.
        /// </summary>
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }

        /// <summary>
        /// Release ID associated with the execution.
        /// </summary>
        [JsonProperty("releaseId")]
        public int? ReleaseId { get; set; }

        /// <summary>
        /// Release number associated with the execution.
        /// </summary>
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }

        /// <summary>
        /// Release name associated with the execution.
        /// </summary>
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }

        /// <summary>
        /// Build ID associated with the execution.
        /// </summary>
        [JsonProperty("buildId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int BuildId { get; set; }

        /// <summary>
        /// Build number associated with the execution.
        /// </summary>
        [JsonProperty("buildNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string BuildNumber { get; set; }

        /// <summary>
        /// Both aliases read and write BuildId and BuildNumber. A nonzero build ID is therefore
        /// written twice, as "buildId" and "packageId". On input, whichever of the two keys comes
        /// later in the JSON overwrites the other.
        /// </summary>
        [Obsolete("Use BuildId instead.")]
        [JsonProperty("packageId", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int PackageId { get => this.BuildId; set => this.BuildId = value; }
        [Obsolete("Use BuildNumber instead.")]
        [JsonProperty("packageNumber", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string PackageNumber { get => this.BuildNumber; set => this.BuildNumber = value; }

        /// <summary>
        /// Unlike the CommonInput types, this reads the whole body into a string and deserializes
        /// it with JsonConvert defaults. This type has no Variables map, so prefixed fields are not
        /// kept.
        /// </summary>
        public static DeploymentJsonModel FromRequest(AhHttpRequest request)
        {
            if (CommonInput.IsJsonRequest(request))
            {
                // Disposing the StreamReader also disposes request.InputStream, so the body cannot
                // be read again afterwards.
                using (var sr = new System.IO.StreamReader(request.InputStream, PrivobexLib.UTF8Encoding))
                {
                    var content = sr.ReadToEnd();
                    return JsonConvert.DeserializeObject<DeploymentJsonModel>(content);
                }
            }

            // ApplicationId, ReleaseId, Id and BuildId fall back to 0 when missing, but
            // EnvironmentId stays null. Because of ??, "id" is consulted only when the
            // "deploymentId" lookup returns null. The same holds for "packageId" after "buildId"
            // and for "packageNumber" after "buildNumber". BuildId uses Ignore handling, so a 0
            // from this path is omitted if the model is serialized.
            return new DeploymentJsonModel
            {
                ApplicationId = AH.ParseInt(request["applicationId"]) ?? 0,
                ApplicationName = request["applicationName"],
                EnvironmentId = AH.ParseInt(request["environmentId"]),
                EnvironmentName = request["environmentName"],
                Id = AH.ParseInt(request["deploymentId"] ?? request["id"]) ?? 0,
                BuildId = AH.ParseInt(request["buildId"] ?? request["packageId"]) ?? 0,
                BuildNumber = request["buildNumber"] ?? request["packageNumber"],
                ReleaseId = AH.ParseInt(request["releaseId"]) ?? 0,
                ReleaseNumber = request["releaseNumber"],
                ReleaseName = request["releaseName"],
                PipelineName = request["pipelineName"],
                PipelineStageName = request["pipelineStageName"],
                Status = request["status"],
            };
        }

        /// <summary>
        /// Run state is checked before outcome, so a row with run state "X" and status "E" reports
        /// "executing", not "failed". The status code decides only when the run state is neither
        /// "P" nor "X": "E" gives failed, "W" gives warned, and any other code, including null,
        /// gives succeeded. The == comparisons are ordinal and case-sensitive, so a lowercase "p"
        /// falls through.
        /// </summary>
        internal static string GetDeploymentStatus(PipelineStageDeploymentExecutions_Extended e)
        {
            if (e.ExecutionRunState_Code == "P")
            {
                return "pending";
            }
            else if (e.ExecutionRunState_Code == "X")
            {
                return "executing";
            }
            else if (e.ExecutionStatus_Code == "E")
            {
                return "failed";
            }
            else if (e.ExecutionStatus_Code == "W")
            {
                return "warned";
            }
            else
            {
                return "succeeded";
            }
        }

        /// <summary>
        /// Applies the same rules as the overload above to Executions_Extended rows. A change to
        /// the mapping has to be made in all three overloads.
        /// </summary>
        internal static string GetDeploymentStatus(Executions_Extended e)
        {
            if (e.ExecutionRunState_Code == "P")
            {
                return "pending";
            }
            else if (e.ExecutionRunState_Code == "X")
            {
                return "executing";
            }
            else if (e.ExecutionStatus_Code == "E")
            {
                return "failed";
            }
            else if (e.ExecutionStatus_Code == "W")
            {
                return "warned";
            }
            else
            {
                return "succeeded";
            }
        }

        /// <summary>
        /// Target-execution counterpart, called by the second constructor. For example, run state
        /// "P" returns "pending" whatever the status code holds.
        /// </summary>
        internal static string GetDeploymentStatus(PipelineStageTargetExecutions_Extended e)
        {
            if (e.ExecutionRunState_Code == "P")
            {
                return "pending";
            }
            else if (e.ExecutionRunState_Code == "X")
            {
                return "executing";
            }
            else if (e.ExecutionStatus_Code == "E")
            {
                return "failed";
            }
            else if (e.ExecutionStatus_Code == "W")
            {
                return "warned";
            }
            else
            {
                return "succeeded";
            }
        }
    }
}
