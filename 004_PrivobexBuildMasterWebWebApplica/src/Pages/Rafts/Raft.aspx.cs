/*
 * Builds the admin pages for browsing rafts and their items: a picker for the kind of raft to
 * create, a popup showing one stored item version as raw text, and shared helpers that load raft
 * items and turn them into folder-style listings. Item names are slash-separated paths, and the
 * helpers fake folders by grouping names on the segment right after the current path. A name
 * ending in "/#" holds that folder's description text and is not listed as an item. Both table
 * builders take callbacks for folder links and item rows, so each page can supply its own links
 * and columns.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts
{
    internal static class RaftItemsUtil
    {
        /// <summary>
        /// Allows only the listed folder-capable item types, each of which requires raft management
        /// rights; any other type throws ArgumentException before any privilege check is made.
        /// </summary>
        public static void ValidateFolderPrivileges(RaftItemType itemType)
        {
            switch (itemType)
            {
                case RaftItemType.PackageDeploymentActions:
                case RaftItemType.QueryOperations:
                case RaftItemType.ReleaseSources:
                case RaftItemType.ReleaseTemplates:
                case RaftItemType.ServerOperations:
                case RaftItemType.DeploymentTemplates:
                case RaftItemType.LegacyReleaseCreationOperations:
                    WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Rafts_ManageRafts);
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// A new span is made for each link because a control can only sit in one place in the
        /// tree; the text variation selector keeps the glyph monochrome so the color applies.
        /// </summary>
        private static Span CreateFolderIcon() => new("📂\uFE0E ") { Style = @"font-family: ""Segoe UI Symbol"";color:#48729d;" };

        /// <summary>
        /// Splits items under basePath into subfolders and direct items. For basePath "scripts/",
        /// both "scripts/build/a" and "scripts/build/x/y" yield folder "build", since only the
        /// first slash after the base counts. In a non-default raft the key becomes "Name::build",
        /// so the same folder name in two rafts gives two entries. Keys ignore case, so "Build" and
        /// "build" merge into the first one seen.
        /// </summary>
        private static (Dictionary<string, (string namePrefix, string itemName, string description, RaftId raftId)> folders, List<RaftItemLoadResults> items) ExtractFolderItems(IEnumerable<RaftItemLoadResults> raftItems, string basePath)
        {
            var remainingItems = new List<RaftItemLoadResults>();
            var availableFolders = new Dictionary<string, (string namePrefix, string itemName, string description, RaftId raftId)>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in raftItems)
            {
                if (!item.ItemName.StartsWith(basePath)) continue;

                var slashPos = item.ItemName.IndexOf('/', basePath.Length);
                string subfolder = slashPos == -1 ? null : item.ItemName[basePath.Length..slashPos];
                var raftPrefix = item.RaftItemId.RaftId.IsDefault ? "" : $"{item.RaftItemId.RaftId.Name}::";
                string folderKey = raftPrefix + subfolder;

                if (subfolder != null)
                {
                    if (!availableFolders.ContainsKey(folderKey))
                        availableFolders[folderKey] = (raftPrefix, subfolder, null, item.RaftItemId.RaftId);

                    // The folder entry may already exist from an earlier item, so the tuple is
                    // read, changed and stored back; tuples in a dictionary are copies and can't
                    // be edited in place.
                    if (item.ItemName.Equals(basePath + subfolder + "/#", StringComparison.OrdinalIgnoreCase))
                    {
                        var folderInfo = availableFolders[folderKey];
                        folderInfo.description = item.Item.ReadAllText();
                        availableFolders[folderKey] = folderInfo;
                    }
                }
                else
                {
                    var shortName = item.ItemName[basePath.Length..];
                    // "scripts/#" is the description of the current folder itself, not an item.
                    if (shortName != "#") 
                        remainingItems.Add(item);
                }
            }

            return (availableFolders, remainingItems);
        }

        public static StyledTable CreateRaftItemsTable(string itemName, string currentPath, RaftId currentRaftId, IEnumerable<RaftItemLoadResults> raftItems, StyledTableHeaderRow ctlHeaderRow, Func<string, RaftId, string> folderUrlFactory, Func<RaftItemLoadResults, string, StyledTable, StyledTableRow> itemRowFactory)
        {
            var ctlTable = new StyledTable(ctlHeaderRow);
            var colSpan = ctlHeaderRow.Cells.Count;
            var folderRows = new List<StyledTableRow>();
            var itemRows = new List<StyledTableRow>();
            // Trimming and adding one slash gives "a/b/" for "a/b", "/a/b/" or "a/b/", so the
            // prefix test and slicing work the same for every form; at the root the prefix is
            // empty.
            var basePath = string.IsNullOrEmpty(currentPath) ? "" : currentPath.Trim('/') + '/';
            var (availableFolders, remainingItems) = ExtractFolderItems(raftItems, basePath);

            if (!string.IsNullOrEmpty(currentPath))
            {
                // For "a/b" the parent is "a"; for a single segment "a" it is null, which the URL
                // factory takes as the root.
                var parentPath = currentPath.LastIndexOf('/') == -1 ? null : currentPath[..currentPath.LastIndexOf('/')];
                folderRows.Add(new StyledTableRow(".."));
                folderRows.Add(new(new StyledTableCell(new A(CreateFolderIcon(), "..") { Href = folderUrlFactory(parentPath, currentRaftId) }) { ColumnSpan = colSpan }));
            }

            // Ordering by the key groups prefixed folders by raft name, with default-raft folders
            // unprefixed.
            foreach (var kvp in availableFolders.OrderBy(kvp => kvp.Key))
            {
                folderRows.Add(new StyledTableRow(new StyledTableCell(new A(CreateFolderIcon(), kvp.Key) { Href = folderUrlFactory(basePath + kvp.Value.itemName, kvp.Value.raftId) }, new Div(kvp.Value.description) { Class = "description" }) { ColumnSpan = colSpan }));
            }

            foreach (var item in remainingItems)
            {
                // The factory may return null to leave an item out, and such items do not count
                // toward the empty message below.
                var row = itemRowFactory(item, basePath, ctlTable);
                if (row != null)
                    itemRows.Add(row);
            }

            // Folders are always listed before items.
            ctlTable.Rows.AddRange(folderRows);
            ctlTable.Rows.AddRange(itemRows);

            // At the root with no folders the list is truly empty; otherwise the user is inside a
            // folder or has subfolders, so the folder wording is used.
            if (itemRows.Count == 0)
                ctlTable.Rows.Add(new StyledTableRow(new StyledTableCell((string.IsNullOrEmpty(currentPath) && folderRows.Count == 0 ? @"No " + itemName + " have been created yet" : "There are no " + itemName + " in this folder")) { ColumnSpan = colSpan }));

            return ctlTable;
        }

        public static AhTable CreateRaftItemsTable2(string itemName, string currentPath, RaftId currentRaftId, Func<IEnumerable<RaftItemLoadResults>> getRaftItems, AhTableHeaderRow ctlHeaderRow, Func<string, RaftId, string> folderUrlFactory, Func<RaftItemLoadResults, string, AhTable, AhTableRow> itemRowFactory)
        {
            var colSpan = ctlHeaderRow.Cells.Count;
            var tblRaftItems = new AhTable(ctlHeaderRow) { AllowOrdering = true, EmptyRowMessage = "No " + itemName + " have been created yet" };
            // Rows are built on each fetch rather than once, so getRaftItems runs again every time
            // the table reloads or is reordered, and the listing stays current.
            tblRaftItems.GetRowsAsync = (input, cancellationToken) =>
            {
                var basePath = string.IsNullOrEmpty(currentPath) ? "" : currentPath.Trim('/') + '/';
                var folderRows = new List<AhTableRow>();
                var itemRows = new List<AhTableRow>();

                var (availableFolders, remainingItems) = ExtractFolderItems(getRaftItems(), basePath);

                if (!string.IsNullOrEmpty(currentPath))
                {
                    var parentPath = currentPath.LastIndexOf('/') == -1 ? null : currentPath[..currentPath.LastIndexOf('/')];
                    folderRows.Add(new AhTableRow(".."));
                    // Going up to the root passes the default raft id, so the root listing isn't
                    // limited to the current raft.
                    folderRows.Add(new(new AhTableCell(new A(CreateFolderIcon(), "..") { Href = folderUrlFactory(parentPath, parentPath != null ? currentRaftId : default) }) { ColumnSpan = colSpan }));
                }

                // Folders follow the chosen order only when sorting by name descending; for every
                // other order, including modified, they stay ascending by key.
                var folders = input.OrderBy == "name" && input.Descending
                    ? availableFolders.OrderByDescending(kvp => kvp.Key)
                    : availableFolders.OrderBy(kvp => kvp.Key);

                foreach (var kvp in folders)
                {
                    folderRows.Add(new AhTableRow(new AhTableCell(new A(CreateFolderIcon(), kvp.Key) { Href = folderUrlFactory(basePath + kvp.Value.itemName, kvp.Value.raftId) }, new Div(kvp.Value.description) { Class = "description" }) { ColumnSpan = colSpan }));
                }

                // The cast is needed because a conditional can't infer a type from two method
                // groups; it picks ascending or descending once for whichever key is used below.
                var entries = (input.Descending ? (Func<IEnumerable<RaftItemLoadResults>, Func<RaftItemLoadResults, object>, IOrderedEnumerable<RaftItemLoadResults>>)Enumerable.OrderByDescending : Enumerable.OrderBy);
                // "modified" sorts by last write time in UTC; any other value sorts by the name
                // relative to the folder, so "scripts/b" sorts as "b".
                foreach (var item in input.OrderBy == "modified" ? entries(remainingItems, script => script.LastWriteTime.UtcDateTime) : entries(remainingItems, script => script.ItemName[basePath.Length..]))
                {
                    var row = itemRowFactory(item, basePath, tblRaftItems);
                    if (row != null)
                        itemRows.Add(row);
                }

                // The message is reset on each fetch because the folder and path state may differ
                // from the one set when the table was created.
                tblRaftItems.EmptyRowMessage = (string.IsNullOrEmpty(currentPath) && folderRows.Count == 0 ? @"No " + itemName + " have been created yet" : "There are no " + itemName + " in this folder");

                return folderRows.Concat(itemRows).ToAsyncEnumerable();
            };

            return tblRaftItems;
        }

        /// <summary>
        /// The items of the types at the scope (an application's own, or the global ones) under the path, in the raft
        /// (in every raft when the id is not valid).
        /// </summary>
        public static IEnumerable<RaftItemLoadResults> LoadRaftItems(ApplicationId scope, RaftId raftId, string path, params RaftItemType[] types)
        {
            // The prefix test ignores case, so "Scripts" finds "scripts/a"; the trimmed path gets
            // one trailing slash, so "ab/x" does not match path "a".
            var basePath = string.IsNullOrEmpty(path) ? "" : path.Trim('/') + '/';
            return RaftItems.GetItems(scope, types)
                .Where(i => !raftId.Valid || i.RaftItemId.RaftId == raftId)
                .Where(i => i.ItemName.StartsWith(basePath, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The items at the scope whose names match the pattern (* for any part of a name), whatever their type, but
        /// those of <paramref name="listedType"/>, which a list takes by type already.
        /// </summary>
        public static IEnumerable<RaftItemLoadResults> LoadRaftItemsByPath(ApplicationId scope, RaftId raftId, string pattern, RaftItemType listedType)
        {
            var regex = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return RaftItems.GetItems(scope)
                .Where(i => !raftId.Valid || i.RaftItemId.RaftId == raftId)
                .Where(i => i.RaftItemId.ItemType != listedType && regex.IsMatch(i.ItemName));
        }
    }

    [ModalPage]
    [CanonicalUrl("/administration/rafts/new")]
    [PageTitle("Select Raft Type to Create")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
    internal sealed class SelectRaftTypePage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectRaftTypePage>();

        protected override void CreateChildControls()
        {
            // Lists every installed raft repository type by name, each linking to the edit page
            // for that type, with a button to close the modal.
            this.MainContent.Add(
                new PickList(ExtensionsManager.GetComponentsByBaseClass<RaftRepository2>().OrderBy(r => r.Name).Select(r => new PickListItem(EditRaftPage.BuildUrl(r.ComponentType), r.Name, r.Description))),
                new ActionButtonContainer(new CloseModalButtonLink())
            );
        }
    }

    [CanonicalUrl("/rafts/items/view")]
    [PageTitle("View Raw Raft Item")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
    internal sealed class ViewRaftItemPage : RaftItemPage, IPrivilegesValidator
    {
        /// <summary>
        /// Null or absent when the URL carries no version; the value goes unchanged into the item
        /// lookup and the title.
        /// </summary>
        [QueryStringArgument]
        public string Version { get; set; }

        public static string BuildUrl(RaftItemId raftItemId, string version) => HttpArgumentProvider.BuildUrl<ViewRaftItemPage>(Arg("RaftItemId", raftItemId), Arg("Version", version));

        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;

        /// <summary>
        /// The title is built from the item before checking Exists, so a missing version still
        /// shows its id, type and requested version, for example "main (ReleaseTemplates) #2",
        /// above "Item not found".
        /// </summary>
        protected override async Task CreateChildControlsAsync()
        {
            var item = await RaftItems.GetItemAsync(this.RaftItemId, this.Version);
            this.Title = $"{item.ItemName} ({item.RaftItemId.ItemType}) #{this.Version}";

            this.MainContent.Add(
                new StyledTable(
                    new StyledTableRow("Item:", this.Title),
                    new StyledTableRow("Modified:", WUtil.FormatFriendlyUserActionTime(item.ModifiedByUser, item.LastWriteTime.UtcDateTime))
                ),
                new Element("pre", item.Exists ? item.Item.ReadAllText() : "Item not found")
            );
        }

        void IPrivilegesValidator.ValidatePrivileges() =>
            WebUserContext.ValidatePrivileges(this.RaftItemId.ItemType == RaftItemType.ServerOperations ? BuildMasterSecuredTask.Rafts_ManageRafts : BuildMasterSecuredTask.Rafts_ManageRafts, applicationId: (int?)this.ApplicationId);
    }
}
