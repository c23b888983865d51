/*
 * Builds a tree of the stored environments by parent, with siblings ordered by display sequence
 * and then name, and a lookup from environment id to node. The constructor groups the rows by
 * parent id and then walks down from a root that holds no environment. An environment whose parent
 * is not among the rows is placed under the root.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Environments
{
    /// <summary>
    /// The environments arranged by their parent environment, under a root node that holds no environment.
    /// </summary>
    public sealed class EnvironmentTree
    {
        private readonly Dictionary<int, EnvironmentTreeNode> nodes = new();

        private EnvironmentTree(IEnumerable<Environments_Extended> environments)
        {
            this.Root = new EnvironmentTreeNode(null, 0);
            // Rows without a display sequence sort after all that have one. ToLookup keeps this
            // order inside each group, so it becomes the order of each node's children.
            var all = environments.OrderBy(e => e.Display_Sequence ?? int.MaxValue).ThenBy(e => e.Environment_Name).ToList();
            // A parent id counts only when that parent is among the rows; otherwise the key is
            // null, the same key the root looks up. For example, environment 5 with parent 9 goes
            // under the root when 9 is absent.
            var byParent = all.ToLookup(e => e.Parent_Environment_Id is int p && all.Any(x => x.Environment_Id == p) ? p : (int?)null);
            this.AddChildren(this.Root, byParent);
        }

        public EnvironmentTreeNode Root { get; }

        public static EnvironmentTree Create() => new(DB.Environments_GetEnvironments());

        public EnvironmentTreeNode? TryGetNode(Environments_Extended? environment)
        {
            // Null for a null environment or for an id that was never reached from the root. For
            // example, A with parent B and B with parent A are in no group under the root, so
            // neither gets a node.
            return environment != null ? this.nodes.GetValueOrDefault(environment.Environment_Id) : null;
        }

        private void AddChildren(EnvironmentTreeNode parent, ILookup<int?, Environments_Extended> byParent)
        {
            foreach (var env in byParent[parent.Environment?.Environment_Id])
            {
                // a parent chain that loops back is not followed twice
                if (this.nodes.ContainsKey(env.Environment_Id))
                    continue;

                // Depth counts levels from the root, which has depth 0, so top-level environments
                // get 1.
                var node = new EnvironmentTreeNode(env, parent.Depth + 1);
                this.nodes[env.Environment_Id] = node;
                parent.ChildList.Add(node);
                this.AddChildren(node, byParent);
            }
        }
    }

    public sealed class EnvironmentTreeNode
    {
        internal EnvironmentTreeNode(Environments_Extended? environment, int depth)
        {
            this.Environment = environment;
            this.Depth = depth;
        }

        public Environments_Extended? Environment { get; }
        public int Depth { get; }
        public IReadOnlyList<EnvironmentTreeNode> Children => this.ChildList;

        internal List<EnvironmentTreeNode> ChildList { get; } = new();
    }
}
