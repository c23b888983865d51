using System;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static Task<int?> NodeMessages_PurgeMessagesAsync(DateTime olderThanDate) => Context.Default.NodeMessages_PurgeMessagesAsync(olderThanDate);

    partial class Context
    {
        /// <summary>Deletes the messages received before the (UTC) date; returns how many.</summary>
        public Task<int?> NodeMessages_PurgeMessagesAsync(DateTime olderThanDate)
            => this.ScalarAsync<int?>("NodeMessages_PurgeMessages", olderThanDate);
    }
}
