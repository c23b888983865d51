/*
 * Renders a filterable table of configuration file deployments for one application.
 * CreateChildControls reads the optional query-string filters and turns Count into a row limit. It
 * passes them to GetDeployments, which checks the view task for that application, queries the
 * deployments and builds one row per deployment. It then builds selects for count, file and
 * server, binds them to a SimpleFilter over the table in the page head, and shows them in the
 * application banner above the table. GetDeployedByControl fills the Deployed By column with
 * either an execution link or a user name.
 */
using System;
using System.Linq;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles;

[CanonicalUrl("/configuration-files/deployment-history")]
[PageTitle("Configuration File Deployment History")]
[SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)]
internal sealed class ConfigurationFileDeploymentHistoryPage : BuildMasterSimplePage, IApplicationHandler
{
    /// <summary>
    /// Optional filter; when absent, null is passed on to the deployment query for the file.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? ConfigurationFileId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? ServerId { get; set; }
    /// <summary>
    /// Kept as a string so the literal "all" can be told apart from a numeric limit.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string Count { get; set; }

    public ApplicationId ApplicationId { get; set; }

    /// <summary>
    /// Each optional filter is passed under its property name, so it lines up with the matching
    /// query-string argument.
    /// </summary>
    public static string BuildUrl(int applicationId, int? configurationFileId = null, int? serverId = null)
    {
        return BuildUrlBase<ConfigurationFileDeploymentHistoryPage>(applicationId, Arg(nameof(ConfigurationFileId), configurationFileId), Arg(nameof(ServerId), serverId));
    }

    protected override void CreateChildControls()
    {
        // Count is mapped before the query: "all" becomes null, for no limit. Any other text goes
        // through AH.ParseInt, and a null result falls back to 25. For example, "100" gives 100
        // and a missing value gives 25.
        StyledTable deployments = GetDeployments(
            applicationId: ApplicationId.Id,
            configurationFileId: ConfigurationFileId,
            serverId: ServerId,
            count: Count == "all" ? null : (AH.ParseInt(Count) ?? 25)
        );

        var configFiles = DB.ConfigurationFiles_GetConfigurationFiles(ApplicationId).ConfigurationFiles_Extended.ToList();

        // Pairs each file with the number of files sharing its display name, compared
        // case-insensitively. The display name is ConfigurationFile_Name, or FilePath_Text when
        // the name is null.
        var counts = configFiles.GroupJoin(configFiles, c => c.ConfigurationFile_Name ?? c.FilePath_Text, c => c.ConfigurationFile_Name ?? c.FilePath_Text, (c1, c2) => new { Cfg = c1, Count = c2.Count() }, StringComparer.OrdinalIgnoreCase);

        // The numeric options use the number as their text; "all" matches the special value
        // handled in the count mapping above.
        var selCount = new Select(
            new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())),
            new Option("all", "all")
        );

        // The empty value on "any" leaves ServerId unset, so no server filter applies. Deleted
        // servers are excluded from the choices.
        var selServer = new Select(
            new Option("any", ""),
            (from s in DB.Servers_GetServers(includeDeleted: YNIndicator.No)
             select new Option(s.Server_Name, s.Server_Id.ToString()))
        );

        // Options are ordered by the same display name shown as their text, and their values are
        // file ids that feed ConfigurationFileId.
        var selConfigFile = new Select(
            new Option("any", ""),
            (from c in counts orderby c.Cfg.ConfigurationFile_Name ?? c.Cfg.FilePath_Text 
             select new Option(c.Cfg.ConfigurationFile_Name ?? c.Cfg.FilePath_Text, c.Cfg.ConfigurationFile_Id.ToString()))
        );

        // Keys are the query-string property names, so each select is tied to the argument it
        // sets.
        var filter = new SimpleFilter(deployments) {
            { nameof(Count), selCount },
            { nameof(ConfigurationFileId), selConfigFile },
            { nameof(ServerId), selServer }
        };

        HeadContent.Add(filter);

        MainContent.Add(
            new ApplicationNavigationBanner(
                ApplicationId,
                this.Title,
                new BannerSection("Count:", selCount),
                new BannerSection("File:", selConfigFile),
                new BannerSection("Server:", selServer)
            )
            {
                { "Configuration Files", ConfigurationFileOverviewPage.BuildUrl(ApplicationId.Id) }
            },
            new ContentContainer(
                deployments
            )
        );
    }

    /// <summary>
    /// Callers pass a null count for no row limit.
    /// </summary>
    private static StyledTable GetDeployments(int applicationId, int? configurationFileId = null, int? serverId = null, int? count = null)
    {
        const BuildMasterSecuredTask task = BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles;
        // Repeats the view-task check against this specific application and throws
        // SecurityException if the user lacks it.
        if (!WebUserContext.CanPerformTask(task, applicationId: applicationId))
            throw new SecurityException();

        var deployments = DB.ConfigurationFiles_GetConfigurationFileDeployments(applicationId, configurationFileId, serverId: serverId, count: count);

        var table = new StyledTable(
            new StyledTableHeaderRow(
                "File",
                "Deployed To",
                "Deployed By",
                "Date"
            )
        )
        {
            ID = "tblDeployments"
        };

        foreach (var deployment in deployments)
        {
            // File shows the name or path plus the version. Deployed To shows the target path, a
            // line break, and then the server with the environment name in parentheses.
            table.Rows.Add(new StyledTableRow(
                new StyledTableCell(
                    deployment.ConfigurationFile_Name ?? deployment.FilePath_Text,
                    " v",
                    deployment.Version_Number
                ),
                new StyledTableCell(
                    deployment.DeployedTo_Path,
                    new LiteralHtml("<br/>"),
                    "on " + deployment.Server_Name + PrivobexLib.Util.ConcatNE(" (", deployment.Environment_Name, ")")
                ),
                GetDeployedByControl(deployment),
                WUtil.FormatUtcDateTime(deployment.DeployedOn_Date)
            ));
        }

        // One row means only the header exists, so a single message cell spanning all four columns
        // replaces the empty body.
        if (table.Rows.Count == 1)
            table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no deployments to display.") { ColumnSpan = 4 }));

        return table;
    }

    private static ISimpleControl GetDeployedByControl(Data.Tables.ConfigurationFileDeployments_Extended deployment)
    {
        // A deployment with an execution came from a run and links to it; the link also needs
        // Releases_ViewRelease. Otherwise the user who deployed is shown as plain text.
        if (deployment.Execution_Id != null)
        {
            return new SecuredLink
            {
                InnerText = deployment.Release_Name + " Build " + deployment.Build_Number,
                Tasks = new[] { BuildMasterSecuredTask.Releases_ViewRelease },
                ApplicationId = deployment.Application_Id,
                Href = ExecutionDetailsPage.BuildUrl(deployment.Execution_Id.Value)
            };
        }

        return new Span(deployment.DeployedBy_User_Name);
    }
}
