using System;
using System.Globalization;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Identifies an item in a raft: the raft, the application it belongs to (or global), its type and name.
    /// </summary>
    /// <remarks>
    /// <see cref="ToString"/> gives the full form "raftId::applicationId::ItemType::name" that <see cref="Parse(string)"/> reads.
    /// Pipelines, releases and builds store the shorter app-relative form (<see cref="ToAppRelativeId"/>):
    /// the name, preceded by "global::" for a global item used by an application, and by "RaftName::" for an item
    /// not in the default raft.
    /// </remarks>
    public sealed class RaftItemId : IEquatable<RaftItemId>
    {
        private const string Separator = "::";
        private const string GlobalPrefix = "global";

        public RaftItemId(RaftId raftId, ApplicationId applicationId, RaftItemType itemType, string itemName)
        {
            if (string.IsNullOrEmpty(itemName))
                throw new ArgumentNullException(nameof(itemName));

            this.RaftId = raftId.Valid ? raftId : RaftId.DefaultRaftId;
            this.ApplicationId = applicationId;
            this.ItemType = itemType;
            this.ItemName = itemName;
        }

        public RaftId RaftId { get; }
        public ApplicationId ApplicationId { get; }
        public RaftItemType ItemType { get; }
        public string ItemName { get; }

        public static RaftItemId FromRaftItem(RaftItem2 item, RaftId raftId, ApplicationId applicationId) => new(raftId, applicationId, item.ItemType, item.ItemName);

        /// <summary>Reads the full form written by <see cref="ToString"/>.</summary>
        public static RaftItemId Parse(string s) => TryParse(s) ?? throw new FormatException($"\"{s}\" is not a raft item id.");
        public static RaftItemId TryParse(string s)
        {
            var parts = s?.Split(Separator, 4);
            if (parts?.Length != 4
                || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int raftId)
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int applicationId)
                || !Enum.TryParse(parts[2], out RaftItemType type)
                || !IsValidName(parts[3]))
                return null;

            return new RaftItemId(new RaftId(raftId), new ApplicationId(applicationId), type, parts[3]);
        }

        /// <summary>Reads an app-relative id, as stored for a release or build of the application.</summary>
        public static RaftItemId Parse(RaftItemType itemType, ApplicationId applicationId, string appRelativeId) =>
            TryParse(itemType, applicationId, appRelativeId) ?? throw new FormatException($"\"{appRelativeId}\" is not a valid {itemType} name.");
        public static RaftItemId Parse(RaftItemType itemType, int? applicationId, string appRelativeId) => Parse(itemType, (ApplicationId)applicationId, appRelativeId);
        /// <summary>Null when the name is empty or invalid, or names a raft that doesn't exist.</summary>
        public static RaftItemId TryParse(RaftItemType itemType, ApplicationId applicationId, string appRelativeId)
        {
            if (string.IsNullOrWhiteSpace(appRelativeId))
                return null;

            var parts = appRelativeId.Split(Separator);
            RaftId raftId = RaftId.DefaultRaftId;
            bool global = applicationId.IsGlobal;
            string name;
            switch (parts.Length)
            {
                case 1:
                    name = parts[0];
                    break;
                case 2 when parts[0].Equals(GlobalPrefix, StringComparison.OrdinalIgnoreCase):
                    global = true;
                    name = parts[1];
                    break;
                case 2:
                    raftId = new RaftId(parts[0]);
                    name = parts[1];
                    break;
                case 3 when parts[1].Equals(GlobalPrefix, StringComparison.OrdinalIgnoreCase):
                    raftId = new RaftId(parts[0]);
                    global = true;
                    name = parts[2];
                    break;
                default:
                    return null;
            }

            if (!raftId.Valid || !IsValidName(name))
                return null;

            return new RaftItemId(raftId, global ? ApplicationId.Global : applicationId, itemType, name);
        }
        public static RaftItemId TryParse(RaftItemType itemType, int? applicationId, string appRelativeId) => TryParse(itemType, (ApplicationId)applicationId, appRelativeId);

        /// <summary>
        /// The id as the application <paramref name="context"/> refers to it; an item of another application
        /// can't be named relative to this one, and gets its full form.
        /// </summary>
        public string ToAppRelativeId(ApplicationId context)
        {
            if (this.ApplicationId != context && this.ApplicationId.IsNotGlobal)
                return this.ToString();

            var prefix = this.RaftId.IsDefault ? string.Empty : this.RaftId.Name + Separator;
            if (this.ApplicationId.IsGlobal && context.IsNotGlobal)
                prefix += GlobalPrefix + Separator;
            return prefix + this.ItemName;
        }
        public string ToAppRelativeId(int? context) => this.ToAppRelativeId((ApplicationId)context);
        /// <summary>The id as its own application refers to it.</summary>
        public string ToAppRelativeId() => this.ToAppRelativeId(this.ApplicationId);

        public bool Equals(RaftItemId other) => other is not null && this.RaftId == other.RaftId && this.ApplicationId == other.ApplicationId
            && this.ItemType == other.ItemType && string.Equals(this.ItemName, other.ItemName, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => this.Equals(obj as RaftItemId);
        public override int GetHashCode() => HashCode.Combine(this.RaftId, this.ApplicationId, this.ItemType, StringComparer.OrdinalIgnoreCase.GetHashCode(this.ItemName));
        public static bool operator ==(RaftItemId a, RaftItemId b) => a?.Equals(b) ?? b is null;
        public static bool operator !=(RaftItemId a, RaftItemId b) => !(a == b);

        public override string ToString() => string.Join(Separator, this.RaftId.Id.ToString(CultureInfo.InvariantCulture), this.ApplicationId.Id.ToString(CultureInfo.InvariantCulture), this.ItemType, this.ItemName);

        /// <summary>Names may have folders ("folder/name") but no empty parts, no "::" and no control characters.</summary>
        private static bool IsValidName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Contains(Separator, StringComparison.Ordinal) || name.StartsWith('/') || name.EndsWith('/') || name.Contains("//", StringComparison.Ordinal))
                return false;
            foreach (char c in name)
            {
                if (char.IsControl(c))
                    return false;
            }
            return true;
        }
    }
}
