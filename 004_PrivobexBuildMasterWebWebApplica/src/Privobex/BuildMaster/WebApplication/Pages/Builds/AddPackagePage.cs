/*
 * Shows a modal form for manually attaching a NuGet or universal package to a build.
 * CreateChildControlsAsync first checks that the user may manage the build's application, then
 * loads that application's package sources from a short-lived static cache, querying them when the
 * entry is missing or expired. With no usable sources it shows only an error linking to the ProGet
 * connections page; otherwise the attach button resolves the chosen source to get its package
 * type, stores the package against BuildId and closes the modal.
 */
using System.Runtime.Caching;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.Diagnostics;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.PackageSources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.WebApplication.Pages.Builds;

[CanonicalUrl("/builds/add-package")]
[ModalPage]
[PageTitle("Attach Package")]
internal sealed class AddPackagePage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl(int buildId) => BuildUrlBase<AddPackagePage>(Arg("BuildId", buildId));

    [QueryStringArgument]
    public int BuildId { get; set; }

    protected override async Task CreateChildControlsAsync()
    {
        var context = new BuildModel(this.BuildId);
        // The permission check runs before the build is known to exist; for a missing build the
        // application id passed is null.
        if (!UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: context.Build?.Application_Id))
        {
            this.CloseModalWindow(true);
            return;
        }

        if (context.Build == null)
            throw new HttpException(404, $"Build (id={this.BuildId}) not found.");

        var credContext = new CredentialResolutionContext(context.Build.Application_Id, null);

        // Sources are cached per application id, matching the resolution context, which is built
        // from the application id alone.
        var connectionKey = context.Build.Application_Id.ToString();
        var sources = cache.Get(connectionKey) as PackageSourceId[];
        if (sources == null)
        {
            // Only NuGet and universal package sources are kept, and only their ids are cached;
            // the source object itself is fetched again when attaching.
            sources = await AhPackages.GetPackageSourcesAsync(credContext).Where(s => s is INuGetPackageSource or IUniversalPackageSource).Select(s => s.SourceId).ToArrayAsync(this.Context.CancellationToken);

            // A sliding expiration of 30 seconds keeps an application's list cached as long as it
            // is read at least once every 30 seconds.
            cache.Add(connectionKey, sources, new CacheItemPolicy { SlidingExpiration = TimeSpan.FromSeconds(30) });
        }

        if (sources.Length == 0)
        {
            // Target _top makes the link open in the main window instead of inside the modal
            // frame.
            this.MainContent.Add(
                InfoBox.Error("To attach a package to a build, you must first ", new A(ProGetConnectionsOverviewPage.BuildUrl(), "connect to ProGet") { Target = "_top" }, ".")
            );
            return;
        }

        var ddlSource = new Select(sources.Select(s => new Option(s.ToString(), s.ToString())));
        var txtName = new AhTextInput { Required = true };
        var txtVersion = new AhTextInput { Required = true };

        var attachButton = new PostBackButtonLink("Attach Package", async () =>
        {
            // The selected value is the text of a PackageSourceId from the sources array, so it
            // converts back into a PackageSourceId here.
            var sourceId = new PackageSourceId(ddlSource.SelectedValue!);
            var source = await AhPackages.GetPackageSourceAsync(sourceId, credContext, this.Context.CancellationToken);
            await Privobex.BuildMaster.Data.DB.Packages_CreatePackageAsync(
                txtName.Value,
                ddlSource.SelectedValue!,
                txtVersion.Value,
                buildId: this.BuildId,
                packageType: PackageTypes.FromPackageSource(source)
            );

            this.CloseModalWindow(true);
        });

        this.MainContent.Add(
            InfoBox.Info("Packages are attached by certain operations, like ", new Element("code", "NuGet::Push-Package"), " and ", new Element("code", "ProGet::Repackage"), ", and provide a link back to ProGet with the packages built or repackaged. You can manually attach if needed. ", "See our ", PrivobexDocsLink.ContainerAndPackageSources("Container & Package Sources Documentation"), " to learn more "),
            new SlimFormField("Source feed:", ddlSource),
            new SlimFormField("Package Name:", txtName),
            new SlimFormField("Package Version:", txtVersion),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(SelectArtifactPage.BuildUrl(this.BuildId), "Attach Artifact/Container")
                    {
                        Color = ButtonColor.Gray,
                        Hollow = true
                    }
                ),
                attachButton,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Access is checked inside CreateChildControlsAsync against the build's application instead.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

    /// <summary>
    /// Shared by all requests to this page; keys are application ids as strings and values are
    /// PackageSourceId arrays.
    /// </summary>
    private static readonly MemoryCache cache = new("AddPackagePage");
}
