/*
 * Renders an administration page that reports whether image-based services can be used and lists
 * the registered ones. CreateChildControls first keeps only servers that report a Docker or WSL
 * Docker version, then picks one of three info boxes: a warning when no such host exists, a
 * disabled notice with an enable button, or an enabled notice with a disable button and a
 * documentation link. It then builds a table of services sorted by name and places the info box
 * and table in the main content, hiding the table while the system setting is off. The enable and
 * disable postbacks change that setting and redirect to this page's own URL so it is rebuilt in
 * the new state.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Docker;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Data;
using Privobex.Web;

#nullable enable

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ImageBasedServices;

[CanonicalUrl("/administration/ibs")]
[PageTitle("Manage Image-Based Services")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class ManageImageBasedServicesPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ManageImageBasedServicesPage>();

    protected override void CreateChildControls()
    {
        // The Where is deferred and runs when Any() enumerates it; the null-conditional operators
        // count a server with no ServerInformation as having no Docker, and either version alone
        // is enough to count as a host.
        var dockerHosts = DB.Servers_GetServers().Where(
            s => s.ServerInformation?.DockerVersion != null || s.ServerInformation?.WslDockerVersion != null);

        InfoBox infoBox;
        // The host check comes before the setting check, so with no Docker hosts the warning is
        // shown and no enable or disable button is offered, even if the setting is on; the table's
        // visibility still follows the setting.
        if (!dockerHosts.Any())
        {
            infoBox = InfoBox.Warning(
                new H2("No Docker hosts Detected"),
                new P(
                    "BuildMaster's Image-based Services allow you to use containers images like ",
                    new Element("code", "`microsoft-dotnet-sdk"),
                    " and ",
                    new Element("code", "maven"),
                    " that have the tools and components required to build your application (such as the .NET SDK, Java SDK, etc.) already installed. "
                ),
                new P(
                    "However, BuildMaster could not detect a Docker host on any of ",
                    new A(ListServersPage.BuildUrl(), "your servers"),
                    ". See our ",
                    PrivobexDocsLink.DockerInstallation("Installing & Integrating with Docker Engine"),
                    " to learn more."
                )
            );
        }
        else if (!BuildMasterConfig.System.ImageBasedServicesEnabled)
        {
            infoBox = InfoBox.None(
                new H2("Image-based Services are Disabled"),
                new P(
                    "BuildMaster's Image-based Services allow you to use containers images like ",
                    new Element("code", "`microsoft-dotnet-sdk"),
                    " and ",
                    new Element("code", "maven"),
                    " that have the tools and components required to build your application (such as the .NET SDK, Java SDK, etc.) already installed. "
                ),
                new P(
                    "To learn more about how this feature works, see our ",
                    PrivobexDocsLink.ImageBasedservices("Image-based Services Documentation"),
                    "."
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Enable Image-based Services",
                        () =>
                        {
                            // The control tree was built with the old setting value, so the
                            // redirect makes a fresh request that rebuilds the info box and the
                            // table visibility from the new value.
                            BuildMasterConfig.System.ImageBasedServicesEnabled = true;

                            // reload page
                            Context.Response.Redirect(BuildUrl());
                        }
                    )
                )
            );
        }
        else
        {
            infoBox = InfoBox.Info(
                new H2("Image-based Services are Enabled"),
                new P(
                    "BuildMaster's Image-based Services allow you to use containers images like ",
                    new Element("code", "`microsoft-dotnet-sdk"),
                    " and ",
                    new Element("code", "maven"),
                    " that have the tools and components required to build your application (such as the .NET SDK, Java SDK, etc.) already installed. "
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Disable",
                        () =>
                        {
                            // As with enabling, the redirect makes the page rebuild so the table
                            // is hidden and the disabled notice appears.
                            BuildMasterConfig.System.ImageBasedServicesEnabled = false;

                            // reload page
                            Context.Response.Redirect(BuildUrl());
                        }
                    )
                    {
                        Solid = false,
                        Color = ButtonColor.Red,
                    },
                    new ButtonLink(
                        PrivobexDocsLink.ImageBasedservices("Image-based Services Documentation").Href,
                        "Read the Documentation"
                    )
                    {
                        Target = "_blank",
                    }
                )
            );
        }

        var imageBasedServicesTable = new AhTable(
            new AhTableHeaderRow(
                "Name",
                "Capabilities",
                "Repository",
                ""
            )
        );

        foreach (var imageBasedService in ImageBasedService.GetImageBasedServices().OrderBy(i => i.Name))
        {
            // Starting from the raw comma-separated value means that if mapping any capability
            // throws, the empty catch leaves the raw text in the cell; a null value stays null and
            // the mapping is skipped.
            string capabilities = imageBasedService.capabilities;
            try
            {
                if (imageBasedService.capabilities is not null)
                {
                    // Each comma-separated part is mapped through GetCapabilityDisplay and
                    // rejoined with "," and no space, so a value "a,b" becomes the display text of
                    // a, a comma, then the display text of b.
                    capabilities = string.Join(",",
                        imageBasedService.capabilities.Split(",").Select((capability)
                        => ImageBasedService.GetCapabilityDisplay(capability)));
                }
            }
            catch { }

            // Each row's edit link targets the service by its Name and opens in a modal.
            var editLink = new A(CreateOrEditImageBasedServicePage.BuildUrl(imageBasedService.Name), "edit")
                .ToModalLink();

            imageBasedServicesTable.AddRow(
                imageBasedService.Name,
                capabilities,
                imageBasedService.RepositoryName + ":" + imageBasedService.TagFilter,
                editLink
            );
        }


        // Right-aligns the last table column, the one with an empty header that holds the edit
        // links.
        this.HeadContent.Add(new StyleBlock(@".ah-table table td:last-child { text-align: right; }"));

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(
                infoBox,
                new TitledContainer(
                    new TitledContainerHeading(
                        "Registered Image-based Services",
                        new A(CreateOrEditImageBasedServicePage.BuildUrl(), "add custom service").ToModalLink(refreshOnClose: true)
                    ),
                    imageBasedServicesTable
                )
                {
                    // Visibility is read once while the controls are built, which is why both
                    // toggles redirect instead of relying on the current request.
                    Visible = BuildMasterConfig.System.ImageBasedServicesEnabled
                }
            )
        );
    }
}
