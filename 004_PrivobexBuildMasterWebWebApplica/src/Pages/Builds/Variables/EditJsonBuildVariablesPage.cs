/*
 * A modal page lets a user edit all variables of one build as a single JSON object and save the
 * changes. When it loads, the nested editor serializes the build's stored variables to indented
 * JSON keyed by variable name. On Save, the edited text is deserialized and compared with freshly
 * read stored variables, and each entry is sorted into an added, updated or deleted set. The save
 * handler writes those sets in one database transaction and closes the modal, or shows the
 * exception message in an error box. Privilege validation looks up the build first so the check is
 * made against its application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Data;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Builds.Variables
{
    [ModalPage(Width = 720, Height = 600)]
    [CanonicalUrl("/variables/edit-build-json")]
    [AlternateUrl("/variables/edit-package-json")]
    [PageTitle("Edit JSON Build Variables")]
    internal sealed class EditJsonBuildVariablesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Bound from the query string under the name that BuildUrl writes, so a URL from BuildUrl
        /// opens the page for that build.
        /// </summary>
        [QueryStringArgument]
        public Int32 PackageId { get; set; }

        public static String BuildUrl(Int32 packageId)
        {
            return HttpArgumentProvider.BuildUrl<EditJsonBuildVariablesPage>(
                Arg(nameof(EditJsonBuildVariablesPage.PackageId), packageId)
            );
        }

        protected override void CreateChildControls()
        {
            var ctlEditor = new JsonPackageVariableEditor
            {
                PackageId = this.PackageId
            };

            var ctlError = new InfoBox
            {
                Visible = false,
                BoxType = InfoBoxType.Error
            };

            // The closure captures the editor and error box, so a postback reads the posted JSON
            // from the same editor instance and reports into the same box.
            var btnSave = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    // Invalid JSON or a failed database read throws here, before any transaction
                    // is opened, and the catch block handles it.
                    var differences = ctlEditor.GetVariableDifferences();

                    using (var db = new DB.Context())
                    {
                        // Every insert, update and delete below belongs to one transaction, and
                        // CommitTransaction is reached only if all of them succeed.
                        db.BeginTransaction();

                        foreach (var addition in differences.Added)
                        {
                            db.Variables_CreateOrUpdateBuildVariable(
                                packageId: this.PackageId,
                                variableName: addition.Key,
                                typeCode: addition.Value.TypeCode,
                                variableValue: UTF8Encoding.GetBytes(addition.Value.Value),
                                sensitiveIndicator: (YNIndicator)addition.Value.Sensitive,
                                isFromApplication: false
                            );
                        }

                        // Updates use the same create-or-update call as additions, but they take
                        // the name from the stored row that keys the entry.
                        foreach (var update in differences.Updated)
                        {
                            db.Variables_CreateOrUpdateBuildVariable(
                                packageId: this.PackageId,
                                variableName: update.Key.Variable_Name,
                                typeCode: update.Value.TypeCode,
                                variableValue: UTF8Encoding.GetBytes(update.Value.Value),
                                sensitiveIndicator: (YNIndicator)update.Value.Sensitive,
                                isFromApplication: false
                            );
                        }

                        foreach (var deletion in differences.Deleted)
                        {
                            db.Variables_DeleteBuildVariable(this.PackageId, deletion.Variable_Name);
                        }

                        db.CommitTransaction();
                    }

                    // The modal closes only after the commit, so a failed save leaves the dialog
                    // open with the user's edited text.
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // Each failed save appends one more paragraph to the box, so repeated failures
                    // show every message in turn.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error saving the variables JSON: " + ex.Message));
                }
            });

            this.MainContent.Add(
                ctlError,
                new SlimFormField("Variable JSON:", ctlEditor)
                {
                    HelpText = JsonVariableEditor.HelpText
                },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }

        public void ValidatePrivileges()
        {
            // An unknown build id is denied with the same task as a real privilege failure, rather
            // than failing later in the editor.
            var package = DB.Builds_GetBuildById(this.PackageId);
            if (package == null)
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Builds_ManageBuild, WebUserContext.UserInfo.Name);
            // The check is scoped to the build's application, which is why the build has to be
            // looked up first.
            WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: package.Application_Id);
        }

        private sealed class JsonPackageVariableEditor : Div
        {
            private const string DocLink = "<a target=\"_blank\" href=\"http://vendor.example/support/documentation/buildmaster/reference/api/variables?utm_source=buildmaster&utm_medium=product&utm_content=variables&utm_campaign=buildmaster55\">Variables Management API documentation</a>.";

            private SimpleCodeEditor txtJson;

            public Int32? PackageId { get; set; }

            /// <summary>
            /// For example, with stored {A:"1", B:"2"} and edited JSON {B:"3", C:"4"}, A is
            /// deleted, B is updated and C is added.
            /// </summary>
            public PackageVariableDifferences GetVariableDifferences()
            {
                var differences = new PackageVariableDifferences();

                // The stored variables are read again here instead of reusing the ones loaded for
                // display, so the comparison uses the values stored at save time.
                var original = DB.Variables_GetBuildVariables(this.PackageId);
                var modified = JsonConvert.DeserializeObject<BuildMaster.Infrastructure.VariableDictionary>(this.txtJson.Text);

                foreach (var v in original)
                {
                    var value = modified.GetValueOrDefault(v.Variable_Name);
                    // A name that is missing from the JSON, or present with a null value, means
                    // the stored variable is deleted.
                    if (value.Value == null)
                    {
                        differences.Deleted.Add(v);
                    }
                    else if (value.Value != UTF8Encoding.GetString(v.Variable_Value) || (YNIndicator)value.Sensitive != v.Sensitive_Indicator)
                    {
                        // An entry counts as updated when its text differs from the stored bytes
                        // decoded as UTF-8, or when its sensitive flag differs.
                        differences.Updated[v] = value;
                    }

                    // Removing every stored name means that, after the loop, only names new to
                    // this build remain in the dictionary.
                    modified.Remove(v.Variable_Name);
                }

                foreach (var item in modified)
                {
                    differences.Added[item.Key] = item.Value;
                }

                return differences;
            }

            protected override async Task InitializeAsync()
            {
                // The dictionary uses the same name-to-model shape that GetVariableDifferences
                // deserializes, so an unedited round trip yields no differences.
                var original = DB.Variables_GetBuildVariables(this.PackageId)
                    .ToDictionary(v => v.Variable_Name, v => new VariableValueJsonModel(v));

                this.txtJson = new SimpleCodeEditor
                {
                    Text = JsonConvert.SerializeObject(original, Formatting.Indented),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 450,
                    DarkMode = UserConfig.DarkMode
                };

                this.Controls.Add(new Div(
                    this.txtJson
                ));
                // the editor is a child from here on, so the base registers it for the posted JSON
                await base.InitializeAsync();
            }

            public static readonly LiteralHtml HelpText = new LiteralHtml("For information on the JSON format, visit the " + DocLink, false);
        }

        /// <summary>
        /// Updated and Deleted keep the stored rows, so the save loop can read Variable_Name from
        /// them, while Added is keyed by the new name.
        /// </summary>
        private sealed class PackageVariableDifferences
        {
            public PackageVariableDifferences()
            {
                this.Added = new BuildMaster.Infrastructure.VariableDictionary();
                this.Updated = new Dictionary<Privobex.BuildMaster.Data.Tables.BuildVariables, VariableValueJsonModel>();
                this.Deleted = new List<Privobex.BuildMaster.Data.Tables.BuildVariables>();
            }

            public IDictionary<string, VariableValueJsonModel> Added { get; }
            public IDictionary<Privobex.BuildMaster.Data.Tables.BuildVariables, VariableValueJsonModel> Updated { get; }
            public IList<Privobex.BuildMaster.Data.Tables.BuildVariables> Deleted { get; }
        }
    }
}
