/*
 * Serves a modal dialog that creates a variable or edits an existing one. The form itself is
 * client-side script. CreateChildControls packs the variable's data, lookup lists of scopes and an
 * error text into a KnockoutContainer's input arguments, and the script returns the edited
 * variable as JSON in a hidden form field. The Save postback reads that JSON, checks manage
 * permissions against its scope, parses the name and value, writes the row and closes the modal.
 * The privilege check and the form share one lazily loaded database row, so it is fetched at most
 * once per page instance.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Variables
{
    [ModalPage(Width = 650, Height = 500)]
    [CanonicalUrl("/variables/edit")]
    internal sealed class CreateOrEditVariablePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// The row is loaded on first access using VariableId as it stands then, so it must not be
        /// read before the query-string arguments are bound.
        /// </summary>
        private readonly Lazy<Data.Tables.Variables> variable;
        /// <summary>
        /// The same name goes to the script as HiddenInputName and is read back from Request.Form
        /// on Save; both sides must agree on it.
        /// </summary>
        private const string HiddenFieldName = "ctlJsonResult";

        public CreateOrEditVariablePage()
        {
            this.variable = new Lazy<Data.Tables.Variables>(() => DB.Variables_GetVariable(this.VariableId));
        }

        /// <summary>
        /// Edit mode passes only the id; the scope comes from the stored row.
        /// </summary>
        public static string BuildUrl(int variableId) => HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(Arg("VariableId", variableId));
        /// <summary>
        /// Create mode scoped to a context: its environment, role, server, group and application
        /// ids become query-string arguments.
        /// </summary>
        public static string BuildUrl(IBuildMasterContext context) => BuildUrl(context.EnvironmentId, context.ServerRoleId, context.ServerId, context.ApplicationGroupId, context.ApplicationId);
        /// <summary>
        /// Create mode with a prefilled name, which is used only when the name would otherwise be
        /// empty.
        /// </summary>
        public static string BuildUrl(string defaultVariableName, int? applicationId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(
            Arg("DefaultVariableName", defaultVariableName),
            Arg("ApplicationId", applicationId)
        );
        public static string BuildUrl(int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditVariablePage>(
                Arg(nameof(EnvironmentId), environmentId),
                Arg(nameof(ServerRoleId), serverRoleId),
                Arg(nameof(ServerId), serverId),
                Arg(nameof(ApplicationGroupId), applicationGroupId),
                Arg(nameof(ApplicationId), applicationId)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public int? VariableId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string DefaultVariableName { get; set; }

        protected override void CreateChildControls()
        {
            this.Title = (this.VariableId == null ? "Create" : "Edit") + " Variable";

            // Both the Save handler and the GetInputArguments lambda capture this local, so the
            // script sees whatever value it holds when GetInputArguments is invoked.
            string error = null;
            var saveButton = new Privobex.Web.Controls.ButtonLinks.PostBackButtonLink("Save Variable", () =>
            {
                try
                {
                    // Any failure from here on, including a missing field or malformed JSON, falls
                    // into the catch and becomes the error text.
                    string jsonString = Context.Request.Form[HiddenFieldName];
                    var jsonVariable = JsonConvert.DeserializeObject<VariableJsonData>(jsonString);

                    // Permission is checked against the scope submitted in the JSON, which is
                    // where the variable will be saved. ValidatePrivileges covers the stored scope
                    // separately.
                    Util.Variables.ValidateManagePermissions(jsonVariable);

                    // A null value is treated as an empty string. Parsing the name together with
                    // the value yields the bare name, the type code and the value that get stored.
                    var parsedVar = Util.Variables.ExtractVariableData(jsonVariable.name, jsonVariable.value ?? "");

                    // Variable_Id is the page's VariableId, which is null on the create page.
                    DB.Variables_CreateOrUpdateVariable(
                        Variable_Name: parsedVar.Name.Name,
                        ValueType_Code: parsedVar.VariableTypeCode,
                        Variable_Value: parsedVar.Value,
                        Environment_Id: jsonVariable.environmentId,
                        ServerRole_Id: jsonVariable.roleId,
                        Server_Id: jsonVariable.serverId,
                        ApplicationGroup_Id: jsonVariable.applicationGroupId,
                        Application_Id: jsonVariable.applicationId,
                        Sensitive_Indicator: jsonVariable.sensitive,
                        EvaluateVariables_Indicator: jsonVariable.evaluateVariables,
                        Variable_Id: this.VariableId
                    );
                    // This is reached only after the write succeeds; on an exception the modal
                    // stays open and shows the error.
                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    error = "There was an error saving the variable: " + ex.Message;
                }
            });

            // Editing starts from the stored row. When no row is loaded, Get returns null and the
            // scope comes from the page's query-string arguments instead.
            var jsonVariable = VariableJsonData.Get(this.variable.Value) ?? VariableJsonData.FromPageArguments(this);
            // The default name fills only an empty name, so an existing variable keeps its own
            // name.
            if (string.IsNullOrEmpty(jsonVariable.name))
            {
                jsonVariable.name = this.DefaultVariableName;
            }

            // IsScoped is false only when exactly one scope id is set. For example, environment
            // alone gives 1 and false; environment plus application gives 2 and true; no scope
            // gives 0 and true.
            var kc = new KnockoutContainer(this)
            {
                EntryPoint = "CreateOrEditVariablePage.Init",
                GetInputArguments = c => new
                {
                    VariableInfo = jsonVariable,
                    Environments = DB.Environments_GetEnvironments().Select(e => new NameIdPair(e.Environment_Id, e.Environment_Name)),
                    ServerRoles = DB.ServerRoles_GetServerRoles().Select(r => new NameIdPair(r.ServerRole_Id, r.ServerRole_Name)),
                    Servers = DB.Servers_GetServers().Select(s => new NameIdPair(s.Server_Id, s.Server_Name)),
                    ApplicationGroups = DB.ApplicationGroups_GetApplicationGroups().Select(g => new NameIdPair(g.ApplicationGroup_Id, g.ApplicationGroup_Name)),
                    Applications = ApplicationCache.GetApplications(false).Select(a => new NameIdPair(a.Application_Id, a.Application_Name)),
                    HiddenInputName = HiddenFieldName, 
                    IsScoped = GetScopeCount(jsonVariable) != 1,
                    Error = error
                },
                AdditionalDependencies = { new Privobex.Web.ClientResources.JavascriptResource("/resources/Scripts/urls.js") }
            };

            this.MainContent.Add(kc, new ActionButtonContainer(saveButton, new CloseModalButtonLink()));
        }

        private static string PrefixName(Data.Tables.Variables v)
        {
            if (v == null) return null;
            if (v.ValueType_Code == "S") return "$" + v.Variable_Name;
            if (v.ValueType_Code == "V") return "@" + v.Variable_Name;
            if (v.ValueType_Code == "M") return "%" + v.Variable_Name;
            return v.Variable_Name;
        }

        /// <summary>
        /// This counts the <em>scopes</em>, not the overall scope count, since it's imposslbe to set e.g. Environment and Application, but not a Group.
        /// </summary>
        private static int GetScopeCount(VariableJsonData data) => new int?[] {
            data.environmentId, data.roleId, data.serverId, data.applicationGroupId, data.applicationId
        }.Where(s => s != null).Select(s => 1).Count();

        /// <summary>
        /// Each scope slot uses the stored row's value and falls back to the query-string argument
        /// when the row or field is null. Reading variable.Value here triggers the database load if
        /// it has not happened yet.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            var data = this.variable.Value;
            var context = new SimpleBuildMasterContext(
                data?.ApplicationGroup_Id ?? ApplicationGroupId,
                data?.Application_Id ?? ApplicationId,
                null,
                data?.Environment_Id ?? EnvironmentId,
                data?.Server_Id ?? ServerId,
                null,
                data?.ServerRole_Id ?? ServerRoleId,
                null,
                null
            );

            Util.Variables.ValidateManagePermissions(context);
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new Privobex.Web.ClientResources.StylesheetResource("/pages/variables/createoreditvariablepage.cs.css"));
            this.IncludeClientResource(new Privobex.Web.ClientResources.JavascriptResource("/pages/variables/createoreditvariablepage.cs.js"));
        }

        /// <summary>
        /// Instances travel both ways: they are sent to the script as VariableInfo and parsed back
        /// from the hidden field. Because the class implements the context interfaces, the
        /// submitted object can be passed straight to permission validation.
        /// </summary>
        private sealed class VariableJsonData : IBuildMasterContext, IVariableFunctionContext // this type is critical; the C# property names must match the property names in the TypeScript declaration file.
        {
            /// <summary>
            /// A null row yields null, so the caller can fall back to the page arguments with ??.
            /// </summary>
            public static VariableJsonData Get(Data.Tables.Variables data)
            {
                if (data == null) return null;

                // The row is wrapped in BuildMasterVariable to obtain its parsed Name and raw
                // value.
                var theVariable = new BuildMasterVariable(data);

                return new VariableJsonData(theVariable);
            }

            /// <summary>
            /// Create mode carries only the scope ids; the name and value start null and both flags
            /// start false.
            /// </summary>
            public static VariableJsonData FromPageArguments(CreateOrEditVariablePage page)
            {
                return new VariableJsonData
                {
                    environmentId = page.EnvironmentId,
                    roleId = page.ServerRoleId,
                    serverId = page.ServerId,
                    applicationGroupId = page.ApplicationGroupId,
                    applicationId = page.ApplicationId
                };
            }

            /// <summary>
            /// JSON deserialization and the object initializer above both need this parameterless
            /// constructor.
            /// </summary>
            public VariableJsonData() { }

            public VariableJsonData(BuildMasterVariable variable)
            {
                this.sensitive = variable.Sensitive;
                this.evaluateVariables = variable.EvaluateVariables;
                this.name = variable.Name.Name;
                this.environmentId = variable.EnvironmentId;
                this.roleId = variable.ServerRoleId;
                this.serverId = variable.ServerId;
                this.applicationGroupId = variable.ApplicationGroupId;
                this.applicationId = variable.ApplicationId;
                // UnprocessedValue gives the stored text rather than an evaluated result, so
                // editing shows what was entered.
                this.value = variable.UnprocessedValue;
            }

            public bool sensitive { get; set; }
            public bool evaluateVariables { get; set; }
            public string type { get; set; }
            public string name { get; set; }
            public int? environmentId { get; set; }
            public int? roleId { get; set; }
            public int? serverId { get; set; }
            public int? applicationGroupId { get; set; }
            public int? applicationId { get; set; }
            public string value { get; set; }

            // IBuildMasterContext and IVariableFunctionContext-related interfaces; most are unused here
            int? IBuildMasterContext.ApplicationGroupId => this.applicationGroupId;
            int? IBuildMasterContext.ApplicationId => this.applicationId;
            int? IVariableFunctionContext.EnvironmentId => this.environmentId;
            int? IVariableFunctionContext.ServerId => this.serverId;
            /// <summary>
            /// roleId is exposed under the interface's ServerRoleId name.
            /// </summary>
            int? IVariableFunctionContext.ServerRoleId => this.roleId;
            /// <summary>
            /// Members from here down report no execution, promotion, project, build, release or
            /// pipeline, and a default cancellation token.
            /// </summary>
            int? IVariableFunctionContext.ExecutionId => null;
            int? IBuildMasterContext.PromotionId => null;
            int? IVariableFunctionContext.ProjectId => null;
            System.Threading.CancellationToken IVariableFunctionContext.CancellationToken => default;
            int? IBuildMasterContext.BuildId => null;
            int? IBuildMasterContext.ReleaseId => null;
            BuildMaster.Rafts.RaftItemId IBuildMasterContext.PipelineId => null;
            string IBuildMasterContext.PipelineStageName => null;
        }

        /// <summary>
        /// The lower-case property names become the JSON keys of the lookup lists passed to the
        /// script.
        /// </summary>
        private sealed class NameIdPair
        {
            public NameIdPair(int id, string name)
            {
                this.id = id;
                this.name = name;
            }

            public int id { get; }
            public string name { get; }
        }
    }
}
