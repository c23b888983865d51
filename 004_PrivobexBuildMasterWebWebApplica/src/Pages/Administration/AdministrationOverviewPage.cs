/*
 * Builds the administration landing page. A left column holds titled blocks of links grouped by
 * area. A right column holds unread notifications, a live service status panel, a cluster health
 * summary, and log and reference links. Most links are gated on a secured task: a user who lacks
 * that task sees the link greyed out and inert rather than removed. A licensing warning sits above
 * both columns and is visible only for an expired or invalid key. The helpers build fresh controls
 * on each call and share no state beyond static configuration, the database and the current user
 * context.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Calendars26.Admin;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Functions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Reference.Operations;
using Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration;

[Privobex.Licensing.LicenseNotRequired]
[CanonicalUrl("/administration")]
[PageTitle("Administration Overview")]
internal sealed partial class AdministrationOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Produces the canonical "/administration" address from the page's attributes, so callers
    /// elsewhere never hard-code the path.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<AdministrationOverviewPage>();

    /// <summary>
    /// Assembles the whole page in one pass. The only awaited step is the service status query; the
    /// other blocks, including the database reads for notifications and cluster nodes, run
    /// synchronously while the control tree is built.
    /// </summary>
    protected override async Task CreateChildControlsAsync()
    {
        // The order of arguments here is the render order: banner, licensing warning, then a left
        // Div of link blocks and a right Div of status panels, both inside the "admin-overview"
        // container.
        this.MainContent.AddRange(
            new Banner("Administration Overview"),
            new ContentContainer(
                this.CreateLicensingWarningsControl(),
                new Div(
                    new Div(
                        new AdminBlock(
                            "Security & Authentication",
                            new AdminBlockLink("Manage Security", Security.UserDirectories.ManageUserDirectoriesPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("API Keys & Access Logs", ApiKeys.ApiKeysOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink(
                                BuildMasterSecuredTask.Credentials_ViewCredentials,
                                ("Services & Credentials", Credentials.ListSecureCredentialsPage.BuildUrl(), false),
                                ("Resources", ListSecureResourcesPage.BuildUrl(), false)
                            ),
                            new AdminBlockLink("ProGet Integration", ProGetConnectionsOverviewPage.BuildUrl(), BuildMasterSecuredTask.Credentials_ViewCredentials)
                        ),
                        new AdminBlock(
                            "Applications",
                            new AdminBlockLink("Application Groups", Applications.GroupsOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink(
                                BuildMasterSecuredTask.Applications_ManageApplication,
                                ("Deactivate", Applications.PurgeApplicationPage.BuildUrl(deactivate: true), true),
                                ("Purge", Applications.PurgeApplicationPage.BuildUrl(deactivate: false), true)
                            ),
                            new AdminBlockLink(
                                BuildMasterSecuredTask.Admin_ManageSecurity,
                                ("Backup", BackupAllApplicationsPage.BuildUrl(), true),
                                ("Restore", RestoreApplicationPage.BuildUrl(), true)
                            )
                        ),
                        new AdminBlock(
                            "Global Components",
                            new AdminBlockLink("Variables", Administration.Variables.SystemVariablesOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("Manage Calendars", ListCalendarsPage.BuildUrl(), null),
                            new AdminBlockLink("Legacy Release Calendars (deprecated)", Administration.Calendars.ManageCalendarsPage.BuildUrl(), null),
                            new AdminBlockLink("Pipelines", Pipelines.ListPipelinesPage.BuildUrl(), BuildMasterSecuredTask.Admin_ConfigureBuildMaster),
                            new AdminBlockLink("Script & Assets", Scripts.ListScriptsPage.BuildUrl(), BuildMasterSecuredTask.Admin_ConfigureBuildMaster),
                            new AdminBlockLink("Resource Monitors & Scheduled Jobs", ListResourceMonitorsPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("Image-based Services (containerized builds)", ImageBasedServices.ManageImageBasedServicesPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity)
                        ),
                        new AdminBlock(
                            "Infrastructure",
                            new AdminBlockLink("Servers", Pages.Infrastructure.Servers.ListServersPage.BuildUrl(), BuildMasterSecuredTask.Infrastructure_ManageInfrastructure),
                            new AdminBlockLink("Roles", ServerRoles.ListServerRolesPage.BuildUrl(), BuildMasterSecuredTask.Infrastructure_ManageInfrastructure),
                            new AdminBlockLink("Environments", Pages.Infrastructure.Environments.ListEnvironmentsPage.BuildUrl(), BuildMasterSecuredTask.Infrastructure_ManageInfrastructure),
                            new AdminBlockLink(
                                BuildMasterSecuredTask.Infrastructure_ManageInfrastructure,
                                ("Import", Administration.Infrastructure.ImportInfrastructurePage.BuildUrl(), true),
                                ("Export", Administration.Infrastructure.ExportInfrastructurePage.BuildUrl(), true),
                                ("Sync", Administration.Infrastructure.InfrastructureSyncSettingsPage.BuildUrl(), true)
                            ),
                            new AdminBlockLink("Agent Listeners", AgentListener.AgentListenerDashboard.BuildUrl(), BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)
                        ),
                        new AdminBlock(
                            "Storage",
                            new AdminBlockLink("Artifacts", Applications.ListArtifactsPage.BuildUrl(), BuildMasterSecuredTask.Builds_ViewBuild),
                            new AdminBlockLink("Raft Repositories", ListRaftsPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("Retention Policies", Administration.Retention.RetentionPoliciesOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity)
                        ),
                        new AdminBlock(
                            "Software Configuration",
                            new AdminBlockLink("License Key & Activation", Administration.Licensing.LicensingOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("Software & Database Overview", Administration.Database.DatabaseOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("BuildMaster Updates", UpdatesPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity, modal: true)
                        ),
                        new AdminBlock(
                            "System Configuration",
                            new AdminBlockLink("HTTP/S & Certificate Settings", Administration.WebServer.HttpSettingsPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("Proxy Settings", ProxyConfigurationPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity, modal: true),
                            new AdminBlockLink("SMTP Settings", SmtpConfigurationPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity, modal: true),
                            new AdminBlockLink("Extensions", Administration.Extensions.ExtensionsOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                            new AdminBlockLink("Announcement Banner", ConfigureAnnouncementBannerPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity, modal: true),
                            new AdminBlockLink("Prepare for Shutdown", PrepareForShutdownPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity, modal: true),
                            new AdminBlockLink("Advanced Settings", AllSettingsPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity)
                        )
                    ) { Class = "left" },
                    new Div(
                        new NotificationsBlock() { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ManageSecurity) },
                        await CreateServiceContainerAsync(),
                        CreateClusterContainer(),
                        new TwoColumnContainer(
                            new AdminBlock(
                                "Additional Logs & Events",
                                new AdminBlockLink("Diagnostic Center", global::Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs.DiagnosticCenterPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                                new AdminBlockLink("Executions", Executions.ListExecutionsPage.BuildUrl(), null),
                                new AdminBlockLink("Event Log", Events.EventsOverviewPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity),
                                new AdminBlockLink("API Access Logs", ApiKeys.ApiKeyLogsPage.BuildUrl(), BuildMasterSecuredTask.Admin_ManageSecurity)
                            ),
                            new AdminBlock(
                                "Reference Documentation",
                                new AdminBlockLink("Operations", OperationsListingPage.BuildUrl(), null),
                                new AdminBlockLink("Native API", ApiReferencePage.BuildUrl(), null),
                                new AdminBlockLink("Functions", FunctionsListingPage.BuildUrl(), null)
                            )
                        )
                    ) { Class = "right" }
                ) { Class = "admin-overview" }
            )
        );
    }

    /// <summary>
    /// Always returns a control, even when no warning applies, so it can sit directly in the
    /// constructor list above. It starts hidden and is made visible only when one of the two
    /// license checks adds content.
    /// </summary>
    private ISimpleControl CreateLicensingWarningsControl()
    {
        // The warning box is built empty and hidden; each branch below fills it and flips Visible,
        // so a valid license yields an invisible, empty box.
        var container = InfoBox.Warning();
        container.Visible = false;

        // Expiry is tested before general validity, so an expired key shows only the expiry
        // message even if the key would also fail the validity check.
        if (LicensingInformation.Current.IsLicenseKeyExpired)
        {
            container.Controls.Add(new H2("Your license has expired!"));

            container.Controls.Add(
                new P(
                    "A valid license key is required to use BuildMaster. See our guide on ",
                    PrivobexDotComLinks.LicenseSelfServiceKb1810(),
                    " for assistance with renewing your license. If this is an emergency, please generate a trial key at ",
                    new A("my.vendor.example")
                    {
                        Href = "https://my.vendor.example/?utm_source=buildmaster&utm_medium=product&utm_campaign=buildmaster7"
                    },
                    " and contact Privobex support with any questions."
                )
            );
            // Visibility is switched on only after the heading and paragraph are added; both
            // branches follow the same fill-then-show pattern.
            container.Visible = true;
        }
        else if (!LicensingInformation.Current.IsValid)
        {
            container.Controls.Add(new H2("Your license is invalid"));
            container.Controls.Add(
                new P(
                    "A valid license key is required to use BuildMaster. See our guide on ",
                    PrivobexDotComLinks.LicenseSelfServiceKb1810(),
                    " for assistance with creating your license."
                )
            );
            container.Visible = true;
        }

        return container;
    }

    /// <summary>
    /// Decides between querying the background service for live status and showing a configuration
    /// warning. The decision rests on the clustering flags and the messenger endpoint scheme.
    /// </summary>
    private static async Task<ISimpleControl> CreateServiceContainerAsync()
    {
        var serviceContainer = new SimplePageControl();

        if ((!BuildMasterConfig.Service.HighAvailabilityMode && !BuildMasterConfig.Web.LoadBalancingMode) || (BuildMasterConfig.Service.MessengerEndpoint?.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) ?? false))
        {
            // The only await on the page; CreateChildControlsAsync waits for this before the
            // remaining right-column controls are placed.
            var info = await BuildMasterServiceMessenger.GetStatusAsync();

            serviceContainer.Controls.Add(
                new Div(
                    new H2("BuildMaster Service Status"),
                    new Div(
                        new Div { Classes = { "service-status-icon", info.Status == ExtendedServiceStatus.Running ? "success" : "error" } },
                        new Div(
                            new H3(info.Status.ToString()),
                            (info.Status != ExtendedServiceStatus.Running ? info.ErrorText ?? "Service is not currently running" : "Service appears to be OK")
                        ),
                        new ButtonLink(ServiceMonitorPage.BuildUrl(), "Manage Service") { Classes = { "button", "solid", "grey" }, Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ManageSecurity) }
                    ) { Class = "details" }
                ) { Class = "service-status" }
            );
        }
        else
        {
            serviceContainer.Controls.Add(
                new Div(
                    new H2("BuildMaster Service Status"),
                    InfoBox.Warning("This BuildMaster instance is configured for Load Balancing and/or High Availability, which means that the web application nodes cannot communicate with the service nodes unless you ", "configure the service messenger to work over TCP.")
                )
            );
        }

        return serviceContainer;
    }

    /// <summary>
    /// Summarizes cluster health from the node rows in the database. Service nodes have type code
    /// "S" and web nodes have type code "W". High-availability checks set the status first, and
    /// load-balancing checks then adjust it.
    /// </summary>
    private static ISimpleControl CreateClusterContainer()
    {
        var clusterContainer = new SimplePageControl();

        var dbNodes = DB.ClusterNodes_GetNodes();
        // FailoverStaleTimer is read as minutes because TimeSpan(hours, minutes, seconds) takes it
        // as the middle argument. With a value of 5, a service node last updated six minutes ago
        // falls before staleTime and counts as stale.
        var staleTime = DateTime.UtcNow - new TimeSpan(0, BuildMasterConfig.Service.FailoverStaleTimer, 0);
        var activePrimaryCount = dbNodes.Count(s => s.NodeType_Code == "S");
        var primaryServicesStale = dbNodes.Count(s => s.NodeType_Code == "S" && s.LastUpdated_Date < staleTime);
        // True only when exactly one service node carries the primary flag and there is more than
        // one service node in total. A single primary with no other service node therefore reads
        // as having no primary service.
        var hasPrimaryService = dbNodes.Count(s => s.NodeType_Code == "S" && s.Primary_Indicator) == 1 && activePrimaryCount > 1;
        // A web node counts as active if it reported within the last 24 hours, which is a fixed
        // window independent of the failover timer.
        var activeWebServerCount = dbNodes.Count(s => s.NodeType_Code == "W" && s.LastUpdated_Date > DateTime.UtcNow.AddDays(-1));

        var someServicesNotActive = primaryServicesStale > 0;

        string status;
        string statusText;
        string details;

        // Outside both clustering modes the else branch reports "Not Configured". Inside them,
        // status starts as "info"/"Unknown" with empty details, and each enabled mode then refines
        // it.
        if (BuildMasterConfig.Service.HighAvailabilityMode || BuildMasterConfig.Web.LoadBalancingMode)
        {
            details = "";
            statusText = "Unknown";
            status = "info";

            if (BuildMasterConfig.Service.HighAvailabilityMode)
            {
                if (!hasPrimaryService)
                {
                    status = "error";
                    statusText = "Unhealthy";
                    // When the primary check fails, the message depends on the service node count.
                    // With exactly one service node the problem is the missing secondaries; with
                    // zero, or several but no single primary, the message reports no primary.
                    details = activePrimaryCount == 1 ? "No secondary service nodes available." : "No primary service node available.";
                }
                else if (someServicesNotActive)
                {
                    status = "warning";
                    statusText = "At Risk";
                    details = "Some service nodes are not available.";
                }
                else
                {
                    status = "success";
                    statusText = "Healthy";
                    details = "All service nodes are available.";
                }
            }

            // Load-balancing results are merged into the high-availability result, never
            // overriding an "error" or an existing "warning". For example, HA healthy with one
            // active web server becomes "warning"/"At Risk" with both detail sentences appended.
            if (BuildMasterConfig.Web.LoadBalancingMode)
            {
                if (activeWebServerCount < 2)
                {
                    // Only the milder states are downgraded to "At Risk"; an HA "error" stays
                    // "Unhealthy" even when load balancing also looks inactive.
                    if (status == "success" || status == "info")
                    {
                        status = "warning";
                        statusText = "At Risk";
                    }

                    details += " Load balancing appears inactive.";
                }
                else
                {
                    // With load balancing alone and at least two active web servers, the status
                    // becomes "Healthy". When HA is also on, the HA verdict stands and only the
                    // server count is appended.
                    if (!BuildMasterConfig.Service.HighAvailabilityMode)
                    {
                        status = "success";
                        statusText = "Healthy";
                    }

                    // Details are concatenated with a leading space. In load-balancing-only mode
                    // with three servers, the text is " Load balancing across 3 servers.".
                    details += $" Load balancing across {activeWebServerCount} servers.";
                }
            }
        }
        else
        {
            status = "info";
            statusText = "Not Configured";
            details = "BuildMaster is not configured as a cluster.";
        }

        clusterContainer.Controls.Add(
            new Div(
                new H2("BuildMaster Cluster Overview"),
                new Div(
                    new Div { Classes = { "service-status-icon", status } },
                    new Div(
                        new H3(statusText),
                        details
                    ),
                    new ButtonLink(Administration.ClusterManagement.ClusterManagementPage.BuildUrl(), "More Info") { Class = "button solid grey" }
                ) { Class = "details" }
            ) { Class = "service-status" }
        );

        return clusterContainer;
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    protected override void AddSideBySideResources()
    {
        // Pulls in the page-specific stylesheet alongside the page's own resources.
        this.IncludeClientResource(new StylesheetResource("/pages/administration/administrationoverviewpage.cs.css"));
    }

    /// <summary>
    /// A titled block of links, drawn as the notifications block is.
    /// </summary>
    private sealed class AdminBlock : Div
    {
        /// <summary>
        /// Takes any number of links and renders them as a heading over an unordered list; an empty
        /// links array gives a heading with an empty list.
        /// </summary>
        public AdminBlock(string title, params AdminBlockLink[] links)
        {
            this.Classes.Add("admin-block");
            // The cast works because AdminBlockLink derives from Li and arrays of a derived
            // reference type convert to IEnumerable of the base type.
            this.Controls.AddRange(new H2(title), new Ul((IEnumerable<Li>)links));
        }
    }

    /// <summary>
    /// A list item holding one link, or several links that share one permission check. With a null
    /// task the links are always live; otherwise each link is live only if the current user can
    /// perform the task.
    /// </summary>
    private sealed class AdminBlockLink : Li
    {
        public AdminBlockLink(string text, string href, BuildMasterSecuredTask? task, bool modal = false)
        {
            // Modal links use ModalHyperLink, which is assignable to A, so the rest of the
            // constructor treats both kinds of link alike.
            A? element = !modal
                ? new A()
                : new ModalHyperLink();

            element.InnerText = text;

            if (task != null)
            {
                // A denied user still sees the text, but with the "disabled" class and "#" as the
                // target, so the entry keeps its place in the list without navigating anywhere.
                if (!WebUserContext.CanPerformTask(task.Value))
                {
                    element.Classes.Add("disabled");
                    element.Href = "#";
                }
                else
                {
                    element.Href = href;
                }
            }
            else
            {
                element.Href = href;
            }

            this.Controls.Add(element);
        }

        /// <summary>
        /// Places several links in one list item under one permission. For example, Deactivate and
        /// Purge are both gated by Applications_ManageApplication and render as "Deactivate |
        /// Purge".
        /// </summary>
        public AdminBlockLink(BuildMasterSecuredTask? task, params (string Text, string Href, bool modal)[] links)
        {
            for (int i = 0; i < links.Length; i++)
            {
                A? element;

                if (links[i].modal)
                {
                    element = new ModalHyperLink();
                }
                else
                {
                    element = new A();
                }

                element.InnerText = links[i].Text;

                if (task != null)
                {
                    // The permission check is repeated per link but uses the same task, so all
                    // links in the item are enabled or disabled together.
                    if (!WebUserContext.CanPerformTask(task.Value))
                    {
                        element.Classes.Add("disabled");
                        element.Href = "#";
                    }
                    else
                    {
                        element.Href = links[i].Href;
                    }
                }
                else
                {
                    element.Href = links[i].Href;
                }

                // The separator is added only between links, so a single tuple renders with no " |
                // " and an empty array renders an empty item.
                if (i > 0)
                    this.Controls.Add(" | ");

                this.Controls.Add(element);
            }
        }
    }

    /// <summary>
    /// Lists up to five unread notifications with their creation times. Its constructor queries the
    /// database when the block is built, including when the page then hides it for users without
    /// Admin_ManageSecurity.
    /// </summary>
    private sealed class NotificationsBlock : Div
    {
        public NotificationsBlock()
        {
            this.Classes.Add("admin-block");

            // The count of 5 and unreadOnly limit this to a short preview; the "View All" button
            // leads to the full list.
            var notifications = DB.Notifications_GetNotifications(5, unreadOnly: true);

            this.Controls.AddRange(
                new H2("Notifications"),
                new AhTable(
                    from l in notifications
                    select new AhTableRow(
                        new A(Notifications.ViewNotificationPage.BuildUrl(l.Notification_Id), l.Subject_Text.Length > 100 ? l.Subject_Text.Substring(0, 97) + "..." : l.Subject_Text).ToModalLink(),
                        new AhTableCell(l.Created_Date.FormatUtcDateTime()) { Style = "text-align: right;" }
                    )
                )
                {
                    // The table and the info block have opposite visibility conditions, so exactly
                    // one of them shows: the table when notifications exist, the "no
                    // notifications" block when none do.
                    Visible = notifications.Count > 0
                },
                new InfoBlock("There are no notifications.")
                {
                    BlockType = InfoBlockType.Warning,
                    Solid = false,
                    Visible = notifications.Count == 0
                },
                new ActionButtonContainer(
                    new ButtonLink(Notifications.NotificationsOverviewPage.BuildUrl(), "View All") { Classes = { "grey" } }
                )
                {
                    // The "View All" button shows only when there is at least one unread
                    // notification to preview.
                    Visible = notifications.Count > 0
                }
            );
        }
    }
}
