/*
 * Adds the release's deployables to ReleaseModel. They are read from the database once, on first
 * use, and kept; a release that doesn't exist gets an empty list and no query.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.DataModels
{
    partial class ReleaseModel
    {
        private List<ReleaseDeployables_Extended> deployables;

        /// <summary>The deployables the release includes or references (legacy).</summary>
        public List<ReleaseDeployables_Extended> ReleaseDeployables => this.deployables ??= this.Release == null ? [] : this.db.Releases_GetReleaseDeployables(this.Release.Application_Id, this.ReleaseId);
    }
}
