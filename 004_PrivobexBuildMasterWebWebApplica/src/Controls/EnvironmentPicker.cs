/*
 * Drop-down of environments that starts with a "(none)" entry whose value is empty, then lists the
 * environment tree depth first, limited to environments the user may manage.
 */
using Privobex.BuildMaster.Environments;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class EnvironmentPicker : SelectList
    {
        public EnvironmentPicker()
        {
            var tree = EnvironmentTree.Create();

            this.Items.Add(new SelectListItem("(none)", ""));
            this.AddItemsRecursive(tree.Root);
        }

        /// <summary>
        /// Children that have children of their own come before leaf children, since false sorts
        /// before true; an environment the user can't manage is left out along with its whole
        /// subtree. Each item's group label is its parent's name, null at the root.
        /// </summary>
        private void AddItemsRecursive(EnvironmentTreeNode root, int depth = 0)
        {
            if (!root.Children.Any())
                return;

            foreach (var node in root.Children.OrderBy(c => !c.Children.Any()))
            {
                if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure, node.Environment.Environment_Id, null, null, null))
                {
                    this.Items.Add(new SelectListItem(node.Environment.Environment_Name, node.Environment.Environment_Id.ToString(), false, root.Environment?.Environment_Name));
                    this.AddItemsRecursive(node, depth + 1);
                }
            }
        }

        public int? SelectedEnvironmentId
        {
            get => Privobex.AH.ParseInt(this.SelectedValue);
            // A null id becomes an empty string, which matches the "(none)" item's value.
            set => this.SelectedValue = value.ToString();
        }
    }
}
