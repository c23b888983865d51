/*
 * Lets a user edit every variable of one scope as a single JSON object and works out what the edit
 * changed. InitializeAsync loads the variables for the scope given by the five id properties and
 * serializes them, keyed by name, into a code editor. After a post, GetVariableDifferences reloads
 * the same scope, parses the edited JSON, checks each name, and sorts the changes into the Added,
 * Updated and Deleted sets of a VariableDifferences. The scope properties must be set before
 * initialization and stay the same until GetVariableDifferences runs, which in turn needs the
 * editor created during initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Users;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Newtonsoft.Json;
using Privobex.BuildMaster.Infrastructure;
using Privobex.ExecutionEngine;
using Privobex.BuildMaster.Data.Maintenance;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;

namespace Privobex.BuildMaster.Web.WebApplication.Controls.Variables
{
    internal sealed class JsonVariableEditor : Div
    {
        private const string DocLink = "<a target=\"_blank\" href=\"http://docs.vendor.example/support/documentation/buildmaster/reference/api/variables?utm_source=buildmaster&utm_medium=product&utm_content=variables&utm_campaign=buildmaster55\">Variables Management API documentation</a>.";
        /// <summary>
        /// Created in InitializeAsync and read by GetVariableDifferences.
        /// </summary>
        private SimpleCodeEditor txtJson;

        public JsonVariableEditor()
        { 
        }

        /// <summary>
        /// Static, so one instance is shared by every editor.
        /// </summary>
        public static LiteralHtml HelpText = new LiteralHtml($"For information on the JSON format, visit the {DocLink}", preserveWhiteSpace: false);
        /// <summary>
        /// Together these ids pick the scope; both methods pass them to the same query.
        /// </summary>
        public int? ServerId { get; set; }
        public int? ServerRoleId { get; set; }
        public int? EnvironmentId { get; set; }
        public int? ApplicationId { get; set; }
        public int? ApplicationGroupId { get; set; }

        public VariableDifferences GetVariableDifferences()
        {
            var changes = new VariableDifferences();
            var currentVariables = DB.Context.Default.Variables_GetVariablesForScope(this.EnvironmentId, this.ServerRoleId, this.ServerId, this.ApplicationGroupId, this.ApplicationId);
            // Parsed into a VariableDictionary, so names match case-insensitively; malformed JSON
            // makes JsonConvert throw.
            var jsonVariables = JsonConvert.DeserializeObject<VariableDictionary>(this.txtJson.Text);

            //validate variable names
            foreach (var kvp in jsonVariables)
            {
                // Type code "M" maps to %, "V" to @, and anything else to $; the parse result is
                // discarded, so the call is there only for whatever checking Parse does.
                string prefix = kvp.Value.TypeCode == "M"
                    ? "%"
                    : kvp.Value.TypeCode == "V"
                        ? "@"
                        : "$";
                RuntimeVariableName.Parse(prefix + kvp.Key);
            }

            foreach (var v in currentVariables)
            {
                var jv = jsonVariables.GetValueOrDefault(v.Variable_Name);
                // A current variable whose looked-up entry has a null Value goes to Deleted;
                // otherwise it is updated when its UTF-8 decoded value, sensitive flag or evaluate
                // flag differs.
                if (jv.Value == null)
                    changes.Deleted.Add(v);
                else if (jv.Value != PrivobexLib.UTF8Encoding.GetString(v.Variable_Value) || jv.Sensitive != v.Sensitive_Indicator || jv.EvaluateVariables != v.EvaluateVariables_Indicator)
                    changes.Updated[v] = jv;

                // Removing each matched name leaves only new names behind for Added.
                jsonVariables.Remove(v.Variable_Name);
            }

            foreach (var kvp in jsonVariables)
                changes.Added[kvp.Key] = kvp.Value;

            return changes;
        }

        protected override async Task InitializeAsync()
        {
            var currentVariables = DB.Context.Default.Variables_GetVariablesForScope(this.EnvironmentId, this.ServerRoleId, this.ServerId, this.ApplicationGroupId, this.ApplicationId);

            // ToDictionary uses the default case-sensitive comparer and throws if two variables
            // share a name.
            var variableDict = currentVariables
                .Select(v => new { Name = v.Variable_Name, JsonModel = new VariableValueJsonModel(v) })
                .ToDictionary(v => v.Name, v => v.JsonModel);

            this.txtJson = new SimpleCodeEditor
            {
                Text = JsonConvert.SerializeObject(variableDict, Formatting.Indented),
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 450,
                DarkMode = UserConfig.DarkMode
            };

            this.Controls.Add(
                new Div(this.txtJson)
            );
            // the editor is a child from here on, so the base registers it for the posted JSON
            await base.InitializeAsync();
        }
    }

    internal sealed class VariableDictionary : Dictionary<string, VariableValueJsonModel>
    {
        public VariableDictionary() : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    internal sealed class VariableDifferences
    {
        public IDictionary<string, VariableValueJsonModel> Added { get; }
        public IDictionary<Privobex.BuildMaster.Data.Tables.Variables, VariableValueJsonModel> Updated { get; }
        public IList<Privobex.BuildMaster.Data.Tables.Variables> Deleted { get; }

        public VariableDifferences()
        {
            // Uses VariableDictionary so added names keep the case-insensitive matching used
            // during parsing.
            this.Added = new VariableDictionary();
            this.Updated = new Dictionary<Privobex.BuildMaster.Data.Tables.Variables, VariableValueJsonModel>();
            this.Deleted = new List<Privobex.BuildMaster.Data.Tables.Variables>();
        }
    }
}
