/*
 * Gives release template editor pages a working copy of a template, stored as a temporary file,
 * kept apart from the copy loaded from the raft. Both copies load lazily on first access. The
 * working copy is read from the temporary file named after the template id, or falls back to the
 * raft copy when no such file exists. Saving writes the template's JSON as UTF-8 bytes to that
 * file. Comparing the two JSON strings shows whether there are unsaved edits.
 */
using System;
using System.IO;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using static Privobex.PrivobexLib;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    internal abstract class ReleaseTemplateEditorPageBase : BuildMasterSimplePage, ISecuredByApplicationShim, IApplicationHandler, IHttpAsyncHandler
    {
        /// <summary>
        /// Both lazies read TemplateId inside their factories, so TemplateId must be set before
        /// either property is first read.
        /// </summary>
        private readonly Lazy<ReleaseTemplateLoadResults> templateInfo;
        private readonly Lazy<ReleaseTemplate> workingTemplate;

        public ReleaseTemplateEditorPageBase()
        {
            this.templateInfo = new Lazy<ReleaseTemplateLoadResults>(() => ReleaseTemplate.LoadFromRaft(this.TemplateId));
            this.workingTemplate = new Lazy<ReleaseTemplate>(this.TryGetWorkingTemplate);
        }

        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.ReleaseTemplate)]
        public RaftItemId TemplateId { get; set; }

        public ApplicationId ApplicationId { get; set; }
        int? ISecuredByApplicationShim.ApplicationId => this.TemplateId.ApplicationId;

        protected ReleaseTemplate WorkingTemplate => this.workingTemplate.Value;
        public ReleaseTemplateLoadResults RaftTemplateInfo => this.templateInfo.Value;

        /// <summary>
        /// Compares serialized JSON rather than references; when both templates are null, both
        /// strings are null and count as equal, so nothing is reported as changed.
        /// </summary>
        protected bool WorkingTemplateChanged => !string.Equals(this.WorkingTemplate?.ToJson(), this.RaftTemplateInfo.ReleaseTemplate?.ToJson());

        protected ReleaseTemplate GetWorkingTemplate()
        {
            // Fetches all temporary files and matches the name in memory; if several share the
            // name, the first one wins.
            var workingFile = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.TemplateId));
            if (workingFile == null)
                return this.RaftTemplateInfo.ReleaseTemplate;

            return ReleaseTemplate.CreateFromJson(UTF8Encoding.GetString(workingFile.Content_Bytes));
        }
        protected static ReleaseTemplate GetWorkingTemplate(RaftItemId templateId)
        {
            var workingFile = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(templateId));
            if (workingFile != null)
                return ReleaseTemplate.CreateFromJson(UTF8Encoding.GetString(workingFile.Content_Bytes));
            else
                return ReleaseTemplate.LoadFromRaft(templateId).ReleaseTemplate;
        }
        /// <summary>
        /// Any exception while loading, such as unparseable JSON, becomes null, which
        /// SaveWorkingTemplateAndClose then rejects with an InvalidOperationException.
        /// </summary>
        protected ReleaseTemplate TryGetWorkingTemplate()
        {
            try
            {
                return this.GetWorkingTemplate();
            }
            catch
            {
                return null;
            }
        }
        protected void SaveWorkingTemplateAndClose()
        {
            if (this.WorkingTemplate == null)
                throw new InvalidOperationException("Template not loaded");

            SaveWorkingTemplate(this.TemplateId, this.WorkingTemplate);

            this.CloseModalOptions = new CloseModalOptions
            {
                TriggerRefresh = false
            };
        }

        public static void SaveWorkingTemplate(RaftItemId templateId, ReleaseTemplate template)
        {
            SaveWorkingTemplateJson(templateId, template.ToJson());
        }
        public static void SaveWorkingTemplateJson(RaftItemId templateId, string templateJson)
        {
            DB.TemporaryFiles_WriteFile(GetWorkingFilePath(templateId), UTF8Encoding.GetBytes(templateJson));
        }

        public static string GetWorkingFilePath(RaftItemId templateId)
        {
            // Splitting on invalid file-name characters and rejoining with underscores replaces
            // each such character with one underscore; on Windows, "a::b" becomes "a__b".
            var escaped = string.Join("_", templateId.ToString().Split(Path.GetInvalidFileNameChars()));
            // The result is the raft's Id, a dot, the escaped id and ".json", under a
            // ReleaseTemplateEditor folder joined with the platform separator.
            return Path.Combine("ReleaseTemplateEditor", $"{templateId.RaftId!.Id}.{escaped}.json");
        }

        [AjaxMethod]
        protected static void DeleteWorkingFile(string templateId)
        {
            // The id arrives as a string and is parsed first, so a malformed value throws before
            // any delete is attempted.
            DB.TemporaryFiles_DeleteFile(GetWorkingFilePath(RaftItemId.Parse(templateId)));
        }
    }
}
