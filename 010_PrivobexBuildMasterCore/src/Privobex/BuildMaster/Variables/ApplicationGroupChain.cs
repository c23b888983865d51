using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Variables
{
    /// <summary>The parent links of application groups, for asking whether one group is nested in another.</summary>
    public sealed class ApplicationGroupChain
    {
        private readonly Dictionary<int, int?> parents;
        private readonly Dictionary<int, ApplicationGroups> groups;

        public ApplicationGroupChain(IEnumerable<ApplicationGroups> groups)
        {
            this.groups = groups.ToDictionary(g => g.ApplicationGroup_Id);
            this.parents = this.groups.Values.ToDictionary(g => g.ApplicationGroup_Id, g => g.Parent_ApplicationGroup_Id);
        }

        /// <summary>The group itself, then its parent, and so on up to the top; none when the group is unknown.</summary>
        public IEnumerable<ApplicationGroups> GetAncestors(int groupId)
        {
            var seen = new HashSet<int>();
            for (int? id = groupId; id is int current && seen.Add(current) && this.groups.TryGetValue(current, out var group); id = group.Parent_ApplicationGroup_Id)
                yield return group;
        }

        /// <summary>Whether <paramref name="groupId"/> is nested, at any depth, in <paramref name="ancestorGroupId"/> (a group is not its own descendant).</summary>
        public bool IsDescendantOfGroup(int groupId, int ancestorGroupId)
        {
            var seen = new HashSet<int> { groupId };
            for (int? parent = this.parents.GetValueOrDefault(groupId); parent is int id && seen.Add(id); parent = this.parents.GetValueOrDefault(id))
            {
                if (id == ancestorGroupId)
                    return true;
            }
            return false;
        }
    }
}
