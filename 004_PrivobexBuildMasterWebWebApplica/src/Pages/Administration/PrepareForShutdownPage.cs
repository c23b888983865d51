/*
 * Shows one of four views for turning shutdown preparation on or off. The view depends on whether
 * the preparation flag is set in the configuration and whether the user may perform
 * Admin_ConfigureBuildMaster. While the flag is off, admins get a form to enable it and to choose
 * auto-disable after a service restart, while other users have the modal closed straight away.
 * While it is on, admins see its status and a button that clears both flags, and other users see
 * only a notice. Every save writes the configuration, invalidates the cache and closes the modal
 * with a parent refresh.
 */
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration
{
    [ModalPage]
    [PageTitle("Prepare for Shutdown")]
    [CanonicalUrl("/administration/prepare-shutdown")]
    internal sealed class PrepareForShutdownPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<PrepareForShutdownPage>();
        }

        protected override void CreateChildControls()
        {
            // This first check reads the configuration without invalidating the cache; the enabled
            // branch below clears the cache and reads the flag again before acting on it.
            if (!BuildMasterConfig.Service.ShutdownPreparationEnabled)
            {
                if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                {
                    // No Checked value is set on either box, so the form does not reflect the
                    // stored flags, and Save writes exactly what the admin ticks.
                    var chkEnableShutdownPreparation = new AhCheckboxInput("Enable Shutdown Preparation");
                    var chkAutoDisable = new AhCheckboxInput("Disable Shutdown Preparation after Service Restart");

                    // The box is only disabled in the UI; the Save handler below still writes
                    // chkAutoDisable.Checked without checking the mode.
                    if (BuildMasterConfig.Service.HighAvailabilityMode)
                    {
                        chkAutoDisable.Disabled = true;
                        chkAutoDisable.Title = "Setting not available in High Availability Mode";
                    }

                    this.MainContent.Add(
                        InfoBox.Warning(@"When Shutdown Preparation is enabled, newly-created builds, deployments, and other executions will remain in a pending state while currently-running executions will continue to run. This setting allows you to perform maintenance tasks, apply updates, or otherwise shut down the BuildMaster service without disrupting ongoing builds and deployments."),
                        new SlimFormField("Options:",
                            new Div(chkEnableShutdownPreparation),
                            new Div(chkAutoDisable)
                        ),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Save", () => {
                                // Both flags are written before the cache is invalidated, so the
                                // next configuration read sees them together.
                                BuildMasterConfig.Service.ShutdownPreparationEnabled = chkEnableShutdownPreparation.Checked;
                                BuildMasterConfig.Service.ShutdownPreparationAutoDisable = chkAutoDisable.Checked;
                                BuildMasterConfig.InvalidateCache();

                                this.CloseModalWindow(refreshParent: true);
                            }),
                            new CloseModalButtonLink()
                        )
                    );
                }
                else
                {
                    // A user without the admin task has nothing to configure while preparation is
                    // off, so the modal closes at once and refreshes the parent.
                    this.CloseModalWindow(refreshParent: true);
                }
            }
            else
            {
                if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
                {
                    // Clears the cache before reading the flag again, so a value that changed
                    // since the first check is not shown as still enabled; if it is now off, the
                    // modal simply closes.
                    BuildMasterConfig.InvalidateCache();

                    if (!BuildMasterConfig.Service.ShutdownPreparationEnabled)
                    {
                        this.CloseModalWindow(refreshParent: true);
                        return;
                    }

                    // The auto-disable row shows a warning block when the flag is false and a
                    // success block when it is true.
                    this.MainContent.Add(
                        InfoBox.Error("Shutdown Preparation is currently enabled and newly-created builds, deployments, and other executions will remain in a pending state while currently-running executions will continue to run. This allows you to perform maintenance tasks, apply updates, or otherwise shut down the BuildMaster service without disrupting ongoing builds and deployments."),
                        new SlimFormField("Automatically disable:",
                            !BuildMasterConfig.Service.ShutdownPreparationAutoDisable
                                ? new InfoBlock(InfoBlockType.Warning, "Manual Disable Required") { Solid = false }
                                : new InfoBlock(InfoBlockType.Success, "Automatically Disable on Service Restart") { Solid = false }
                        ),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Manually Disable Shutdown Preparation", () => {
                                // Disabling also clears the auto-disable flag, so no stale value
                                // stays stored for the next time preparation is enabled.
                                BuildMasterConfig.Service.ShutdownPreparationEnabled = false;
                                BuildMasterConfig.Service.ShutdownPreparationAutoDisable = false;
                                BuildMasterConfig.InvalidateCache();

                                this.CloseModalWindow(refreshParent: true);
                            }),
                            new CloseModalButtonLink()
                        )
                    );
                }
                else
                {
                    // A user without the admin task cannot change anything here, so the page shows
                    // only the notice and a close button.
                    this.MainContent.Add(
                        InfoBox.Error("BuildMaster is preparing for shutdown, which means that newly-created builds, deployments, and other executions will remain in a pending state until the administrator completes maintenance tasks such as applying updates."),
                        new ActionButtonContainer(new CloseModalButtonLink(true))
                    );
                }
            }
        }

        /// <summary>
        /// Left empty so that any signed-in user can open this page; the checks against
        /// Admin_ConfigureBuildMaster inside CreateChildControls decide what each user sees.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
