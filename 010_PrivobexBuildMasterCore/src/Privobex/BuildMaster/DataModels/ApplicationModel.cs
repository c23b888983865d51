/*
 * Wraps one application id and a database context, and defers each query (the application row, its
 * active releases, configuration files, the five latest active builds, build executions and stage
 * target executions, and its secure resources) behind a Lazy. The first read of a property runs
 * its query, and later reads on the same model reuse that result. The Git, CI and issue tracker
 * views all filter the one cached resource list. EnsureCorrectSourcesValue reads the application
 * and those resources, recomputes the two source flags that depend on them, and writes the
 * configuration back only when the flags differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Serialization;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>An application and what its pages show about it, each part read from the database when first used.</summary>
    public sealed partial class ApplicationModel
    {
        private readonly DB.Context db;
        private readonly Lazy<Applications_Extended> application;
        private readonly Lazy<List<Releases_Slim>> activeReleases;
        private readonly Lazy<List<ConfigurationFiles_Extended>> configurationFiles;
        private readonly Lazy<List<Builds_Extended>> recent5ActiveBuilds;
        private readonly Lazy<List<BuildExecutions_Extended>> recent5BuildExecutions;
        private readonly Lazy<List<PipelineStageTargetExecutions_Extended>> recent5StageExecutions;
        private readonly Lazy<List<SecureResources>> resources;

        public ApplicationModel(ApplicationId applicationId, DB.Context db = null)
        {
            this.ApplicationId = applicationId;
            // Every lazy query below reads through this.db, so they all use the context given or,
            // when it is null, the default one.
            this.db = db ?? DB.Context.Default;
            this.application = new(() => this.db.Applications_GetApplication(applicationId.Id));
            this.activeReleases = new(() => this.db.Releases_GetReleasesSlim(applicationId.Id, "Active"));
            this.configurationFiles = new(() => this.db.ConfigurationFiles_GetConfigurationFiles(applicationId.Id).ConfigurationFiles_Extended);
            this.recent5ActiveBuilds = new(() => this.db.Builds_GetBuilds(applicationId.Id, null, "Active", 5));
            this.recent5BuildExecutions = new(() => this.db.Builds_GetBuildExecutions(applicationId.Id, count: 5));
            this.recent5StageExecutions = new(() => this.db.Builds_GetStageTargetExecutions(applicationId.Id, count: 5));
            // Rows whose Application_Id differs from this application's id are dropped here.
            // GitResources, CIResources, IssueTrackers and EnsureCorrectSourcesValue therefore see
            // only the application's own connections.
            this.resources = new(() => this.db.SecureResources_GetSecureResources(applicationId.Id).Where(r => r.Application_Id == applicationId.Id).ToList());
        }

        public ApplicationId ApplicationId { get; }
        public Applications_Extended Application => this.application.Value;
        /// <summary>
        /// Null when the application row was not found, because of the null-conditional read.
        /// </summary>
        public ApplicationConfiguration ApplicationConfiguration => this.Application?.ApplicationConfiguration;
        /// <summary>The active releases, latest first.</summary>
        public List<Releases_Slim> ActiveReleases => this.activeReleases.Value;
        public List<ConfigurationFiles_Extended> ConfigurationFiles => this.configurationFiles.Value;
        public List<Builds_Extended> Recent5ActiveBuilds => this.recent5ActiveBuilds.Value;
        public List<BuildExecutions_Extended> Recent5BuildExecutions => this.recent5BuildExecutions.Value;
        public List<PipelineStageTargetExecutions_Extended> Recent5StageExecutions => this.recent5StageExecutions.Value;
        /// <summary>The application's own Git repository connections.</summary>
        public IEnumerable<SecureResources> GitResources => this.resources.Value.Where(r => r.Resource is GitRepository);
        /// <summary>The application's own CI project connections.</summary>
        public IEnumerable<SecureResources> CIResources => this.resources.Value.Where(r => r.Resource is CIProject);
        /// <summary>The application's own issue tracker projects.</summary>
        public IEnumerable<IssueTrackerProject> IssueTrackers => this.resources.Value.Select(r => r.Resource).OfType<IssueTrackerProject>();

        /// <summary>
        /// Sets the Git and CI sources of the application's settings from the connections it has (they change when
        /// connections are added or removed elsewhere), and stores the settings when they changed.
        /// </summary>
        public void EnsureCorrectSourcesValue()
        {
            var app = this.Application;
            // There is nothing to correct without an application row, and nothing is written.
            if (app == null)
                return;

            var config = app.ApplicationConfiguration;
            // Clears only the Git and CI flags and keeps any others, so they can be set again from
            // the current connections. Example: Sources = GitRepository with no Git connection
            // left gives no flags, which differs, so the change is saved.
            var sources = config.Sources & ~(ApplicationSources.GitRepository | ApplicationSources.ContinuousIntegration);
            if (this.GitResources.Any())
                sources |= ApplicationSources.GitRepository;
            if (this.resources.Value.Any(r => r.Resource is CIProject))
                sources |= ApplicationSources.ContinuousIntegration;
            // When the recomputed flags equal the stored ones, the database write and the cache
            // invalidation are both skipped.
            if (sources == config.Sources)
                return;

            // This changes the configuration object of the cached application row, so later reads
            // of ApplicationConfiguration on this model already show the new flags.
            config.Sources = sources;
            this.db.Applications_EditApplication(app.Application_Id, app.Application_Name, app.Application_Description, app.ApplicationGroup_Id, configuration_Xml: config.SerializeToPersistedObjectXml());
            ApplicationCache.Invalidate();
        }
    }
}
