/*
 * Wraps one database raft row as an item version, converting its type code, version number and
 * timestamp and keeping its content bytes in memory for reads.
 */
using System;
using System.IO;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Extensibility.RaftRepositories
{
    /// <summary>A version of an item of a <see cref="DatabaseRaftRepository2"/>.</summary>
    public sealed class DatabaseRaftItem2 : RaftItem2
    {
        private readonly byte[] content;

        internal DatabaseRaftItem2(DatabaseRaftRepository2.ItemRow row)
        {
            this.RaftItemId = row.RaftItem_Id;
            this.ItemType = (RaftItemType)row.RaftItemType_Code;
            this.ItemName = row.RaftItem_Name;
            this.ItemVersion = row.Version_Number.ToString();
            // The stored date is taken as UTC; SpecifyKind only relabels it, so the offset is
            // zero.
            this.LastWriteTime = new DateTimeOffset(DateTime.SpecifyKind(row.ModifiedOn_Date, DateTimeKind.Utc));
            this.ModifiedByUser = row.ModifiedBy_User_Name;
            // Null content becomes an empty array, so ItemSize is 0 and OpenRead returns an empty
            // stream.
            this.content = row.Content_Bytes ?? [];
        }

        /// <summary>The item's row id (RaftItem_Id), the same for all its versions.</summary>
        public int RaftItemId { get; }
        public override RaftItemType ItemType { get; }
        public override string ItemName { get; }
        /// <summary>The version number.</summary>
        public override string ItemVersion { get; }
        public override long? ItemSize => this.content.Length;
        public override DateTimeOffset LastWriteTime { get; }
        public override string ModifiedByUser { get; }

        /// <summary>
        /// Each call returns a new stream over the same array, opened as not writable, so writing
        /// to it throws.
        /// </summary>
        public override Stream OpenRead() => new MemoryStream(this.content, false);
    }
}
