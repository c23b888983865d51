/*
 * A modal administration page that shows one error-log message, chosen by the MessageId query
 * argument. CreateChildControls loads the message. If it no longer exists, the page shows an error
 * box with a close button. Otherwise it adds a copy script and a preformatted block holding the
 * message text, the details, and a footer of category, level and logged time, plus a button that
 * copies that block.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Diagnostics;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Licensing;

namespace Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs
{
    [CanonicalUrl("/administration/error-log/entry")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [PageTitle("View Message")]
    [ModalPage]
    [LicenseNotRequired]
    internal sealed class ViewLogMessagePage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public int MessageId { get; set; }

        public static string BuildUrl(int messageId) => HttpArgumentProvider.BuildUrl<ViewLogMessagePage>(Arg(nameof(MessageId), messageId));

        protected override void CreateChildControls()
        {
            var message = DB.LogMessages_GetMessage(this.MessageId);
            if (message == null)
                AhControls.Add(
                    this.MainContent,
                    InfoBox.Error($"Message #{this.MessageId} no longer exists; it may have already been deleted."),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
            else
            {
                // Copies the innerText of the first pre element on the page, wrapped in
                // triple-backtick fences. It puts the text into a hidden fixed-position textarea,
                // selects it, runs the copy command, and then removes the textarea.
                this.HeadContent.Add(new JavascriptBlock(
@"function copyToClipboard() {
    var text = ""```\n"" + document.getElementsByTagName('pre')[0].innerText + ""\n```"";

    var textarea = document.createElement('textarea');
    textarea.value = text;

    textarea.style.position = 'fixed';  // Prevent scroll jump
      textarea.style.opacity = '0';
    document.body.appendChild(textarea);
    textarea.select();

    document.execCommand('copy');
    document.body.removeChild(textarea);

    alert('Message copied to Clipboard');
}"
                ));

                // Null detail bytes give an empty string, so the block keeps its blank separator
                // lines. The level number is cast to MessageLevel so its name shows when defined.
                // The button's onclick returns false, which stops the "#" link from navigating.
                AhControls.Add(
                    this.MainContent,
                    new Pre(
                        message.Message_Text + "\n\n",
                        $"{(message.Details_Bytes == null ? null : UTF8Encoding.GetString(message.Details_Bytes))}\n\n" + //utf-8 for error log
                        $"::{message.Category_Name} {(MessageLevel)message.Message_Level} on {WUtil.FormatUtcDateTime(message.Logged_Date)}::"
                        )
                    {
                        Style = "width:95%; padding:10px; border:solid 1px #ccc;font-size:12px;white-space:pre-wrap"
                    },
                    new ActionButtonContainer(new ButtonLink("#", "Copy to Clipboard") { Attributes = { ["onclick"] = "copyToClipboard(); return false;" }, Hollow = true, Color = ButtonColor.Blue }, new CloseModalButtonLink())
                );
            }
        }
    }
}
