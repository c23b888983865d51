/*
 * Loads the retention policy when an id is given and builds a form prefilled from it, or from
 * defaults when creating. On Save the inputs are parsed and sent in one create-or-update call that
 * takes the same id, where null creates a policy. The modal then closes and refreshes its parent.
 * An id that names no policy closes the modal at once.
 */
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Retention
{
    /// <summary>
    /// Modal that creates a retention policy (no id) or edits one: what it purges, in which environment,
    /// how much it keeps, its purge window and whether the service runs it.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/retention/edit")]
    [PageTitle("Edit Retention Policy")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class CreateOrEditRetentionPolicyPage : BuildMasterSimplePage
    {
        public static string BuildUrl(int? retentionPolicyId) => BuildUrl<CreateOrEditRetentionPolicyPage>(Arg("RetentionPolicyId", retentionPolicyId));

        [QueryStringArgument(IsOptional = true)]
        public int? RetentionPolicyId { get; set; }

        protected override async Task CreateChildControlsAsync()
        {
            // A null id skips the database read and leaves policy null, which puts the page in
            // create mode.
            var policy = this.RetentionPolicyId == null ? null : await DB.RetentionPolicies_GetRetentionPolicyAsync(this.RetentionPolicyId);
            // An id was given but no row came back, for example because the policy was deleted
            // meanwhile. The modal closes and the parent list refreshes instead of showing an
            // empty form that would save under a dead id.
            if (this.RetentionPolicyId != null && policy == null)
            {
                this.CloseModalWindow(refreshParent: true);
                return;
            }

            this.Title = policy == null ? "Create Retention Policy" : "Edit Retention Policy";

            var txtName = new AhTextInput { Required = true, MaxLength = 100, Value = policy?.RetentionPolicy_Name };
            // Codes are matched after trimming the stored code, so a padded "R " still selects
            // Releases. In create mode no item is marked selected.
            var ddlPurgeType = new SelectList(
                new[] { ("R", "Releases"), ("B", "Builds"), ("L", "Execution logs"), ("A", "Artifacts") }
                    .Select(t => new SelectListItem(t.Item2, t.Item1, t.Item1 == policy?.PurgeType_Code?.Trim()))
            );
            // The "(any)" entry has an empty value, which ParseInt turns into a null environment
            // on save. Environment ids are written in invariant culture so that ParseInt reads
            // them back exactly.
            var ddlEnvironment = new SelectList(
                new[] { new SelectListItem("(any)", string.Empty) }
                    .Concat(DB.Environments_GetEnvironments().Select(e => new SelectListItem(e.Environment_Name, e.Environment_Id.ToString(CultureInfo.InvariantCulture), e.Environment_Id == policy?.PurgeIn_Environment_Id)))
            );
            // Blank means no retention size; ParseInt stores null for it.
            var txtSize = new AhTextInput { Type = ValidationType.Digits, Value = policy?.Retention_Size?.ToString(CultureInfo.InvariantCulture), Placeholder = "(none)" };
            // Checked only when the stored indicator is true.
            var chkOrphans = new AhCheckboxInput("Also delete artifact files that no build's artifact names") { Checked = policy?.PurgeOrphanedArtifacts_Indicator == true };
            // Blank start means no purge window; the duration is then dropped on save.
            var txtWindowStart = new AhTextInput { Type = ValidationType.Digits, Value = policy?.PurgeWindow_Start_Minutes?.ToString(CultureInfo.InvariantCulture), Placeholder = "(any time)" };
            var txtWindowDuration = new AhTextInput { Type = ValidationType.Digits, Value = policy?.PurgeWindow_Duration_Minutes?.ToString(CultureInfo.InvariantCulture), Placeholder = "0" };
            // New policies start checked; existing ones keep their stored flag.
            var chkActive = new AhCheckboxInput("Run on the service's schedule") { Checked = policy == null || policy.Active_Indicator };

            this.MainContent.Add(
                new SlimFormField("Name:", txtName),
                new SlimFormField("Purges:", ddlPurgeType),
                new SlimFormField("Environment:", ddlEnvironment) { HelpText = "Execution logs are purged only of executions in this environment." },
                new SlimFormField("Keep:", txtSize) { HelpText = "Releases and builds: the number of the newest finished ones kept. Execution logs and artifacts: the size in MB that purging stops under." },
                new SlimFormField("Artifacts:", chkOrphans),
                new SlimFormField("Purge window start:", txtWindowStart) { HelpText = "Minutes after midnight (UTC)." },
                new SlimFormField("Purge window length:", txtWindowDuration) { HelpText = "Minutes." },
                new SlimFormField("Active:", chkActive),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", async () =>
                    {
                        // Returns without saving while any validator fails, such as an empty name
                        // or non-digit text.
                        if (!this.IsValid)
                            return;

                        // Parsed once here because it decides whether the duration is stored.
                        var windowStart = ParseInt(txtWindowStart.Value);
                        // Duration is stored only together with a start, and a blank duration
                        // becomes 0. Start "120" with duration "" saves (120, 0); start "" with
                        // duration "30" saves (null, null).
                        await DB.RetentionPolicies_CreateOrUpdateRetentionPolicyAsync(
                            this.RetentionPolicyId,
                            txtName.Value.Trim(),
                            ddlPurgeType.SelectedValue,
                            ParseInt(ddlEnvironment.SelectedValue),
                            ParseInt(txtSize.Value),
                            chkOrphans.Checked,
                            windowStart,
                            windowStart == null ? null : ParseInt(txtWindowDuration.Value) ?? 0,
                            chkActive.Checked
                        );
                        this.CloseModalWindow(refreshParent: true);
                    }),
                    new CloseModalButtonLink { InnerText = "Cancel" }
                )
            );
        }

        /// <summary>
        /// Parses with invariant culture and yields null for empty, non-numeric or out-of-range
        /// text: "" gives null, "2147483648" gives null, "45" gives 45.
        /// </summary>
        private static int? ParseInt(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null;
    }
}
