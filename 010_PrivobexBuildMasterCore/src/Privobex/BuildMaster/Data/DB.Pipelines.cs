/*
 * Lists the pipelines that applications use and renames a pipeline, passing the arguments straight
 * to named routines.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<Pipelines_GetPipelinesUsedByApplications> Pipelines_GetPipelinesUsedByApplications() => Context.Default.Pipelines_GetPipelinesUsedByApplications();

    partial class Context
    {
        public List<Pipelines_GetPipelinesUsedByApplications> Pipelines_GetPipelinesUsedByApplications() => this.Rows<Pipelines_GetPipelinesUsedByApplications>("Pipelines_GetPipelinesUsedByApplications");
        /// <summary>
        /// The two flags decide whether active and inactive releases also get the new name; the
        /// application id goes through as given, null included.
        /// </summary>
        public Task Pipelines_RenamePipelineAsync(string pipelineName, string newName, int? applicationId, bool updateActiveReleases, bool updateInactiveReleases) => this.CallAsync("Pipelines_RenamePipeline", pipelineName, newName, applicationId, updateActiveReleases, updateInactiveReleases);
    }
}
