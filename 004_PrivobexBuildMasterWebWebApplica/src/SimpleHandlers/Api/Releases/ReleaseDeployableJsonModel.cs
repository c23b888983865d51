/*
 * JSON shape for one release deployable. Version and application are left out of the output when
 * unset. An instance is built either from a release-deployable row or by parsing a "::"-separated
 * string.
 */
using System;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api.Releases
{
    internal sealed class ReleaseDeployableJsonModel
    {
        public ReleaseDeployableJsonModel()
        {
        }

        /// <summary>
        /// Takes the version from the referenced release number and the application from the
        /// referenced application name. When either is null, it is dropped from the JSON because of
        /// DefaultValueHandling.Ignore.
        /// </summary>
        public ReleaseDeployableJsonModel(ReleaseDeployables_Extended rd)
        {
            this.Name = rd.Deployable_Name;
            this.ApplicationName = rd.Referenced_Application_Name;
            this.Version = rd.Referenced_Release_Number;
        }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("version", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Version { get; set; }

        [JsonProperty("application", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ApplicationName { get; set; }

        public static ReleaseDeployableJsonModel ParseColonSeparatedString(string v)
        {
            // convert string such as APPNAME::DeployableName::VERSION or DeployableName::VERSION
            // into object for serialization

            if (string.IsNullOrWhiteSpace(v))
                return null;

            // A count of 3 keeps any further "::" text inside the last element. Empty parts are
            // dropped, so a string made only of separators, such as "::", gives zero elements and
            // reaches the 404.
            var elements = v.Split(new[] { "::" }, 3, StringSplitOptions.RemoveEmptyEntries);

            // "Dep" gives just Name = "Dep".
            if (elements.Length == 1)
            {
                return new ReleaseDeployableJsonModel()
                {
                    Name = elements[0]
                };
            }
            else if (elements.Length == 2)
            {
                return new ReleaseDeployableJsonModel()
                {
                    Name = elements[0],
                    Version = elements[1]
                };
            }
            else if (elements.Length == 3)
            {
                return new ReleaseDeployableJsonModel()
                {
                    ApplicationName = elements[0],
                    Name = elements[1],
                    Version = elements[2]
                };
            }
            else
            {
                throw new HttpException(404, "Invalid deployable name, format is [ImportedFromAppName::]DeployableName[::ReferencedVersion]");
            }
        }

    }
}
