/*
 * Shows every database table with its row count and size on an administration page, in a table the
 * user can sort. The rows are loaded once per request in CreateChildControlsAsync. The local Table
 * iterator then sorts that captured list in memory each time the table asks for rows. The sort
 * follows the header key the user clicked. Tables marked Legacy get their name wrapped in an error
 * block that recommends a purge.
 */
using System.Collections.Immutable;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database
{
    [Privobex.Web.PageFree.PageTitle("Database Tables Page")]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/database/tables")]
    [Privobex.Security.SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class DatabaseTablesPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Takes no query arguments. The second tab below uses this URL and marks itself as the
        /// selected tab.
        /// </summary>
        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<DatabaseTablesPage>();
        }

        protected override async Task CreateChildControlsAsync()
        {
            // The using declaration disposes the helper when the method ends. The Table callback
            // below reads only the captured allTables list and never touches the helper.
            using var rubbishMan = DbCleanupMan.Create();
            var allTables = await rubbishMan.GetAllTableRowsAsync(this.Context.CancellationToken);
            var banner = new SimpleAdministrationBanner(Title, []);
            banner.Add("Overview", DatabaseOverviewPage.BuildUrl());
            // Each header's OrderByKey is a nameof string that the switch in Table compares
            // against filter.OrderBy. Changing either side without the other drops that column
            // back to the Name ordering.
            this.MainContent.Add(
                banner,
                new ContentContainer(
                    new SolidTabs(
                        new Tab("Overview", DatabaseOverviewPage.BuildUrl(), false),
                        new Tab("Tables & Data Storage", BuildUrl(), true)
                    ),
                    new AhTable(
                        new AhTableHeaderRow(
                            new AhTableHeaderCell("Name") { OrderByKey = nameof(DbCleanupMan.TableInfo.Name) },
                            new AhTableHeaderCell("Rows") { OrderByKey = nameof(DbCleanupMan.TableInfo.Rows) },
                            new AhTableHeaderCell("Size") { OrderByKey = nameof(DbCleanupMan.TableInfo.Size) }
                        ),
                        []
                    ) { AllowOrdering = true, GetRowsAsync = Table }
                ));
            // This is assigned to GetRowsAsync and closes over allTables, so each call only
            // re-sorts and re-renders the same snapshot without running a new query.
            async IAsyncEnumerable<AhTableRow> Table(AhTableFilter filter, [System.Runtime.CompilerServices.EnumeratorCancellation] System.Threading.CancellationToken token)
            {
                var values = allTables.AsEnumerable();
                // Any OrderBy value other than Rows or Size, null included, falls through to
                // ordering by Name. For example, OrderBy "Size" with Descending true puts the
                // largest table first.
                values = filter.OrderBy switch
                {
                    nameof(DbCleanupMan.TableInfo.Rows) => filter.Descending ? values.OrderByDescending(t => t.Rows) : values.OrderBy(t => t.Rows),
                    nameof(DbCleanupMan.TableInfo.Size) => filter.Descending ? values.OrderByDescending(t => t.Size) : values.OrderBy(t => t.Size),
                    _ => filter.Descending ? values.OrderByDescending(t => t.Name) : values.OrderBy(t => t.Name),
                };
                foreach (var t in values)
                {
                    object name = t.Name;
                    // Only the displayed text is formatted; the sort above used the raw Size, so
                    // ordering is numeric rather than by the formatted string.
                    object size = WUtil.FormatSize(t.Size);
                    if (t.Legacy)
                    {
                        name = new InfoBlock(InfoBlockType.Error, name) { Title = "Legacy Table (purge recommended)", Solid = false };
                    }
                    // N0 adds group separators and no decimals; for example, 1234567 rows shows as
                    // "1,234,567" under an en-US culture.
                    yield return new AhTableRow(name, $"{t.Rows:N0}", size);
                }
            }
        }

    }
}
