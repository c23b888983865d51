/*
 * Renders a page listing the versions of one configuration file, newest first, with filters for
 * how many versions to show and which instance was modified. CreateChildControls loads the file to
 * set the title and build the two select lists, then calls GetVersions. GetVersions reloads the
 * same file, checks the view permission against the file's own application, groups the modified
 * instance names under each version and adds one table row per version. CreatePopupHyperlink turns
 * each instance name into a link, and the same select controls feed both the head filter and the
 * banner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [CanonicalUrl("/configuration-files/all-versions")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles)]
    internal sealed class AllConfigurationFileVersionsPage : BuildMasterSimplePage, IApplicationHandler
    {
        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string? InstanceName { get; set; }

        /// <summary>
        /// Kept as a string so the value "all" can be told apart from a number.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? Count { get; set; }

        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// Count is not added, so URLs built here show the default of 25 versions.
        /// </summary>
        public static string BuildUrl(int applicationId, int configurationFileId, string? instanceName = null) => BuildUrlBase<AllConfigurationFileVersionsPage>(applicationId, Arg(nameof(ConfigurationFileId), configurationFileId), Arg(nameof(InstanceName), instanceName));

        protected override void CreateChildControls()
        {
            var configFileInfo = DB.ConfigurationFiles_GetConfigurationFile(ConfigurationFileId, includeInstances: YNIndicator.Yes);

            var file = configFileInfo.ConfigurationFiles_Extended.First();
            // When the file has no name, the title falls back to its path text.
            this.Title = (file.ConfigurationFile_Name ?? file.FilePath_Text) + " Versions";

            var countSelect = new Select(new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())), new Option("all", "all"));
            // The "any" option has an empty value, which GetVersions treats as no instance filter.
            // Ordering is active instances first, then display sequence, then name. Distinct
            // ignores case and keeps the first occurrence, so a name shared by several instances
            // is listed once, at its earliest position.
            var instanceSelect = new Select(
                 new Option("any", ""),
                 configFileInfo.ConfigurationFileInstances_Extended
                    .OrderByDescending(i => i.Active_Indicator)
                    .ThenBy(i => i.Display_Sequence)
                    .ThenBy(i => i.Instance_Name)
                    .Select(i => i.Instance_Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(n => new Option(n))
             );

            // A Count of "100" gives 100, and "all" gives null so no limit is applied. When
            // AH.ParseInt yields null, as when Count is absent, 25 is used.
            var table = GetVersions(this.ConfigurationFileId, this.InstanceName, this.Count == "all" ? null : AH.ParseInt(this.Count) ?? 25);

            // The filter is given the same select objects that appear in the banner, keyed by the
            // query argument names they set.
            this.HeadContent.Add(new SimpleFilter(table) { { "Count", countSelect }, { "InstanceName", instanceSelect } });

            this.MainContent.Add(
                new ApplicationNavigationBanner(
                    this.ApplicationId,
                    this.Title,
                    new BannerSection("Count:", countSelect),
                    new BannerSection("Modified instance:", instanceSelect)
                ) 
                {
                    { "Configuration Files", ConfigurationFileOverviewPage.BuildUrl(this.ApplicationId.Id) }
                },
                new ContentContainer(table)
            );
        }

        private static StyledTable GetVersions(int configurationFileId, string? instanceName = null, int? count = null)
        {
            var configFileInfo = DB.ConfigurationFiles_GetConfigurationFile(configurationFileId, includeInstances: YNIndicator.Yes);
            var file = configFileInfo.ConfigurationFiles_Extended.First();

            const BuildMasterSecuredTask requiredTasks = BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles;
            // This check uses the application of the loaded file, separate from the page-level
            // SecuredTaskRequired attribute.
            if (!WebUserContext.CanPerformTask(requiredTasks, applicationId: file.Application_Id)) throw new SecurityException();

            var table = new StyledTable(new StyledTableHeaderRow("Version", "Modified Instances", "Notes", "Deployed By", "Date")) { ID = "tblVersions" };

            // The group join gives a version with no modified instances an empty list. When an
            // instance filter is set, such versions are dropped, along with any version whose list
            // lacks that name in a case-insensitive match.
            var data = (
                from v in configFileInfo.ConfigurationFileVersions_Combined
                join m in configFileInfo.ConfigurationFileVersions_ModifiedInstances on v.Version_Number equals m.Version_Number into modifiedInstances
                let sortedInstances = modifiedInstances.OrderBy(i => i.Instance_Name).Select(i => i.Instance_Name).ToList()
                where string.IsNullOrEmpty(instanceName) || sortedInstances.Contains(instanceName, StringComparer.OrdinalIgnoreCase)
                orderby v.Version_Number descending
                select new VersionInfo
                {
                    Number = v.Version_Number,
                    Instances = sortedInstances.Join(
                        configFileInfo.ConfigurationFileInstances_Extended,
                        n => n,
                        i => i.Instance_Name,
                        (n, i) => i,
                        StringComparer.OrdinalIgnoreCase
                    ),
                    Notes = v.VersionNotes_Text,
                    UserName = v.Version_CreatedBy_User_Name,
                    Date = v.Version_CreatedOn_Date
                }
            );

            // Take runs after the descending sort, so a count of 25 keeps the 25 highest version
            // numbers.
            if (count != null) data = data.Take(count.Value);

            foreach (var version in data)
            {
                // Links the user may not see are dropped before the commas are interleaved, so no
                // stray separators appear.
                var instances = version.Instances
                    .Select(i => CreatePopupHyperlink(i, version))
                    .Where(h => h.Visible)
                    .Interleave<ISimpleControl>(() => new LiteralHtml(", ", false))
                    .ToArray();

                table.Rows.Add(
                    new StyledTableRow(
                        version.Number,
                        new StyledTableCell((instances.Length == 0) ? new I("(none)") : (object)instances),
                        AH.CoalesceString(version.Notes, "-"),
                        version.UserName,
                        WUtil.FormatUtcDateTime(version.Date)
                    )
                );
            }

            // A count of one means only the header row is present.
            if (table.Rows.Count == 1)
            {
                table.Rows.Add(new StyledTableRow(new StyledTableCell("There are no versions to display.") { ColumnSpan = 5 }));
            }

            return table;
        }

        private static PopupHyperlink CreatePopupHyperlink(ConfigurationFileInstances_Extended i, VersionInfo version)
        {
            // Versions after 1 link to a comparison with the previous version, and this needs the
            // manage task. Version 1 has no predecessor, so it links to a plain view that needs
            // only the view task. Both checks are scoped to the instance's application and
            // environment.
            if (version.Number > 1)
            {
                var link = new PopupHyperlink
                {
                    InnerText = i.Instance_Name,
                    Href = CompareConfigurationFileVersionsPage.BuildUrl(i.ConfigurationFile_Id, i.Instance_Name, version.Number - 1, i.Instance_Name, version.Number)
                };
                link.Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ManageConfigurationFiles, applicationId: i.Application_Id, environmentId: i.Environment_Id);
                return link;
            }
            else
            {
                var link = new PopupHyperlink
                {
                    InnerText = i.Instance_Name,
                    Href = ViewConfigurationFilePage.BuildUrl(i.ConfigurationFile_Id, i.Instance_Name, version.Number)
                };
                link.Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_ViewConfigurationFiles, applicationId: i.Application_Id, environmentId: i.Environment_Id);
                return link;
            }
        }

        private sealed class VersionInfo
        {
            public int Number { get; set; }
            /// <summary>
            /// The query always assigns Instances, so the null-forgiving default is never read.
            /// </summary>
            public IEnumerable<ConfigurationFileInstances_Extended> Instances { get; set; } = null!;
            public string? Notes { get; set; }
            public string? UserName { get; set; }
            /// <summary>
            /// Nullable, and passed as is to WUtil.FormatUtcDateTime.
            /// </summary>
            public DateTime? Date { get; set; }
        }
    }
}
