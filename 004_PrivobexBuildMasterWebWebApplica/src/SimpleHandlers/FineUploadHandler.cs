/*
 * Accepts a file posted by a browser uploader, saves it as an item in a raft, and answers with a
 * small JSON status object. ProcessRequestAsync checks the script-management privilege for the
 * optional application. It then builds the item name from Path and qqfilename and picks the item
 * type from the extension via GetRaftItemType. The request body is streamed into a project-scoped
 * raft repository and committed under the current user. Any exception in these steps is logged and
 * reported as success false with its message, not as an HTTP error.
 */
using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.Scripting;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/handlers/fine-uploader")]
    internal class FineUploadHandler : SimpleAsyncHandler, IPrivilegesValidator
    {
        [IdQueryStringArgument(IsOptional = true)]
        public RaftId RaftId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument]
        public string qqfilename { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Path { get; set; }

        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            try
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Scripts_ManageScripts, applicationId: this.ApplicationId);

                // Path defaults to "/" and both ends are trimmed. Path "/scripts/" with qqfilename
                // "a.ps1" gives "scripts/a.ps1", while no Path gives "//a.ps1" and then "a.ps1".
                string itemName = ((this.Path?.Trim('/') ?? "/") + "/" + this.qqfilename).Trim('/');
                // An invalid or absent RaftId falls back to the default raft.
                var raftItemId = new RaftItemId(this.RaftId.Valid ? this.RaftId : RaftId.DefaultRaftId, (ApplicationId)this.ApplicationId, GetRaftItemType(this.qqfilename), itemName);

                // Both the raft and its repository are disposed when the block ends, the
                // repository first.
                using (var raft = Factory.CreateRaft(raftItemId.RaftId))
                using (var applicationRaft = await raft.GetProjectScopedRaftRepositoryAsync(raftItemId.ApplicationId.Name))
                {
                    // The request body is passed straight through as a bufferless stream, and it
                    // must be written before the commit that records it.
                    await applicationRaft.WriteRaftItemAsync(raftItemId.ItemType, raftItemId.ItemName, context.Request.GetBufferlessInputStream());
                    await applicationRaft.CommitAsync(WebUserContext.UserInfo);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, "Failed to upload " + (this.qqfilename ?? string.Empty) + ": " + ex.Message, "Script Upload", ex.ToString(), ex);
                // The return after this response keeps the success response below from also being
                // written.
                WriteResponse(new FineUploaderResponse
                {
                    success = false,
                    error = ex.Message
                });

                return;
            }

            WriteResponse(new FineUploaderResponse
            {
                success = true
            });

            // CloseOutput is false, so disposing the writer leaves the response output open.
            void WriteResponse(FineUploaderResponse r)
            {
                using (var writer = new JsonTextWriter(context.Response.Output) { CloseOutput = false })
                    JsonSerializer.CreateDefault().Serialize(writer, r);
            }
        }

        private static RaftItemType GetRaftItemType(string fileName)
        {
            // A null name gives -1 and so BinaryFile. For "build.tar.ps1" the extension taken is
            // ".ps1", dot included.
            var i = fileName?.LastIndexOf('.') ?? -1;
            if (i == -1)
                return RaftItemType.BinaryFile;

            var extension = fileName.Substring(i);

            if (Scripting.GetLanguageInfo(extension) != null)
                return RaftItemType.Script;

            return RaftItemType.BinaryFile;
        }

        /// <summary>
        /// Does no checking here; ProcessRequestAsync checks privileges itself, using
        /// ApplicationId.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            return;
        }

        [Serializable]
        private sealed class FineUploaderResponse
        {
            /// <summary>
            /// success is always written, even when false, while the other fields are left out at
            /// their defaults. A failure therefore serialises as success false plus error, and a
            /// success as success true alone.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
            public bool success { get; set; } = true;

            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string error { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool preventRetry { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public bool reset { get; set; }
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string newUuid { get; set; }
        }
    }
}
