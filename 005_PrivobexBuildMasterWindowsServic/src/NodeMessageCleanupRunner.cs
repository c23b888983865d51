/*
 * Every ten minutes, on any node rather than only the primary, purges node messages older than a
 * five-minute cutoff, along with processed ones as its log says, then logs how many went.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication
{
    [DisplayName("Node Message Cleanup")]
    [Description("When running in a High Availability configuration, purges old control messages sent between nodes.")]
    internal sealed class NodeMessageCleanupRunner : TaskRunner
    {
        public override TimeSpan TimedInterval => new(0, 10, 0);
        public override bool ExecuteOnlyWhenPrimary => false;

        protected override async Task RunAsync(object? arguments, CancellationToken cancellationToken)
        {
            // The cutoff is five minutes before now in UTC.
            var oldTimestamp = DateTime.UtcNow.Subtract(new TimeSpan(0, 5, 0));

            this.LogDebug($"Purging processed node messages and messages older than {oldTimestamp}...");

            // A null count is treated as zero, which logs "No messages to purge."
            int numDeleted = await DB.NodeMessages_PurgeMessagesAsync(oldTimestamp) ?? 0;

            this.LogDebug(numDeleted switch
            {
                0 => "No messages to purge.",
                1 => "Deleted 1 message.",
                _ => $"Deleted {numDeleted} messages."
            });
        }
    }
}
