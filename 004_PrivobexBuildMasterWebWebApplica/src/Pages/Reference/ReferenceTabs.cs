/*
 * Shows the reference navigation as underlined tabs linking to the operations listing, the
 * functions listing and the native API page. The tab matching the selected value is marked active.
 */
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Reference
{
    internal sealed class ReferenceTabs : SimplePageControl
    {
        public enum SelectedTab
        {
            Overview,
            Operations,
            Functions,
            Api
        }

        /// <summary>
        /// Each tab is active only when selected equals its enum value, so passing Overview leaves
        /// all three tabs unselected.
        /// </summary>
        public ReferenceTabs(SelectedTab selected)
        {
            this.Controls.Add(
                new UnderlinedTabs(
                    new Tab(new A(Operations.OperationsListingPage.BuildUrl(), "Operations"), selected == SelectedTab.Operations),
                    new Tab(new A(Functions.FunctionsListingPage.BuildUrl(), "Functions"), selected == SelectedTab.Functions),
                    new Tab(new A(ApiReferencePage.BuildUrl(), "Native API"), selected == SelectedTab.Api)
                )
            );
        }
    }
}
