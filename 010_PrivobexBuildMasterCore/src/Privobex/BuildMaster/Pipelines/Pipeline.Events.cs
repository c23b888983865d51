using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.IssueTracking;
using Privobex.BuildMaster.Pipelines.Events;

namespace Privobex.BuildMaster.Pipelines
{
    partial class Pipeline
    {
        /// <summary>
        /// Runs the release listeners of the event for the build (those that change releases and builds in the
        /// database, and those that update the release's issue tracker); listeners that run as OtterScript are run by
        /// the deployment's execution instead. A stage event names its stage; otherwise listeners apply by the build's furthest stage.
        /// </summary>
        public async Task HandleEventAsync(Builds_Extended build, PipelineEvent pipelineEvent, DB.Context db, string stageName = null)
        {
            ArgumentNullException.ThrowIfNull(build);
            db ??= DB.Context.Default;

            foreach (var listener in this.EventListeners.Where(l => l.Event == pipelineEvent && l.AppliesToStage(stageName ?? build.Furthest_PipelineStage_Name)))
            {
                switch (listener)
                {
                    case DeployReleaseEventListener deploy when deploy.Reject:
                        db.AdminEdit_UpdateBuildStatus(build.Build_Id, "Rejected");
                        break;

                    case DeployReleaseEventListener:
                        await db.Builds_DeployBuildAsync(build.Build_Id).ConfigureAwait(false);
                        break;

                    case CreateReleaseEventListener when build.Release_Number != null:
                        var next = GetNextReleaseNumber(build.Release_Number);
                        if (db.Releases_GetReleaseSlim(build.Application_Id, next) == null)
                            db.Releases_CreateOrUpdateRelease(build.Application_Id, next, this.Name, null);
                        break;

                    case CancelReleasesEventListener when build.Release_Id != null:
                        var current = db.Releases_GetReleaseSlimById(build.Release_Id);
                        foreach (var earlier in db.Releases_GetReleasesSlim(build.Application_Id, "Active").Where(r => r.Release_Sequence < current.Release_Sequence))
                            db.Releases_CancelRelease(build.Application_Id, earlier.Release_Number, $"Cancelled when release {current.Release_Number} completed the {this.Name} pipeline.");
                        break;

                    case CloseVersionEventListener close when build.Release_Id != null:
                        await IssuesUtil.CloseVersionAsync(close.ResourceName, build).ConfigureAwait(false);
                        break;

                    case TransitionIssuesEventListener transition when build.Release_Id != null:
                        await IssuesUtil.TransitionIssuesAsync(transition.ResourceName, transition.FromStatus, transition.ToStatus, transition.Comment, build).ConfigureAwait(false);
                        break;
                }
            }
        }

        /// <summary>The release after this one: its second part counted up and the later ones reset ("1.4.2" gives "1.5.0"), or a single number counted up.</summary>
        internal static string GetNextReleaseNumber(string releaseNumber)
        {
            var parts = releaseNumber.Split('.');
            int index = parts.Length > 1 ? 1 : 0;
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture, out int value))
                throw new InvalidOperationException($"Release number {releaseNumber} has no number to count up.");
            parts[index] = (value + 1).ToString(CultureInfo.InvariantCulture);
            for (int i = index + 1; i < parts.Length; i++)
                parts[i] = "0";
            return string.Join(".", parts);
        }
    }
}
