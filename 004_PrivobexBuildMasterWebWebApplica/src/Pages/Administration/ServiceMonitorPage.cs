/*
 * Builds the administration page that shows the BuildMaster service status, its live output and
 * its task runners, and lets an administrator restart the service or start a runner.
 * CreateChildControls creates a subscription id and puts it in the status URL it hands to the
 * client-side BmServiceMonitorPage entry point. GetServiceStatus uses that id to collect messages
 * queued for this page. On the same call it asks the service messenger for the service status and
 * the state of each runner. Each runner entry carries a RunUrl that calls RunExecuter with the
 * runner's name, and the restart link and restartUrl both call RestartWebApp. The page and each of
 * its Ajax methods require the Admin_ConfigureBuildMaster task.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Resources;
using Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration;

[PageTitle("Service Status")]
[CanonicalUrl("/administration/service-status")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ServiceMonitorPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ServiceMonitorPage>();

    protected override void CreateChildControls()
    {
        // The id ties later GetServiceStatus calls to this page's message queue, so it must be
        // created before statusUrl is built.
        var sessionId = SubscriptionMessenger.CreateSubscription();

        // An empty Div with the live-output class, placed in the output table; nothing in this
        // class fills it.
        var ctlOutput = new Div { Class = "live-output" };

        // Stays null unless high availability mode is on and a fetched node is both live and
        // primary; null hides the cluster InfoBox below.
        ClusterNodes_Extended primaryNode = null;
        if (BuildMasterConfig.Service.HighAvailabilityMode)
            primaryNode = DB.ClusterNodes_GetNodes("S").FirstOrDefault(n => n.Live_Indicator && n.Primary_Indicator);

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title, []),
            new ContentContainer(
                InfoBox.Info(
                    new P("The BuildMaster service performs executions (builds, deployments, etc.) and other background tasks including agent updates and retention policies. ",
                    "This page shows the service status, service output, and lists the task runners that are currently defined in the system. " +
                    "See the ")),
                new InfoBox(InfoBoxType.Information, new P($"BuildMaster is running as a cluster. Most of these tasks will be run by the primary node, which is currently {primaryNode?.Node_Name}.")) { Visible = primaryNode != null },
                new KnockoutContainer(this)
                {
                    EntryPoint = "BmServiceMonitorPage",
                    AdditionalDependencies = { WebResources.RestartMan_js },
                    InputArguments = new
                    {
                        statusUrl = $"{Ajax.GetUrl(GetServiceStatus)}?sessionId={sessionId}",
                        restartUrl = Ajax.GetUrl(RestartWebApp),
                        messengerName = BuildMasterServiceMessenger.ServiceName,
                        webAppStartupTime = HealthHandler.StartupTime
                    }
                },
                new TitledContainer(
                    new TitledContainerHeading("Local Service Output", new ActionHyperLink(ActionHandlerDirective.Create(RestartWebApp), "Restart Service")),
                    new StyledTable(
                        new StyledTableRow(ctlOutput)
                    )
                )
            )
        );
    }

    /// <summary>
    /// The other nodes are told first because RestartProcess restarts this process, and nothing
    /// after it can be relied on to run.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    private static void RestartWebApp()
    {
        // a service in another process (or on other nodes) restarts too; one that can't be reached doesn't keep this one from restarting
        try
        {
            BuildMasterServiceMessenger.RestartNodes();
        }
        catch (Exception ex)
        {
            Logger.Warning("The service could not be told to restart; restart it by hand. The error is: " + ex.Message);
        }
        // Runs whether or not the messenger call succeeded, so a failed notice still restarts this
        // process.
        RestartMan.RestartProcess();
    }

    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    private static async Task<object> GetServiceStatus(string sessionId)
    {
        // Guid.Parse throws FormatException when sessionId is not a GUID. A null result from
        // GetMessages is treated as no messages further down.
        var newMessages = SubscriptionMessenger.GetMessages(Guid.Parse(sessionId));

        var statusInfo = await BuildMasterServiceMessenger.GetStatusAsync();

        var executers = await BuildMasterServiceMessenger.GetExecuterStatusAsync();

        // IsStarting and ExecutersEmpty are sent as false on every call.
        return new
        {
            ServiceStatus = statusInfo.Status.ToString(),
            ServiceError = statusInfo.ErrorText,
            IsStarting = false,
            ExecutersEmpty = false,
            Executers = executers.Select(
                e => new
                {
                    e.TaskRunnerName,
                    LastRunTime = WUtil.FormatUtcDateTime(e.LastRunTime?.UtcDateTime) ?? "never",
                    NextRunTime = WUtil.FormatUtcDateTime(e.NextRunTime?.UtcDateTime) ?? "never",
                    RunUrl = Ajax.GetUrl(RunExecuter) + "?name=" + Uri.EscapeDataString(e.TaskRunnerName),
                    Subtasks = e.Subtasks.Select(
                        t => new
                        {
                            t.Id,
                            StartTime = WUtil.FormatUtcDateTime(t.StartTime.UtcDateTime),
                            RunTime = GetTimeSpanText(DateTimeOffset.Now - t.StartTime),
                            t.Description
                        }
                    )
                }
            ),
            AllOutput = (newMessages ?? []).Select(
                m => new
                {
                    type = m.Level switch
                    {
                        MessageLevel.Debug => "debug",
                        MessageLevel.Information => "info",
                        MessageLevel.Warning => "warning",
                        MessageLevel.Error => "error",
                        _ => string.Empty
                    },
                    text = m.Message
                }
            )
        };
    }

    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    private static void RunExecuter(AhHttpContext context)
    {
        var name = context.Request.QueryString["name"];
        // A missing or empty name ends the request without contacting the service.
        if (string.IsNullOrEmpty(name))
            return;

        BuildMasterServiceMessenger.RunExecuter(name, null);
    }

    private static string GetTimeSpanText(TimeSpan timeSpan)
    {
        var totalSeconds = timeSpan.TotalSeconds;
        // The minutes are cut down to a whole number by the long cast, and the seconds are the
        // remainder with two decimals. For example, 61.237 s gives 61.237/60 = 1.02, which becomes
        // 1, and 61.237 % 60 = 1.237, which becomes "1.24", so the text is "1min 1.24s".
        return $"{(long)(totalSeconds / 60):0}min {totalSeconds % 60:0.00}s";
    }

    protected override void AddSideBySideResources()
    {
        // Loads the page's own script from its fixed path next to the page.
        this.IncludeClientResource(new JavascriptResource("/pages/administration/servicemonitorpage.cs.js"));
    }
}
