/*
 * Two ProGet integration pages: a modal explaining the benefits of connecting, and an overview
 * listing every stored credential whose secure part is a ProGetServiceCredentials. Each connection
 * renders its stored details immediately. Live server details come from a nested control that
 * queries ProGet for version, feeds, asset directories and SCA permission. With no ProGet
 * credentials, a call to action is shown, which the onboarding helper may replace with its own
 * controls; otherwise a success banner goes on top. The info page's skip button sets an onboarding
 * flag that also hides that button afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;

[CanonicalUrl("/proget/info")]
[PageTitle("ProGet Integration Information")]
[ModalPage]
internal sealed class ProGetInfoPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ProGetInfoPage>();

    protected override void CreateChildControls()
    {
        // Gives the benefit list disc bullets and 10px vertical spacing.
        this.HeadContent.Add(
            new StyleBlock("ul li {list-style-type: disc; margin: 10px 0;}")
        );

        this.MainContent.Add(
            new P("Although a connection to ProGet isn't required, there are a lot of benefits to integrating ProGet and BuildMaster."),
            new Ul(
                new Li("Avoid consuming open-source packages directly from the public Internet (NuGet.org, etc)"),
                new Li("Simplify CI/CD for library packages like NuGet and PyPi by using repackaging"),
                new Li("Detect issues & block deployments when unwanted licenses or vulnerabilities are detected"),
                new Li("Leverage ProGet's Cloud Storage feature to host BuildMaster's artifacts"),
                new Li("Publish applications you build to ProGet's Asset Directories")
            ),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new PostBackButtonLink("Skip for Now", () =>
                    {
                        // The flag is set before the modal closes, so the acknowledgment is stored
                        // even though the user never connects; the discard only drops the
                        // assignment's value.
                        _ = BuildMasterConfig.Onboarding.ProGetAcknowledged = true;
                        this.CloseModalWindow();
                        return;
                    })
                    {
                        Color = ButtonColor.Gray
                    }
                )
                {
                    // Once acknowledged, the whole left container with Skip for Now stays hidden
                    // on later visits, leaving only Connect and Close.
                    Visible = !BuildMasterConfig.Onboarding.ProGetAcknowledged
                },
                new ButtonLink(EditProGetConnectionPage.BuildUrl(), "Connect to ProGet"),
                new CloseModalButtonLink()
            )
        );
    }
    /// <summary>
    /// Empty body: this page adds no privilege checks of its own, unlike the overview page with its
    /// SecuredTaskRequired attribute.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }
}

[CanonicalUrl("/proget")]
[PageTitle("ProGet Connections")]
[SecuredTaskRequired(BuildMasterSecuredTask.Credentials_ManageCredentials)]
internal sealed class ProGetConnectionsOverviewPage : BuildMasterSimplePage
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<ProGetConnectionsOverviewPage>();

    protected override void CreateChildControls()
    {
        this.HeadContent.Add(
            new StyleBlock(".titled-container {box-shadow: none !important; margin-top: 0px !important; border: none !important; }")
        );

        var connections = new SimplePageControl();
        // All credentials are loaded and filtered in memory; the pattern match both skips other
        // credential types and binds the typed ProGet view used below.
        foreach (var creds in Data.DB.Credentials_GetCredentials())
        {
            if (creds.SecureCredentials is not ProGetServiceCredentials service)
                continue;

            var limitations = new List<string>();
            // The test is on the environment id but the text shows the environment name.
            if (creds.Environment_Id != null)
                limitations.Add("Restricted to Environment " + creds.Environment_Name);

            if (creds.Application_Name != null)
                limitations.Add("Restricted to Application " + creds.Application_Name);
            if ((bool)creds.AllowFunctionAccess_Indicator)
                limitations.Add("Allow Password/ApiKey fields to be accessed in OtterScript using the $CredentialProperty() function");

            var serviceInfo = new TitledContainer(
                "Connection Details",
                new AhTable(
                    new AhTableRow("ProGet Server Url:",
                        new A(service.ServiceUrl, service.ServiceUrl) { Target = "_blank" }),
                    new AhTableRow("Authentication:", service.GetCredentialDescription()),
                    new AhTableRow("Advanced Settings:", new Li(limitations.Select(o => new Li(o))))
                    {
                        // The Advanced Settings row is shown only when at least one restriction or
                        // the function-access option applies.
                        Visible = limitations.Count > 0
                    }
                )
            );

            // Live server data comes from ProGetAccessInfo inside an AjaxContentRenderer, so the
            // network calls live in that control's InitializeAsync rather than in this loop.
            var accessInfo = new TitledContainer(
                "Server Information",
                new AjaxContentRenderer(
                    new ProGetAccessInfo(service)
                )
            );

            connections.Controls.Add(
                new TitledBox(
                    new TitledBoxHeading(
                        service.GetServiceDescription(),
                        new A(EditProGetConnectionPage.BuildUrl(creds.Credential_Id), "edit").ToModalLink()
                    ),
                    new Div(
                        new TwoColumnContainer(serviceInfo, accessInfo)
                    )
                    {
                        Style = "margin:20px 10px 0 10px;"
                    }
                )
            );
        }

        // Each matching credential adds exactly one box, so zero controls means no ProGet
        // connection exists.
        if (connections.Controls.Count == 0)
        {
            object info = InfoBox.Info(
                new H2("Using ProGet? Get the most out of BuildMaster by integrating"),
                new P("Connecting BuildMaster to ProGet will let you use your feeds without worrying about URLs and API keys. You'll also get valuable insight about open source package usage, and can block application deployments when unwanted licenses or vulnerabilities are detected."),
                new ActionButtonContainer(
                    new ButtonLink(ProGetInfoPage.BuildUrl(), "Learn More") { Solid = false }.ToModalLink(),
                    new ButtonLink(EditProGetConnectionPage.BuildUrl(), "Connect to ProGet") { Solid = true }.ToModalLink()
                )
            );

            // The helper can return null, for example when no onboarding applies; the plain info
            // box is then used unchanged.
            var onboarding = Onboarding.OnboardingUtil.TryCreateForNonApplicationPage(this);
            if (onboarding != null)
                info = onboarding.CreateOnboardingControlsOrDefault(info);

            connections.Controls.Add(info);
        }
        else
        {
            // Inserting at index 0 puts the success banner above all connection boxes rather than
            // after them.
            connections.Controls.Insert(0,
                InfoBox.Success(
                    new H2("BuildMaster and ProGet are Connected!"),
                    new P ( "You can ", new A( EditProGetConnectionPage.BuildUrl(), "create another connection" ).ToModalLink(), " to connect to a different server, or to use a different API Key / User name with different permissions." )
                )
            );
        }

        this.MainContent.Add(
            new SimpleAdministrationBanner(this.Title),
            new ContentContainer(connections)
        );
    }

    /// <summary>
    /// The primary-constructor parameter holds the single connection that all queries below use.
    /// </summary>
    private sealed class ProGetAccessInfo(ProGetServiceCredentials service) : SimplePageControl
    {
        protected override async Task InitializeAsync()
        {
            // A single try covers every call, so a failure in the health, feed, asset or SCA query
            // shows one error box and none of the partial rows.
            try
            {
                var section = new AhTable();

                var proget = service.GetClient();

                var health = await proget.GetInstanceHealthAsync();
                section.AddRow(new AhTableRow("Version:", health.VersionNumber));

                var feeds = new SimplePageControl();
                await foreach ( var feed in ( proget.ListPackageAndDockerFeedsAsync() ) )
                {
                    // Uri resolution follows relative-URL rules: if ServiceUrl ends in a slash, a
                    // feed named "My Feed" becomes ServiceUrl + "feeds/My%20Feed"; if it has a
                    // path without a trailing slash, that last segment is replaced. Escaping keeps
                    // spaces or slashes in a feed name inside one path segment.
                    var url = new Uri(new Uri(service.ServiceUrl), "feeds/" + Uri.EscapeDataString(feed.Name)).ToString();
                    // CanPublish of null counts as false, so a feed is labeled read only unless
                    // publishing is explicitly allowed.
                    feeds.Controls.Add(
                        new Div(
                            new A(url, feed.Name) { Target = "_blank" },
                            new LiteralHtml(" (read only)", false) { Visible = !feed.CanPublish.GetValueOrDefault() }
                        )
                    );
                }

                // An empty result usually reflects the key's permissions, hence the explanatory
                // block instead of an empty row.
                if (feeds.Controls.Count == 0)
                    section.AddRow(new AhTableRow("Feeds:", Info("None Available", "This means the API Key or User does not have access to view any feeds.")));
                else
                    section.AddRow(new AhTableRow("Feeds:", feeds));

                var assets = new SimplePageControl();
                await foreach ( var feed in ( proget.ListAssetFeedsAsync() ) )
                {
                    // Asset directories follow the same URL and read-only rules as feeds, under
                    // the "assets/" path.
                    var url = new Uri(new Uri(service.ServiceUrl), "assets/" + Uri.EscapeDataString(feed.Name)).ToString();
                    assets.Controls.Add(
                        new Div(
                            new A(url, feed.Name) { Target = "_blank" },
                            new LiteralHtml(" (read only)", false) { Visible = !feed.CanPublish.GetValueOrDefault() }
                        )
                    );
                }

                if (assets.Controls.Count == 0)
                    section.AddRow(new AhTableRow("Assets:", Info("No Asset Directories", "This means the API Key or User does not have access to view any Asset Directories, or none have been created.")));
                else
                    section.AddRow(new AhTableRow("Assets:", assets));

                // A local function can be called before its declaration, which is why the feed row
                // above can already use Info; the details text goes into the block's Title.
                static object Info(string message, string details) => new InfoBlock(message)
                {
                    Title = details,
                    BlockType = InfoBlockType.Information,
                    Solid = false
                };

                // Only CanView is read: true shows a green Available block, false shows the
                // neutral not-available explanation.
                var sca = await proget.GetScaPermissionsAsync();
                section.AddRow(new AhTableRow(
                    "SCA & Reporting:", 
                    sca.CanView
                    ? new InfoBlock( "Available" )
                    {
                        BlockType = InfoBlockType.Success,
                        Solid = false
                    }
                    : Info("Not available", "This means the API Key or User does not have access to SCA features.")
                ));

                // The table is attached only after every query has succeeded, which keeps the
                // error path free of half-filled content.
                this.Controls.Add(section);
            }
            catch (Exception ex)
            {
                this.Controls.Add(
                    InfoBox.Error("There was an error connecting to ProGet: " + ex.Message)
                );
            }
        }
    }
}
