/*
 * Renders one row for every environment below a chosen root in the environment tree, walking it
 * depth first. Each row carries a depth-N class and a "└ " marker for nesting. The root is the
 * given environment's node, or the tree root when no node is found. A placeholder row appears when
 * only the header is present.
 */
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Environments;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Environments;

internal sealed class DescendantEnvironmentsTable : StyledTable
{
    /// <summary>
    /// The node whose own row is left out; depths and the skip test are both measured against it.
    /// </summary>
    private readonly EnvironmentTreeNode rootNode;

    public DescendantEnvironmentsTable(Environments_Extended? rootEnvironment = null)
    {
        this.Rows.Add(new StyledTableHeaderRow("Name", "Servers", ""));

        var tree = EnvironmentTree.Create();
        // ListEnvironmentsPage passes nothing, and EnvironmentPage passes its own environment.
        this.rootNode = tree.TryGetNode(rootEnvironment) ?? tree.Root;
        this.AddRowsRecursive(this.rootNode);

        // A count of 1 means only the header was added, so no environment qualified.
        if (this.Rows.Count == 1)
        {
            this.Rows.Add(new StyledTableRow(new StyledTableCell("There are no environments in this context.") { ColumnSpan = 3 }));
        }

        this.Classes.Add("descendant-environments");
    }

    private void AddRowsRecursive(EnvironmentTreeNode node)
    {
        // Skips nodes that have no environment and the root itself, but their children are still
        // visited below.
        if (node.Environment != null && node.Environment.Environment_Id != this.rootNode.Environment?.Environment_Id)
        {
            // Direct children of the root get 0. For example, a root at depth 1 and a grandchild
            // at depth 3 give 3-1-1 = 1, so the "└ " marker shows and the row gets depth-1.
            var depth = node.Depth - this.rootNode.Depth - 1;

            var row = new StyledTableRow(
                [
                    new Span([
                        new Span("└ ") { Visible = depth > 0 },
                        new A(node.Environment.Environment_Name) { Href = EnvironmentPage.BuildUrl(node.Environment.Environment_Id) }
                    ]),
                    new A(node.Environment.Servers_Count) { Href = ListServersPage.BuildUrl(node.Environment.Environment_Id) },
                    new ActionButtonContainer(
                        new SmallDeleteButton { Href = DeleteEnvironmentPage.BuildUrl(node.Environment.Environment_Id) }
                    ) { Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure) && !BuildMasterConfig.InfrastructureSync.Enabled }
                ]);
            // Styling hook that ListEnvironmentsPage's stylesheet can target per nesting level.
            row.Classes.Add($"depth-{depth}");
            this.Rows.Add(row);

        }

        foreach (var child in node.Children)
        {
            this.AddRowsRecursive(child);
        }
    }
}
