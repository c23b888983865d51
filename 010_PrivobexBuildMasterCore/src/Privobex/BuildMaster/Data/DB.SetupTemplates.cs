/*
 * Reads, creates or updates, and deletes setup templates. Each Context method passes its
 * arguments, in order, as the positional parameters $1, $2… of the database routine with the same
 * name. The static methods go through Context.Default, so each call runs on its own pooled
 * connection.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data;

partial class DB
{
    public static List<Tables.SetupTemplates> SetupTemplates_GetSetupTemplates() => Context.Default.SetupTemplates_GetSetupTemplates();
    public static void SetupTemplates_DeleteSetupTemplate(int? setupTemplateId) => Context.Default.SetupTemplates_DeleteSetupTemplate(setupTemplateId);

    partial class Context
    {
        /// <summary>
        /// The rows are read fully into a list before the method returns. An empty table gives an
        /// empty list.
        /// </summary>
        public List<Tables.SetupTemplates> SetupTemplates_GetSetupTemplates() => this.Rows<Tables.SetupTemplates>("SetupTemplates_GetSetupTemplates");
        /// <summary>A new template when no existing id is given.</summary>
        public void SetupTemplates_CreateOrUpdateSetupTemplate(string setupTemplateName, string configuration, YNIndicator? active_Indicator, int? existingSetupTemplate_Id)
            => this.Call("SetupTemplates_CreateOrUpdateSetupTemplate", setupTemplateName, configuration, active_Indicator, existingSetupTemplate_Id);
        public void SetupTemplates_DeleteSetupTemplate(int? setupTemplateId) => this.Call("SetupTemplates_DeleteSetupTemplate", setupTemplateId);
    }
}
