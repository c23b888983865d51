/*
 * Shows the result of syncing CI builds for one connection as a success or error box, or hides
 * itself. When build syncing is requested and the connection's sync status shows its first item
 * true, it waits for that to turn false; otherwise it starts a sync itself. Without syncing, only
 * an error recorded on the project makes the box visible. Set ShowMoreDetails before
 * initialization, since that is when it is read.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.CI
{
    internal sealed class CISyncedInfoBlock : InfoBox
    {
        private readonly CIServerConnection connection;
        private readonly bool syncBuilds;

        public CISyncedInfoBlock(CIServerConnection connection, bool syncBuilds)
            : base()
        {
            this.connection = connection;
            this.syncBuilds = syncBuilds;
        }

        public bool ShowMoreDetails {get;set; }

        protected async override Task InitializeAsync()
        {
            bool showError = false;
            try
            {
                if (this.syncBuilds)
                {
                    // If a sync is already under way, no second one is started: the status is
                    // checked once a second until its first item turns false.
                    var status = this.connection.GetSyncStatus();
                    if (status.Item1)
                    {
                        do
                        {
                            // The delay uses the page's cancellation token, so an ended request
                            // throws here and lands in the catch below.
                            await Task.Delay(TimeSpan.FromSeconds(1), this.Page.Context.CancellationToken);
                        }
                        while (this.connection.GetSyncStatus().Item1);
                    }
                    else
                    {
                        await this.connection.SyncCIBuildsAsync(true, this.Page.Context.CancellationToken);
                    }

                    this.BoxType = InfoBoxType.Success;
                    this.Controls.Add(this.connection.Service.ServiceName + " Builds for ", new Element("code", this.connection.ConnectionName), " have been successfully synchronized.");
                }
                else if (this.connection.Project.LastSyncError != null)
                {
                    showError = true;
                }
                else
                {
                    this.Visible = false;
                }
            }
            catch
            {
                // Any exception, including cancellation, becomes the error box. Its text still
                // shows the project's LastSyncError, whatever the exception was.
                showError = true;
            }

            if (showError)
            {
                this.BoxType = InfoBoxType.Error;
                this.Controls.Add(
                  this.connection.Service.ServiceName + " Builds for ",
                  new Element("code", this.connection.ConnectionName),
                  (" could not be synced from  " + this.connection.Service.ServiceName + ": " + this.connection.Project.LastSyncError),
                  new Privobex.Web.Controls.Layout.ActionButtonContainer(
                      new Privobex.Web.Controls.ButtonLinks.ButtonLink(Pages.Connections.CI.CIProjectDetailsPage.BuildUrl(this.connection.ResourceInfo.SecureResource_Id), "More Details").ToModalLink(true)
                  )
                  {
                      // Read once, at this point, so a later change to ShowMoreDetails has no
                      // effect on this button.
                      Visible = this.ShowMoreDetails
                  }
                );
            }

            // Called last, so the controls added above are already in place when the base
            // initializes.
            await base.InitializeAsync();
        }
    }
}
