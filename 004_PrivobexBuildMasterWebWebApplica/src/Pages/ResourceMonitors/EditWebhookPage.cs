/*
 * Builds a modal form for creating or editing a webhook and saves it. When WebhookId is given, the
 * stored record is loaded and its serialized configuration is deserialized. Otherwise a new
 * instance of the query-string WebhookType is created. Either way, an extension editor is bound to
 * that instance, and generated jQuery keeps the name field, the hook URL preview and the
 * action-specific fields in sync on the client. Saving rebuilds the webhook from the editor,
 * serializes it and passes it with the form values to DB.Webhooks_CreateOrUpdateWebhookAsync.
 * Privilege checks depend on whether the stored webhook's application matches the query-string
 * application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Webhooks;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ResourceMonitors
{
    [CanonicalUrl("/administration/webhooks/edit")]
    [ModalPage]
    [PageTitle("Create Webhook")]
    internal sealed class EditWebhookPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [QueryStringArgument(IsOptional = true)]
        public int? WebhookId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type WebhookType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }

        /// <summary>
        /// Builds the URL for editing an existing webhook by id.
        /// </summary>
        public static string BuildUrl(int webhookId) => HttpArgumentProvider.BuildUrl<EditWebhookPage>(Arg(nameof(WebhookId), webhookId));
        /// <summary>
        /// Builds the URL for creating a webhook of the given type, optionally scoped to one
        /// application; this scope also hides the application picker.
        /// </summary>
        public static string BuildUrl(Type webhookType, int? applicationId = null) => HttpArgumentProvider.BuildUrl<EditWebhookPage>(Arg(nameof(WebhookType), webhookType), Arg(nameof(ApplicationId), applicationId));

        protected override async Task CreateChildControlsAsync()
        {
            // Stays null until the edit branch loads the record, so initializers that read it
            // before then see no webhook.
            Webhooks_Extended webhook = null;

            var txtName = new AhTextInput
            {
                IsIdRequired = true,
                Required = true,
                MaxLength = 255,
                Pattern = @"^[a-zA-Z0-9\-_]+$",
                ServerValidate = v =>
                {
                    // Names are compared case-insensitively and the webhook being edited is
                    // excluded; when creating, WebhookId is null, so every existing name counts as
                    // a clash.
                    if (DB.Webhooks_GetWebhooks(true).Any(h => h.Webhook_Id != this.WebhookId && string.Equals(h.Webhook_Name, v, StringComparison.OrdinalIgnoreCase)))
                        return new ValidationResults(false, "Webhook names must be unique.");

                    return true;
                }
            };

            var ddlApplication = new ApplicationPickerOld
            {
                IsIdRequired = true
            };
            // The empty value stands for "no application"; the client script treats it as falsy
            // and resets the name placeholder to the bare type prefix.
            ddlApplication.Items.Insert(0, new SelectListItem("(any)", string.Empty, true));

            // These three option values drive both the field toggling in the script and the
            // active, plan and variables arguments written on Save.
            var ddlAction = new Privobex.Web.Controls.SimpleHtml.Select(new Option("Create new build", "build"), new Option("Execute a custom script", "plan"), new Option("Nothing (disabled)", "disabled")) { IsIdRequired = true };
            var chkCreateVariables = new AhCheckboxInput
            {
                LabelText = "Create $Branch and $CommitHash variables on build",
                Checked = webhook?.CreateVariables_Indicator ?? false
            };
            var fldActionBuild = new SlimFormField("Create variables:", chkCreateVariables) { IsIdRequired = true };

            // Supplies autocomplete values by listing the OtterScript raft items visible to the
            // page's application and yielding each id relative to that application.
            async IAsyncEnumerable<string> getPlanNames(string filter, AhHttpContext context)
            {
                using var raftItemSource = new RaftItemSource(false);
                foreach (var item in await raftItemSource.GetAllItemsForContextAsync((ApplicationId)this.ApplicationId, RaftItemType.OtterScript))
                    yield return item.RaftItemId.ToAppRelativeId((ApplicationId)this.ApplicationId);
            }

            var txtPlan = new AhTextInput
            {
                IsIdRequired = true,
                GetAutoCompleteValues = getPlanNames,
                ServerValidate = s => string.IsNullOrWhiteSpace(s) && ddlAction.SelectedValue == "plan" ? new ValidationResults(false, "Script name is required.") : true,
                ServerValidateIfNullOrEmpty = true
            };
            var fldActionPlan = new SlimFormField("Script:", txtPlan)
            {
                IsIdRequired = true,
                HelpText = "Enter the name of a global or application-scoped deployment script to execute when a new commit is detected in the repository. This may be left blank if the hook is scoped to a specific application."
            };

            ExtensionEditor ctlEditor;

            if (this.WebhookId != null)
            {
                webhook = await DB.Webhooks_GetWebhookAsync(WebhookId, null);
                if (webhook is null)
                    throw new HttpException(404, $"Webhook ID={WebhookId} not found.");

                // The editor is chosen from the runtime type of the stored configuration, and
                // WebhookType is overwritten with it, so Save recreates that type rather than any
                // type given in the query string.
                var wh = Persistence.DeserializeFromPersistedObjectXml<Webhook>(webhook.Webhook_Configuration, true);
                ctlEditor = WebhookEditor.GetEditor(wh.GetType());
                ctlEditor.BindToInstance(EnsureSecretToken(wh));

                this.WebhookType = wh.GetType();
                txtName.Value = webhook.Webhook_Name;
                txtPlan.Value = webhook.Plan_Name;
                chkCreateVariables.Checked = webhook.CreateVariables_Indicator;
                ddlApplication.SelectedApplicationId = webhook.Application_Id;
                // The action is derived from the stored fields: an inactive hook shows "disabled",
                // an active hook with a script name shows "plan", and any other active hook shows
                // "build".
                if (!webhook.Active_Indicator)
                    ddlAction.SelectedValue = "disabled";
                else if (!string.IsNullOrEmpty((webhook.Plan_Name)))
                    ddlAction.SelectedValue = "plan";
                else
                    ddlAction.SelectedValue = "build";
            }
            else
            {
                ctlEditor = WebhookEditor.GetEditor(this.WebhookType);
                // This branch requires WebhookType; a fresh instance gets a secret token before
                // the editor is bound to it.
                ctlEditor.BindToInstance(EnsureSecretToken((Webhook)Activator.CreateInstance(this.WebhookType)));
            }

            // Uses the type's DisplayName attribute if present, else its class name, for the
            // title, help text and name prefix.
            var whTypeName = WebhookType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? WebhookType.Name;

            if (webhook is not null)
                this.Title = "Edit " + webhook.Webhook_Name + " Webhook";
            else
                this.Title = "Create " + whTypeName + " Webhook";

            // Captures the name before any default is applied, so a generated default does not
            // count as user input; the client script only replaces the name on application change
            // when this attribute is empty.
            txtName.Attributes["data-user-value"] = txtName.Value;
            txtName.Attributes["data-default-prefix"] = whTypeName;
            if ((ApplicationId ?? webhook?.Application_Id) is int appId)
            {
                var appName = ApplicationCache.GetApplication(appId)?.Application_Name;
                // For example, type name "GitHub" and application "Web" give the placeholder
                // "GitHub-Web", which also becomes the value when no name is stored.
                txtName.Placeholder = whTypeName + '-' + appName;
                txtName.Value = AH.CoalesceString(txtName.Value, txtName.Placeholder);
            }
            else
            {
                txtName.Placeholder = whTypeName ?? "";
            }

            // The span with id ctlHookName is filled in by the script below with the current name,
            // or "[name]" when the name is empty.
            var txtHookUrl = new LiteralHtml($"<span style=\"user-select: all\">{HttpUtility.HtmlEncode(SDK.BaseUrl)}/api/hooks/<span id=\"ctlHookName\">[name]</span></span>", false);

            this.MainContent.Add(
                InfoBox.Info("BuildMaster will listen for notifications from ", whTypeName, " on the URL below; you'll need to ", new A("https://docs.example/support/documentation/buildmaster/builds/continuous-integration/repository-hooks?utm_source=buildmaster&utm_medium=webhook&utm_campaign=bminternal5", "configure this in " + whTypeName) { Target = "_blank" }, " as well."),
                new SlimFormField("Webhook name:", txtName),
                new SlimFormField("Run for application:", ddlApplication) { Visible = this.ApplicationId == null },
                ctlEditor.EditorControl,
                new SlimFormField("Action:", ddlAction),
                fldActionBuild,
                fldActionPlan,
                new SlimFormField("Url:", txtHookUrl),
                new RenderJQueryDocReadyDelegator(w => w.Write($@"
function fieldToggle(field, visible) {{
    var $field = $(field);
    var category = $field.toggle(visible).data('category') || 'General';
    var originalCategory = $field.data('original-category') || ($field.data('original-category', category), category);
    if (visible) {{
        $field.data('category', originalCategory);
    }} else {{
        $field.data('category', Date.now()); // just needs to be able to avoid collisions
    }}
}}
var name = $('#{txtName.ID}').on('change', function() {{
    $(this).attr('data-user-value', this.value);
}}).on('input, blur', function() {{
    $('#ctlHookName').text(this.value || '[name]');
}}).trigger('blur');
$('#{ddlAction.ID}').on('change', function() {{
    fieldToggle('#{fldActionBuild.ID}', this.value == 'build');
    fieldToggle('#{fldActionPlan.ID}', this.value == 'plan');
}}).trigger('change');
" +
                    (this.ApplicationId.HasValue ? "" : $@"$('#{ddlApplication.ID}').on('change', function() {{
    var prefix = name.attr('data-default-prefix');
    var shouldReplace = !name.attr('data-user-value');
    if (this.value) {{
        var appName = $('option:selected', this).text();
        name.attr('placeholder', prefix + '-' + appName);
        if (shouldReplace) {{
            name.val(name.attr('placeholder')).trigger('blur');
        }}
    }} else {{
        name.attr('placeholder', prefix);
        if (shouldReplace) {{
            name.val('').trigger('input').trigger('blur');
        }}
    }}
}});
")
                )),
                new ActionButtonContainer(
                    new PostBackButtonLink { InnerText = "Save", ClickAsync = async () =>
                    {
                        // A new instance of the resolved type is filled from the editor's current
                        // values and becomes the configuration to persist.
                        var wh = Activator.CreateInstance(this.WebhookType);
                        ctlEditor.WriteToInstance(wh);

                        // Passes WebhookId, which is null when creating. The hook is active unless
                        // the action is "disabled", the script name is kept only for "plan", and
                        // variables are created only for "build" with the box checked.
                        await DB.Webhooks_CreateOrUpdateWebhookAsync(
                            txtName.Value.Trim(),
                            ddlApplication.SelectedApplicationId ?? this.ApplicationId,
                            Persistence.SerializeToPersistedObjectXml(wh),
                            ddlAction.SelectedValue != "disabled",
                            ddlAction.SelectedValue == "plan" ? txtPlan.Value.Trim() : null,
                            ddlAction.SelectedValue == "build" && chkCreateVariables.Checked,
                            this.WebhookId
                        );

                        this.CloseModalWindow();
                    }},
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Chooses between the application-level privilege and the global monitor-management
        /// privilege.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
            int? appId = this.ApplicationId;

            if (WebhookId != null)
            {
                var wh = DB.Webhooks_GetWebhook(WebhookId, null);
                // If the stored webhook belongs to another application than the query string
                // names, for example query 5 and stored 7, the page demands the global privilege
                // instead of rights on application 5. If the webhook is not found, the
                // query-string id is kept.
                if (wh != null && (appId != wh.Application_Id))
                    appId = null;
            }

            if (appId == null)
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Monitors_ManageMonitors);
            else
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Applications_ManageApplication, null, appId);
        }

        /// <summary>
        /// Gives a webhook with a blank or whitespace token a new GUID string and leaves existing
        /// tokens unchanged; it returns the same instance so it can wrap the argument to
        /// BindToInstance.
        /// </summary>
        internal static Webhook EnsureSecretToken(Webhook instance)
        {
            if (string.IsNullOrWhiteSpace(instance.SecretToken))
                instance.SecretToken = Guid.NewGuid().ToString();

            return instance;
        }
    }
}
