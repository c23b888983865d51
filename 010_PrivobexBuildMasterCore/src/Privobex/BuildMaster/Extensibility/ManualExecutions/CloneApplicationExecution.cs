/*
 * Clones an application by reading it as a package and importing that package into the given raft
 * under the new name. The import records the creating user's name, and the new id is logged.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// Copies an application, its raft items included, under a new name.
    /// </summary>
    public sealed class CloneApplicationExecution : GeneralExecution, IApplicationGeneralExecution
    {
        private IUserDirectoryUser createdByUser;
        private string createdByUserName;

        [Persistent] public int? ApplicationId { get; set; }
        [Persistent] public string NewApplicationName { get; set; }
        [Persistent] public string RaftName { get; set; }
        /// <summary>
        /// Setting the user also records its name, and that name is what is persisted and passed to
        /// the import; setting only the name does not set CreatedByUser.
        /// </summary>
        public IUserDirectoryUser CreatedByUser { get => this.createdByUser; set { this.createdByUser = value; this.createdByUserName = value?.Name; } }
        [Persistent] public string CreatedByUserName { get => this.createdByUserName; set => this.createdByUserName = value; }

        public override async Task ExecuteAsync(IGeneralExecutionContext context)
        {
            // A missing ApplicationId throws before anything is read.
            var package = await ApplicationPackage.ReadApplicationAsync(this.ApplicationId ?? throw new InvalidOperationException("No application to clone is given."), false).ConfigureAwait(false);
            // OverwriteBehavior.Fail is passed, so the import is not told to overwrite; the
            // returned id is the new application's id, which is logged below.
            var id = await package.ImportAsync(this.NewApplicationName, this.RaftName, OverwriteBehavior.Fail, false, this.CreatedByUserName, context.Log, context.CancellationToken).ConfigureAwait(false);
            context.Log.Log(MessageLevel.Information, $"Application {package.Name} cloned as {this.NewApplicationName} (id {id}).");
        }
    }
}
