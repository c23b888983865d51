using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Task<string> BuildMaster_GetAlertsAsync() => Context.Default.BuildMaster_GetAlertsAsync();

    partial class Context
    {
        /// <summary>
        /// What the notification bar warns of, as one &lt;Alerts&gt; element: the attributes
        /// IgnoreServiceWarning, ErrorsInLog, ServersInErrorStatus and TotalServers, a
        /// &lt;ManualAction&gt; per open manual action and an &lt;Execution&gt; per running
        /// deployment to a pipeline stage.
        /// </summary>
        public Task<string> BuildMaster_GetAlertsAsync() => this.ScalarAsync<string>("BuildMaster_GetAlerts");
    }
}
