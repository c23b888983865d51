/*
 * Modal page for bulk editing all of a release's variables as one JSON document. The nested editor
 * control loads the stored variables into a code editor as JSON. On save it parses the posted text
 * and compares it with the database, sorting variables into added, updated and deleted. The page
 * then writes those changes inside one transaction. Any failure in parsing or saving shows in an
 * error box and keeps the modal open; success closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases.Variables
{
    [CanonicalUrl("/variables/edit-release-json")]
    [PageTitle("Edit JSON Release Variables")]
    [ModalPage(Width = 720, Height = 600)]
    internal sealed class EditJsonReleaseVariablesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl(int releaseId)
        {
            return HttpArgumentProvider.BuildUrl<EditJsonReleaseVariablesPage>(Arg("ReleaseId", releaseId));
        }

        [QueryStringArgument]
        public int ReleaseId { get; set; }

        protected override void CreateChildControls()
        {
            var editor = new JsonReleaseVariableEditor
            {
                ReleaseId = this.ReleaseId,
            };
            // The error box stays hidden unless a save fails.
            var error = new InfoBox { Visible = false, BoxType = InfoBoxType.Error };

            var saveButton = new PostBackButtonLink("Save", () =>
            {
                try
                {
                    // The differences are computed before the transaction opens. Malformed JSON
                    // therefore fails without touching the database and lands in the catch below.
                    var diffs = editor.GetVariableDifferences();
                    using (var context = new Privobex.BuildMaster.Data.DB.Context())
                    {
                        // CommitTransaction is reached only after every add, update and delete
                        // succeeds. An exception skips it and jumps to the catch.
                        context.BeginTransaction();

                        // Added and updated variables both go through create-or-update, with
                        // values re-encoded as UTF-8 bytes. Added entries are keyed by name,
                        // updated entries by the existing row.
                        foreach (var added in diffs.Added)
                            context.Variables_CreateOrUpdateReleaseVariable(this.ReleaseId, added.Key, added.Value.TypeCode, PrivobexLib.UTF8Encoding.GetBytes(added.Value.Value), added.Value.Sensitive, false);
                        foreach (var updated in diffs.Updated)
                            context.Variables_CreateOrUpdateReleaseVariable(this.ReleaseId, updated.Key.Variable_Name, updated.Value.TypeCode, PrivobexLib.UTF8Encoding.GetBytes(updated.Value.Value), updated.Value.Sensitive, false);
                        foreach (var deleted in diffs.Deleted)
                            context.Variables_DeleteReleaseVariable(this.ReleaseId, deleted.Variable_Name);

                        context.CommitTransaction();
                    }
                    // The modal closes only after a successful commit.
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // The failure message is appended to the previously hidden box, and the modal
                    // stays open.
                    error.Visible = true;
                    error.Controls.Add(new P("There was an error saving the variables JSON: " + ex.Message));
                }
            });

            this.MainContent.Add(
                error,
                new SlimFormField("Variable JSON:", editor)
                {
                    HelpText = JsonVariableEditor.HelpText,
                },
                new ActionButtonContainer(saveButton, new CloseModalButtonLink())
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Access is decided by the release model's CanManage. Users who can't manage the
            // release are rejected with the current user's name.
            var release = new Privobex.BuildMaster.DataModels.ReleaseModel(this.ReleaseId);

            if (!release.CanManage)
                throw new SecuredTaskDeniedException(BuildMasterSecuredTask.Releases_ManageRelease, WebUserContext.UserInfo.Name);
        }

        /// <summary>
        /// Code-editor control that shows the release's variables as JSON and turns the posted JSON
        /// back into a diff against the database.
        /// </summary>
        private sealed class JsonReleaseVariableEditor : Div
        {
            private const string DocLink = "<a target=\"_blank\" href=\"http://vendor.example/support/documentation/buildmaster/reference/api/variables?utm_source=buildmaster&utm_medium=product&utm_content=variables&utm_campaign=buildmaster55\">Variables Management API documentation</a>.";

            /// <summary>
            /// Assigned only in InitializeAsync, so GetVariableDifferences needs initialization to
            /// have run first.
            /// </summary>
            private SimpleCodeEditor txtJson;

            public JsonReleaseVariableEditor()
            {
            }

            public int? ReleaseId { get; set; }

            public ReleaseVariableDifferences GetVariableDifferences()
            {
                var diffs = new ReleaseVariableDifferences();
                var currentVariables = DB.Variables_GetReleaseVariables(this.ReleaseId);
                var proposedVariables = JsonConvert.DeserializeObject<BuildMaster.Infrastructure.VariableDictionary>(this.txtJson.Text);

                // Each stored variable is checked against the JSON and then removed from the
                // proposed set, so only new names remain afterwards. Example: stored {A="1",
                // B="2"} and JSON {A="1", B="3", C="4"} give B updated, C added and A untouched.
                // Dropping A from the JSON would delete it.
                foreach (var current in currentVariables)
                {
                    // A name missing from the JSON yields a default entry, which the null-Value
                    // check treats as a removal.
                    var proposed = proposedVariables.GetValueOrDefault(current.Variable_Name);
                    if (proposed.Value == null)
                    {
                        // this variable was removed
                        diffs.Deleted.Add(current);
                    }
                    else if (proposed.Value != PrivobexLib.UTF8Encoding.GetString(current.Variable_Value) || proposed.Sensitive != (bool)current.Sensitive_Indicator)
                    {
                        // this variable was changed
                        diffs.Updated[current] = proposed;
                    }

                    // remove it from the list so that we can see what's left over, which is additions
                    proposedVariables.Remove(current.Variable_Name);
                }

                // signal new variables by setting the proposed value
                foreach (var kvp in proposedVariables)
                    diffs.Added[kvp.Key] = kvp.Value;

                return diffs;
            }

            protected override async Task InitializeAsync()
            {
                // The editor starts from the stored variables keyed by name, in the same model the
                // diff later deserializes. ToDictionary throws if two rows share a name.
                var releaseVariabes = DB.Variables_GetReleaseVariables(this.ReleaseId).ToDictionary(v => v.Variable_Name, v => new VariableValueJsonModel(v));

                this.txtJson = new SimpleCodeEditor
                {
                    Text = JsonConvert.SerializeObject(releaseVariabes, Formatting.Indented),
                    Mode = "json",
                    Width = CssUnit.Percentage(100),
                    Height = 450,
                    DarkMode = UserConfig.DarkMode
                };
                this.Controls.Add(new Div(this.txtJson));
                // the editor is a child from here on, so the base registers it for the posted JSON
                await base.InitializeAsync();
            }

            /// <summary>
            /// Built once for the type and used by the page as the form field's help text.
            /// </summary>
            public static LiteralHtml HelpText = new LiteralHtml("For information on the JSON format, visit the " + DocLink, false);
        }

        /// <summary>
        /// Holds the result of a diff. Added maps new names to their proposed values. Updated maps
        /// existing rows to their replacements. Deleted lists existing rows missing from the JSON.
        /// </summary>
        private sealed class ReleaseVariableDifferences
        {
            public ReleaseVariableDifferences()
            {
                this.Added = new BuildMaster.Infrastructure.VariableDictionary();
                this.Updated = new Dictionary<Privobex.BuildMaster.Data.Tables.ReleaseVariables, VariableValueJsonModel>();
                this.Deleted = new List<Privobex.BuildMaster.Data.Tables.ReleaseVariables>();
            }

            public IDictionary<string, VariableValueJsonModel> Added { get; }
            public IDictionary<Privobex.BuildMaster.Data.Tables.ReleaseVariables, VariableValueJsonModel> Updated { get; }
            public IList<Privobex.BuildMaster.Data.Tables.ReleaseVariables> Deleted { get; }
        }
    }
}
