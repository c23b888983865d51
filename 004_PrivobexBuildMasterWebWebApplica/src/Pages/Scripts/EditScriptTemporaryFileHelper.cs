/*
 * Keeps uncommitted script drafts in the database's temporary files, keyed by the raft item id's
 * string form, alongside the committed raft item. GetScript prefers the draft and falls back to
 * the stored item. SaveWorkingScript compares new text with both, so a draft exists only while it
 * differs from the original. EditScriptErrorInfo copies compiler errors into a simpler shape
 * through an implicit conversion.
 */
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts;
internal class EditScriptTemporaryFileHelper
{
    internal class EditScriptErrorInfo
    {
        public ScriptErrorLevel Level { get; set; }
        public string? Message { get; set; }
        public int? LineNumber { get; set; }
        public ScriptLocation? Location { get; set; }

        /// <summary>
        /// Lets the page's Errors property turn compiler errors into this type with a plain cast in
        /// Select.
        /// </summary>
        public static implicit operator EditScriptErrorInfo(ScriptErrorInfo error)
        {
            return new EditScriptErrorInfo
            {
                Level = error.Level,
                Message = error.Message,
                LineNumber = error.LineNumber,
                Location = error.Location
            };
        }
    }


    internal static string GetScript(string scriptId)
    {
        var workingScript = GetWorkingScript(scriptId);
        if (workingScript == null)
        {
            return GetOriginalScript(scriptId);
        }
        else
        {
            return workingScript;
        }
    }

    internal static string GetOriginalScript(string scriptId)
    {
        // scriptId must be the string form of a RaftItemId, the same key used for drafts.
        var id = RaftItemId.Parse(scriptId);

        return RaftItems.GetItem(id).Item.ReadAllText();

    }

    internal static string? GetWorkingScript(string scriptId)
    {
        // Loads all temporary files and matches the name exactly; when several match, the first
        // one wins.
        var workingScriptId = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == scriptId);
        if (workingScriptId != null)
        {
            // Drafts are stored and read back as UTF-8.
            return Encoding.UTF8.GetString(workingScriptId.Content_Bytes);
        }

        return null;
    }

    internal static void SaveWorkingScript(string scriptId, string script)
    {
        var workingScriptString = GetWorkingScript(scriptId);
        var originalScriptString = GetOriginalScript(scriptId);

        // Text equal to the original with a draft present deletes the draft, e.g. after undoing
        // every edit. Text equal to the original with no draft writes nothing.
        if (script == originalScriptString && workingScriptString != null)
            DeleteWorkingScript(scriptId);
        else if (workingScriptString == null && script != originalScriptString)
        {
            DB.TemporaryFiles_WriteFile
            (
                scriptId,
                Encoding.UTF8.GetBytes(script)
                );
        }
        else if (workingScriptString != null)
        {
            // Reached only when a draft exists and the text differs from the original; the write
            // is skipped when the text also matches the draft.
            if (script != workingScriptString)
                DB.TemporaryFiles_WriteFile(
                    scriptId,
                    Encoding.UTF8.GetBytes(script)
                );
        }
    }

    internal static void DeleteWorkingScript(string scriptId)
    {
        DB.TemporaryFiles_DeleteFile(scriptId);
    }
}
