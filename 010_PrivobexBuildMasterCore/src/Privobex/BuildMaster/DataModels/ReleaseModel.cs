/*
 * Wraps one release for its pages. Every public constructor hands off to the private one, which
 * records the id, picks the database context and sets up a lazy loader for each part. Nothing is
 * read until a property is first used. After that, each Lazy keeps its value for the model's
 * lifetime, so later database changes aren't seen. The builds, issues, configuration file and
 * change script loaders look at Release first, so a missing release gives them empty lists instead
 * of queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Security;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>A release and what its pages show about it, each part read from the database when first used.</summary>
    public sealed partial class ReleaseModel
    {
        private readonly DB.Context db;
        private readonly Lazy<Releases_Extended> release;
        private readonly Lazy<ApplicationModel> applicationModel;
        private readonly Lazy<List<Builds_Extended>> builds;
        private readonly Lazy<List<Issues_Extended>> issues;
        private readonly Lazy<List<ReleaseVariables>> variables;
        private readonly Lazy<List<ReleaseConfigurationFiles>> configurationFiles;
        private readonly Lazy<List<DatabaseChangeScripts_Extended>> changeScripts;
        private readonly Lazy<List<ReleaseNotes_Extended>> notes;

        public ReleaseModel(int releaseId, DB.Context db = null) : this(releaseId, null, db)
        {
        }
        /// <summary>
        /// A null id throws here, when the model is built, not when a property is first read.
        /// </summary>
        public ReleaseModel(int? releaseId, DB.Context db = null) : this(releaseId ?? throw new ArgumentNullException(nameof(releaseId)), null, db)
        {
        }
        /// <summary>
        /// The supplied row is taken as it is, and its Release_Id becomes ReleaseId.
        /// </summary>
        public ReleaseModel(Releases_Extended release, DB.Context db = null) : this(release.Release_Id, release, db)
        {
        }
        /// <summary>
        /// Only the slim row's id is used; the full row is still read by id on first use of
        /// Release.
        /// </summary>
        public ReleaseModel(Releases_Slim release, DB.Context db = null) : this(release.Release_Id, null, db)
        {
        }

        private ReleaseModel(int releaseId, Releases_Extended row, DB.Context db)
        {
            this.ReleaseId = releaseId;
            // Without a context, the default one is used; all loaders share the chosen context.
            this.db = db ?? DB.Context.Default;
            // A supplied row fills the Lazy at once, so Release never queries in that case;
            // otherwise the row is read by id on first use.
            this.release = row != null ? new(row) : new(() => this.db.Releases_GetReleaseById(releaseId));
            this.applicationModel = new(() => new ApplicationModel(new ApplicationId(this.Release.Application_Id), this.db));
            // Builds are looked up by application id and release number, not by release id, so the
            // release row has to be loaded first.
            this.builds = new(() => this.Release == null ? [] : this.db.Builds_GetBuilds(this.Release.Application_Id, this.Release.Release_Number));
            this.issues = new(() => this.Release == null ? [] : this.db.Issues_GetIssues(this.Release.Application_Id, releaseId));
            this.variables = new(() => this.db.Variables_GetReleaseVariables(releaseId));
            // Reads the whole release by application and number, and keeps only its configuration
            // files.
            this.configurationFiles = new(() => this.Release == null ? [] : this.db.Releases_GetRelease(this.Release.Application_Id, this.Release.Release_Number).ReleaseConfigurationFiles);
            this.notes = new(() => this.db.Releases_GetReleaseNotes(releaseId));
            this.changeScripts = new(() => this.Release == null ? [] : this.db.DatabaseChangeScripts_GetChangeScripts(this.Release.Application_Id, this.Release.Release_Number));
        }

        public int ReleaseId { get; }
        /// <summary>Null when there is no such release.</summary>
        public Releases_Extended Release => this.release.Value;
        public ApplicationModel ApplicationModel => this.applicationModel.Value;

        /// <summary>The release's builds, latest first.</summary>
        public List<Builds_Extended> LatestBuilds => this.builds.Value;
        /// <summary>
        /// Filters the cached builds again on every call and returns a new list; the status must be
        /// exactly "Active".
        /// </summary>
        public List<Builds_Extended> ActiveBuilds => this.builds.Value.Where(b => b.BuildStatus_Name == "Active").ToList();
        /// <summary>The build that was deployed through the whole pipeline, if any.</summary>
        public Builds_Extended DeployedBuild => this.builds.Value.FirstOrDefault(b => b.BuildStatus_Name == "Deployed");
        public List<Issues_Extended> Issues => this.issues.Value;
        public List<ReleaseVariables> Variables => this.variables.Value;
        public List<ReleaseConfigurationFiles> ReleaseConfigurationFiles => this.configurationFiles.Value;
        public List<DatabaseChangeScripts_Extended> DatabaseChangeScripts => this.changeScripts.Value;
        /// <summary>The release's notes, in the order they were added.</summary>
        public List<ReleaseNotes_Extended> ReleaseNotes => this.notes.Value;

        /// <summary>Whether the current user may change the release.</summary>
        public bool CanManage => this.Release != null && UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Releases_ManageRelease, new ApplicationId(this.Release.Application_Id));
    }
}
