/*
 * Renders a modal page that tests a stored service credential and shows the messages it logged
 * while testing. CreateChildControls loads the credential by its query-string ID and checks that
 * it is a service credential and that the return URL is local. It then adds an AJAX-rendered inner
 * div, plus Edit and Close buttons. The inner div listens to the credential's MessageLogged event,
 * awaits ValidateAsync and stops listening. It then shows an info box coloured by the result and
 * the highest logged level, above the captured text.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.Credentials;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.HttpArgs;
using Privobex.Diagnostics;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;

[CanonicalUrl("/secure-credentials/verify")]
[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
[ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
internal sealed class VerifySecureCredentialsPage : BuildMasterSimplePage, IPrivilegesValidator
{
    [QueryStringArgument(IsOptional = true)]
    public int? CredentialId { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string ReturnUrl { get; set; }

    public static string BuildUrl(int credentialId, string returnUrl) => BuildUrlBase<VerifySecureCredentialsPage>(
        Arg(nameof(CredentialId), credentialId),
        Arg(nameof(ReturnUrl), returnUrl)
    );

    protected override void CreateChildControls()
    {
        // A missing credential, or one whose secure part is not ServiceCredentials, ends the page
        // with ArgumentException before anything is added.
        var creds = DB.Credentials_GetCredential(this.CredentialId) ?? throw new ArgumentException($"SecureCredential (ID={this.CredentialId}) not found.", nameof(this.CredentialId));
        var serviceCreds = creds.SecureCredentials as ServiceCredentials ?? throw new ArgumentException($"\"{creds.Credential_Name}\" is not a valid service credential.", nameof(this.CredentialId));

        // ReturnUrl becomes the Edit button's link, so a non-local value is rejected here by
        // throwing.
        if (!WUtil.IsLocalUrl(this.ReturnUrl)) throw new ArgumentException(nameof(this.ReturnUrl));

        this.Title = $"Test \"{creds.Credential_Name}\" Service";

        this.MainContent.Add(
            new AjaxContentRenderer(new Inner(serviceCreds))
            {
                LoadingContent = InfoBox.Info($"Testing {creds.Credential_Name}...")
            },
            new ActionButtonContainer(
                new ButtonLink(this.ReturnUrl, "Edit"),
                new CloseModalButtonLink()
            )
        );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    private sealed class Inner : Div
    {
        private readonly ServiceCredentials creds;
        public Inner(ServiceCredentials creds)
        {
            this.creds = creds;
        }

        protected override async Task InitializeAsync()
        {
            var buffer = new System.Text.StringBuilder();
            // Starting at the lowest level means that when nothing is logged, a true result shows
            // as Success.
            var maxMessageLevel = MessageLevel.Debug;

            void handler(object _, LogMessageEventArgs args)
            {
                buffer.AppendLine($"[{args.Level}] {args.Message}");
                // Keeps the highest level seen. For example, Debug then Warning then Info leaves
                // Warning.
                if (args.Level > maxMessageLevel)
                {
                    maxMessageLevel = args.Level;
                }
            }

            creds.MessageLogged += handler;

            // Uses the request's cancellation token when the div is on a page, otherwise no token.
            var result = await creds.ValidateAsync(this.Page?.Context.CancellationToken ?? default);
            // Detaching stops later messages from the same credential object from reaching this
            // buffer.
            creds.MessageLogged -= handler;

            // A false result is always Error. A true result is Error or Warning if a message of
            // that level was logged, otherwise Success.
            this.Controls.Add(
                new InfoBox(
                    !result ? InfoBoxType.Error : maxMessageLevel switch { MessageLevel.Error => InfoBoxType.Error, MessageLevel.Warning => InfoBoxType.Warning, _ => InfoBoxType.Success },
                    "Validation Complete"
                ),
                new Element("pre", buffer.ToString())
            );
        }
    }
}
