/*
 * Schedule presets: daily, weekly, monthly, or a custom cron expression.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors
{
    internal enum SimpleCronExpressionType
    {
        Daily,
        Weekly,
        Monthly,
        Custom
    }
}
