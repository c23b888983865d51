/*
 * Holds the identifiers of a release to restore, filled by FromRequest from either a JSON body or
 * form and query fields. The release and its application can each be named by id or by text, and
 * any id that is absent or unparsable stays null instead of defaulting to a number.
 */
using System;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    internal sealed class RestoreReleaseInput : CommonInput
    {
        public RestoreReleaseInput()
        {
        }

        [JsonProperty("releaseId")]
        public int? ReleaseId { get; set; }
        [JsonProperty("releaseNumber")]
        public string ReleaseNumber { get; set; }
        [JsonProperty("releaseName")]
        public string ReleaseName { get; set; }

        [JsonProperty("applicationId")]
        public int? ApplicationId { get; set; }
        [JsonProperty("applicationName")]
        public string ApplicationName { get; set; }

        public static RestoreReleaseInput FromRequest(AhHttpRequest request)
        {
            // An "application/json" media type, with or without parameters such as a charset,
            // is read as JSON; anything else falls through to form and query parsing.
            if (IsJsonRequest(request))
            {
                return ReadJsonFromRequestContent<RestoreReleaseInput>(request);
            }
            else
            {
                // Unlike ReleaseJsonModel, no "id", "number" or "name" fallback keys are read, and
                // the nullable ids keep whatever ParseInt returns.
                return new RestoreReleaseInput
                {
                    ApplicationId = request["applicationId"].ParseInt(),
                    ApplicationName = request["applicationName"],

                    ReleaseId = request["releaseId"].ParseInt(),
                    ReleaseNumber = request["releaseNumber"],
                    ReleaseName = request["releaseName"],

                    Variables = CommonInput.ParseVariablesFromRequest(request)
                };
            }
        }
    }
}
