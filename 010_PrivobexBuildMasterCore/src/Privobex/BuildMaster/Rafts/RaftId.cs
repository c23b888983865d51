using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// Identifies a raft by its id; the name is looked up in the rafts table (cached until <see cref="InvalidateCache"/>).
    /// </summary>
    public readonly struct RaftId : IEquatable<RaftId>
    {
        private const int DefaultId = 1;
        private static volatile List<Data.Tables.Rafts> cache;
        private readonly string name;

        public RaftId(int id, string name = null)
        {
            this.Id = id;
            this.name = name;
        }
        /// <summary>Identifies a raft by its name, or by its id written as a number.</summary>
        public RaftId(string nameOrId)
        {
            if (int.TryParse(nameOrId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
            {
                this.Id = id;
                this.name = null;
            }
            else
            {
                var raft = GetRafts().FirstOrDefault(r => string.Equals(r.Raft_Name, nameOrId, StringComparison.OrdinalIgnoreCase));
                this.Id = raft?.Raft_Id ?? 0;
                this.name = raft?.Raft_Name ?? nameOrId;
            }
        }

        /// <summary>The raft that items go to when no other is chosen (seeded with the schema).</summary>
        public static RaftId DefaultRaftId => new(DefaultId);

        public int Id { get; }
        public bool Valid => this.Id > 0;
        /// <summary>The raft's id; null for a raft id that names no raft.</summary>
        public static implicit operator int?(RaftId raftId) => raftId.Valid ? raftId.Id : null;
        public bool IsDefault => this.Id == DefaultId;
        public string Name
        {
            get
            {
                int id = this.Id;
                return this.name ?? GetRafts().FirstOrDefault(r => r.Raft_Id == id)?.Raft_Name;
            }
        }

        public static void InvalidateCache() => cache = null;

        public static RaftId Parse(string s) => new(s);

        public bool Equals(RaftId other) => this.Id == other.Id;
        public override bool Equals(object obj) => obj is RaftId other && this.Equals(other);
        public override int GetHashCode() => this.Id;
        public static bool operator ==(RaftId a, RaftId b) => a.Id == b.Id;
        public static bool operator !=(RaftId a, RaftId b) => a.Id != b.Id;
        public override string ToString() => this.Id.ToString(CultureInfo.InvariantCulture);

        private static List<Data.Tables.Rafts> GetRafts() => cache ??= DB.Rafts_GetRafts();
    }
}
