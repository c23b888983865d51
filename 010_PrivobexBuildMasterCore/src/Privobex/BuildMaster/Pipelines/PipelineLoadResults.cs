/*
 * Reads a pipeline from its raft item and wraps the outcome in a PipelineLoadResults.
 * LoadFromRaftAsync fetches the item and hands it to FromRaftItem, which tells three cases apart:
 * the item is missing, the item's text fails to parse (the exception's message is kept as Error),
 * or the pipeline loads. LoadFromRaft is the blocking form of the same path.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>A pipeline as read from its raft item: missing, unreadable (with the error), or loaded.</summary>
    public sealed class PipelineLoadResults
    {
        public PipelineLoadResults(RaftItemId pipelineId, Pipeline pipeline, bool exists, string error = null, RaftItemLoadResults item = null)
        {
            this.PipelineId = pipelineId;
            this.Pipeline = pipeline;
            this.Exists = exists;
            this.Error = error;
            // The item's write time and author are copied only when an item is passed in. The
            // missing case passes none, so they stay at the default value and null.
            this.LastWriteTime = item?.LastWriteTime ?? default;
            this.ModifiedByUser = item?.ModifiedByUser;
        }

        public RaftItemId PipelineId { get; }
        public Pipeline Pipeline { get; }
        public bool Exists { get; }
        /// <summary>Why an existing item couldn't be read as a pipeline.</summary>
        public string Error { get; }
        /// <summary>
        /// Both checks are needed: an item that exists but failed to parse has Exists set to true
        /// and Pipeline set to null.
        /// </summary>
        public bool Valid => this.Exists && this.Pipeline != null;
        public string Name => this.PipelineId.ItemName;
        /// <summary>When the raft item was last written; the default value for a pipeline that isn't stored.</summary>
        public DateTimeOffset LastWriteTime { get; }
        public string ModifiedByUser { get; }

        /// <summary>The pipeline's name as its own application refers to it.</summary>
        public string ToAppRelativeId() => this.PipelineId.ToAppRelativeId(this.PipelineId.ApplicationId);
        public string ToAppRelativeId(ApplicationId context) => this.PipelineId.ToAppRelativeId(context);
        public string ToAppRelativeId(int? context) => this.PipelineId.ToAppRelativeId(context);
    }

    partial class Pipeline
    {
        public static Pipeline CreateFromJson(RaftItemId pipelineId, string json) => CreateFromJson(json, pipelineId?.ItemName);

        /// <summary>
        /// Blocks the calling thread until the async load finishes. The await inside uses
        /// ConfigureAwait(false), so it doesn't resume on the caller's context.
        /// </summary>
        public static PipelineLoadResults LoadFromRaft(RaftItemId pipelineId) => LoadFromRaftAsync(pipelineId).GetAwaiter().GetResult();
        public static async Task<PipelineLoadResults> LoadFromRaftAsync(RaftItemId pipelineId)
        {
            // A null id gives null rather than a results object, so callers must check for null
            // before using the result.
            if (pipelineId == null)
                return null;
            var item = await RaftItems.GetItemAsync(pipelineId).ConfigureAwait(false);
            return FromRaftItem(item);
        }

        internal static PipelineLoadResults FromRaftItem(RaftItemLoadResults item)
        {
            // A missing item gives Exists false, no error message and no write time or author.
            if (!item.Exists)
                return new PipelineLoadResults(item.RaftItemId, null, false);
            try
            {
                return new PipelineLoadResults(item.RaftItemId, CreateFromJson(item.RaftItemId, item.Item.ReadAllText()), true, item: item);
            }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or FormatException or InvalidOperationException)
            {
                // Only parse-type exceptions are turned into a result here, with Exists still true
                // and the message as the reason. Any other exception type propagates to the
                // caller.
                return new PipelineLoadResults(item.RaftItemId, null, true, ex.Message, item);
            }
        }
    }
}
