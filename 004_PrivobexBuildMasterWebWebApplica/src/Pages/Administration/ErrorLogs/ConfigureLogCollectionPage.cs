/*
 * Shows a modal admin page that switches diagnostic collection and transmission on or off, with
 * the current state taken from BuildMasterConfig.Diagnostics.IsLoupeEnabled. When it is on, the
 * page shows a warning with the automatic cut-off time and a Disable Now button. When it is off,
 * it explains what would be sent and offers Enable, which sets a 30-day expiry. Both actions then
 * ask the service to run its "Service Heartbeat" executer and close the modal, refreshing the
 * parent page.
 */
using System;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;
using ButtonColor = Privobex.Web.Controls.ButtonLinks.ButtonColor;
using CloseModalButtonLink = Privobex.Web.Controls.ButtonLinks.CloseModalButtonLink;
using H2 = Privobex.Web.Controls.SimpleHtml.H2;
using HttpArgumentProvider = Privobex.Web.HttpArgs.HttpArgumentProvider;
using I = Privobex.Web.Controls.SimpleHtml.I;
using P = Privobex.Web.Controls.SimpleHtml.P;
using PageTitleAttribute = Privobex.Web.PageFree.PageTitleAttribute;
using PostBackButtonLink = Privobex.Web.Controls.ButtonLinks.PostBackButtonLink;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs
{
    [PageTitle("Configure Collection & Transmission")]
    [CanonicalUrl("/administration/log-collection")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    [ModalPage]
    internal sealed class ConfigureLogCollectionPage : BuildMasterSimplePage
    {
        protected override void CreateChildControls()
        {
            // The page reads the state only at render time; the buttons below change configuration
            // and rely on the parent refresh to show the result.
            if (BuildMasterConfig.Diagnostics.IsLoupeEnabled())
            {
                this.MainContent.Add(
                    InfoBox.Warning(
                        new H2("Log Collection & Transmission is Enabled"),
                        new P("BuildMaster is collecting and transmitting detailed diagnostic data to our servers.\n" +
                            "This data is intended to troubleshoot a specific problem and should not be enabled unless you\n" +
                            "'re actively working with our team on the issue."),
                        new I("This will automatically be disabled on "+ WUtil.FormatUtcDateTime(BuildMasterConfig.Diagnostics.LoupeEnabledUntil) + ".")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Disable Now",
                            () =>
                            {
                                // Disabling is done only by clearing the expiry to null; no
                                // separate on/off flag is written here.
                                BuildMasterConfig.Diagnostics.LoupeEnabledUntil = null;
                                // The same executer is triggered after enabling, so both
                                // transitions notify the service in the same way before the modal
                                // closes.
                                BuildMasterServiceMessenger.RunExecuter("Service Heartbeat");
                                this.CloseModalWindow(refreshParent: true);
                            })
                        { 
                            // Styled as an error button to stand out, since leaving transmission
                            // running is the state this page warns against.
                            Color = ButtonColor.Error
                        },
                        new CloseModalButtonLink()
                    )
                );
            }
            else
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new H2("Log Collection & Transmission is Disabled"),
                        new P("BuildMaster can collect and transmit detailed diagnostic data to our servers. This can help our engineers\n" +
                            "diagnose/troubleshoot a specific problem with your instance."),
                        new P("Although no secure data (keys, passwords, user-generated logs, etc) will be transmitted, some \n" +
                            "information that's readily displayed in the UI (application names, build numbers, etc) is included\n" +
                            "The data is mostly system load (memory, CPU, etc), performance metrics (web requests, database calls, etc),\n" +
                            "log messages, and error stack traces. "),
                        new P( "Please do not enable this feature unless you're actively working with one of our support engineers.")
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink(
                            "Enable",
                            () =>
                            {
                                // The expiry is stored in UTC, 30 days from the click. For
                                // example, enabling at 14:00 UTC yields a cut-off at 14:00 UTC
                                // thirty days later, which the enabled branch then displays
                                // through WUtil.FormatUtcDateTime.
                                BuildMasterConfig.Diagnostics.LoupeEnabledUntil = DateTime.UtcNow.AddDays(30);
                                // Loupe.Enable is called only if this process has not enabled it
                                // yet. IsLoupeEnabled is passed as a method group, so Loupe
                                // receives a callback it can query later rather than a fixed true.
                                // The version comes from this assembly and is asserted non-null.
                                if (!Loupe.Enabled)
                                    Loupe.Enable("BuildMaster", "Web", typeof(ConfigureLogCollectionPage).Assembly.GetName().Version!, BuildMasterConfig.Diagnostics.IsLoupeEnabled);
                                
                                BuildMasterServiceMessenger.RunExecuter("Service Heartbeat");
                                this.CloseModalWindow(refreshParent: true);
                            }
                        ),
                        new CloseModalButtonLink()
                    )
                );
            }
        }

        /// <summary>
        /// The page takes no arguments, so the URL is just the canonical route.
        /// </summary>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<ConfigureLogCollectionPage>();
        }
    }
}
