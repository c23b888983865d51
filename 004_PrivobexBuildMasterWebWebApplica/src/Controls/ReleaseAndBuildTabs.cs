/*
 * Builds an underlined tab strip with a Release Overview tab followed by one tab per active build
 * of the release. It selects the chosen build's tab, or the release tab when no build is chosen.
 * The build constructor also appends a selected tab for a build that is not active.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class ReleaseAndBuildTabs : SimplePageControl
    {
        private UnderlinedTabs tabs;

        public ReleaseAndBuildTabs(BuildModel model)
        {
            if (model.Build.Release_Id == null)
                // unable to render tabs for unassociated build
                return;

            this.CreateTabs(model.ReleaseModel, model.Build.Build_Id);

            // Must run after CreateTabs, because it appends to the tabs field that CreateTabs
            // assigns.
            if (model.Build.BuildStatus_Name != "Active")
            {
                // this build is destined for the archive; add a fake tab at the end to make it look consistent
                this.tabs.Add("#" + model.Build.Build_Number, BuildOverviewPage.BuildUrl(model.Build), selected: true);
            }
        }
        public ReleaseAndBuildTabs(ReleaseModel model, int? selectedBuildId = null)
        {
            this.CreateTabs(model, selectedBuildId);
        }
        private void CreateTabs(ReleaseModel model, int? selectedBuildId)
        {
            this.tabs = new UnderlinedTabs();
            this.Controls.Add(this.tabs);

            var release = model.Release;
            // A null selectedBuildId selects this tab; otherwise the build tab whose Build_Id
            // matches is selected.
            tabs.Add("Release Overview", ReleaseOverviewPage.BuildUrl(release.Application_Id, release.Release_Id), selected: selectedBuildId == null);

            foreach (var build in model.ActiveBuilds)
            {
                tabs.Add("#" + build.Build_Number, BuildOverviewPage.BuildUrl(build), selected: build.Build_Id == selectedBuildId);
            }
        }
    }
}
