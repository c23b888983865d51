/*
 * Renders the system home page: an onboarding or dark-mode notice on top, then a left column of
 * current and recent deployments plus active releases, and a right column of help links and an
 * optional news feed. ProcessRequestAsync runs first and may redirect to licensing; otherwise
 * CreateChildControlsAsync builds the layout. Onboarding state is read from
 * BuildMasterConfig.Onboarding on every render. The onboarding panel shows only the first
 * unfinished step, and it marks onboarding complete once none remain. The active releases table
 * and the dark-mode dismissal are served through Ajax methods, and the rendered news HTML is
 * cached for an hour.
 */
using System.Net.Http;
using System.Web;
using System.Xml.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
using Privobex.BuildMaster.Web.WebApplication.Pages.Users;
using Privobex.Diagnostics;
using Privobex.Extensions.Credentials;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using A = Privobex.Web.Controls.SimpleHtml.A;

namespace Privobex.BuildMaster.Web.WebApplication.Pages;

/// <summary>
/// The page needs no valid license because it hosts the license entry and activation prompts shown
/// while onboarding is unfinished.
/// </summary>
[CanonicalUrl("/")]
[PageTitle("System Overview")]
[LicenseNotRequired]
internal sealed class BuildMasterOverviewPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Also used as the "try refreshing" link target in the activation warning.
    /// </summary>
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<BuildMasterOverviewPage>();
    /// <summary>
    /// The license redirect applies only once onboarding is complete. Before that, an invalid
    /// license stays on this page so CreateOoobControls can show the key entry prompts.
    /// </summary>
    public override Task ProcessRequestAsync(AhHttpContext context)
    {
        if (!LicensingInformation.Current.IsValid && BuildMasterConfig.Onboarding.OnboardingComplete)
        {
            context.Response.Redirect(LicensingOverviewPage.BuildUrl());
            // Returning without calling the base skips rendering entirely after the redirect.
            return Task.CompletedTask;
        }

        return base.ProcessRequestAsync(context);
    }
    protected override async Task CreateChildControlsAsync()
    {
        // The context is disposed when this method returns, after CreateLeftPanel has awaited both
        // deployment queries. The active releases panel never uses it, because it loads later
        // through its own Ajax call.
        using var db = new DB.Context();

        // The banner and the top slot switch together on OnboardingComplete. A finished onboarding
        // shows the page title and the dark-mode prompt; otherwise a welcome heading and the
        // onboarding guide appear.
        this.MainContent.Add(
            new Banner(BuildMasterConfig.Onboarding.OnboardingComplete
                ? this.Title
                : "Welcome to BuildMaster!"),
            new ContentContainer(
                BuildMasterConfig.Onboarding.OnboardingComplete
                    ? CreateTopPanel()
                    : this.CreateOoobControls(),
                new TwoColumnContainer(
                    await CreateLeftPanel(db),
                    CreateRightPanel()
                )
            )
        );
    }

    /// <summary>
    /// An invalid license short-circuits the guide: with no stored key it offers to enter or
    /// request one, and with a stored key it offers manual activation. Otherwise it computes the
    /// step flags and shows a checklist. It then adds a card for the first unmet step, in the order
    /// extensions, connection, application, security.
    /// </summary>
    private ISimpleControl CreateOoobControls()
    {
        var page = new SimplePageControl();
        if (!LicensingInformation.Current.IsValid)
        {
            // A blank or whitespace key means none was entered. A non-blank key that still fails
            // validation is handled in the else branch as an activation problem.
            if (string.IsNullOrWhiteSpace(LicensingInformation.Current.RawLicenseKey))
            {
                page.Controls.Add(
                    InfoBox.Warning(
                        new H2("BuildMaster has been installed successfully, but requires a license key"),
                        new P(
                            "A license key is required to use BuildMaster. You can automatically request a BuildMaster Express or free 30-day trial of BuildMaster Enterprise key by clicking ",
                            new I("Request A License Key"),
                            ". If you already have a license key or would like to purchase a new license key, please visit ",
                            PrivobexDotComLinks.HelpatPrivobex(),
                            " and then enter it by clicking ",
                            new I("Enter a License Key"),
                            ". See our ",
                            PrivobexDotComLinks.LicenseSelfServiceKb1810(),
                            " for more information."
                        ),
                        new ActionButtonContainer(
                            new OpenModalButtonLink(ChangeLicenseKeyPage.BuildUrl(), "Enter a License Key") { RefreshOnClose = true },
                            new OpenModalButtonLink(RequestLicenseKeyPage.BuildUrl(), "Request a License Key") { RefreshOnClose = true }
                        )
                    )
                );
            }
            else
            {
                // RefreshOnClose reloads the page after the modal closes, so the license check
                // runs again.
                page.Controls.Add(
                    InfoBox.Warning(
                        new H2("BuildMaster has been installed successfully, but..."),
                        new P(
                            "Your license key wasn't be automatically activated. This can happen if BuildMaster can't talk to the privobex.com (see the box below), or sometimes ",
                            "the activation process timed out, and this page was displayed instead. You can ",
                            new A(BuildUrl(), "try refreshing"),
                            " this page, or manually activating the license."
                        ),
                        new ActionButtonContainer(new OpenModalButtonLink(AutoActivatePage.BuildUrl(), "Activate License...") { RefreshOnClose = true })
                    )
                );
            }

            return page;
        }
        
        // A non-null Pre2022ApplicationId marks an upgraded instance. Applications whose id is
        // greater than this value count as created after the upgrade.
        var upgradedTo2022 = BuildMasterConfig.Onboarding.Pre2022ApplicationId != null;

        // The connection step counts as done when it was explicitly acknowledged or when any
        // stored credential is a ProGetServiceCredentials instance.
        var isProGetConnected = BuildMasterConfig.Onboarding.ProGetAcknowledged || DB.Credentials_GetCredentials().Any(c => c.SecureCredentials is ProGetServiceCredentials);
        // On a fresh install, any application satisfies the step. On an upgraded one, only ids
        // above the marker count. For example, with a marker of 12, application 13 satisfies the
        // step and application 5 does not.
        var hasAppCreated = ApplicationCache.GetApplications().Any(a => !upgradedTo2022 || a.Application_Id > BuildMasterConfig.Onboarding.Pre2022ApplicationId);
        // True when at least one extension failed to load; the checklist marks the step done only
        // when this is false.
        var extensionsToUpgrade = ExtensionsManager.GetExtensions().Any(e => !e.LoadResult.Loaded);
        // True only on a fresh install where the Anonymous principal still holds the Administer
        // role, which is when the security step is still open. The checklist therefore shows it
        // negated.
        var isConfiguredForSecurity = !upgradedTo2022 && DB.Security_GetPrivileges().Any(p => p.Role_Name == "Administer" && p.Principal_Name == "Anonymous");

        // Maps a flag to a checked or unchecked ballot box character for the checklist text.
        var chk = (bool b) => b ? "☑" : "☐";
        var workflow = new List<string>
        {
            chk(isProGetConnected) + " Connect to ProGet",
            chk(hasAppCreated) + " Create New Application",
        };
        // Upgraded instances get the extension step prepended and no security step; fresh installs
        // get the security step appended. For example, a fresh install with nothing done and
        // Anonymous as administrator shows three unchecked boxes.
        if (upgradedTo2022)
        {
            workflow.Insert(0, chk(!extensionsToUpgrade) + " Upgrade Extensions");
        }
        else
        {
            workflow.Add(chk(!isConfiguredForSecurity) + " Configure Security");
        }

        // The heading prefixes "20" to the major version number. The checklist is inserted as
        // unencoded HTML, which holds here because it is built only from fixed strings and box
        // characters; its font is set so the box symbols render.
        page.Controls.Add(InfoBox.Success(
            new H2($"Welcome to BuildMaster 20{PrivobexLib.ApplicationVersion.Major}"),
            upgradedTo2022
            ? new P("This is an exciting upgrade! We've done our absolute best to make sure all of your existing applications work, while adding in some great new features that will make it much easier to build and deploy your applications. To help get you started with the upgrade, we'll guide you through the following steps:")
            : new P("BuildMaster is an easy-but-powerful CI/CD tool that integrates with your existing services (GitLab, Azure DevOps, Jenkins, etc.), and can build and deploy your applications to servers and the cloud. There are a lot of features to learn, so to help you get started, we'll guide you through the following steps:"),
            new P(new LiteralHtml(string.Join(" → ", workflow), isEncoded: false)) { Style = "font-family: 'Segoe UI Symbol'" }
        ));

        // Each branch adds a card and returns immediately, so later steps stay hidden until the
        // earlier ones are satisfied.
        if (upgradedTo2022 && extensionsToUpgrade)
        {
            page.Controls.Add(
                new CuteInfoBox(
                    "Fix Extension Load Errors",
                    "It looks like a few extensions haven't loaded successfully. This is expected after a major upgrade, as the SDK version has changed, and you should be able to resolve this by simply upgrading the extensions from the UI.",
                    "shrug.svg",
                    new ButtonLink(ExtensionsOverviewPage.BuildUrl(), "View Extensions") { Solid = false }
                )
            );

            return page;
        }
        else if (!isProGetConnected)
        {
            // Both the skip link and Learn More open the same info page in a modal. The step stays
            // open until ProGetAcknowledged is set or a matching credential exists.
            page.Controls.Add(
                new CuteInfoBox(
                    "Using ProGet? Get the most out of BuildMaster by integrating",
                    "Connecting BuildMaster to ProGet will let you use your feeds without worrying about URLs and API keys. You'll also get valuable insight about open source package usage, and can block application deployments when unwanted licenses or vulnerabilities are detected.",
                    "connect-proget.svg",

                    new P("A connection isn't required, and you can ", new A(ProGetInfoPage.BuildUrl(), "skip this step").ToModalLink(), " if you'd prefer."),
                    new ActionButtonContainer(
                        new ButtonLink(ProGetInfoPage.BuildUrl(), "Learn More") { Solid = false }.ToModalLink(),
                        new ButtonLink(EditProGetConnectionPage.BuildUrl(), "Connect to ProGet") { Solid = true }.ToModalLink()
                    )
                )
            );
            return page;
        }
        else if (!hasAppCreated)
        {
            // Upgraded instances may skip this step, but fresh installs get only the create
            // button.
            if (upgradedTo2022)
            {
                page.Controls.Add(
                    new CuteInfoBox(
                        $"Create a New Application in BuildMaster 20{PrivobexLib.ApplicationVersion.Major}",
                        $"The easiest way to get a feeling for BuildMaster 20{PrivobexLib.ApplicationVersion.Major}'s navigation and features is to create a new application. " +
                        "Try to pick something simple that you already have set-up in a different application, so you can compare and contrast. ",
                        "create-application.svg",
                        new ActionButtonContainer(
                            new PostBackButtonLink("Skip this Step", () => {
                                // Setting the marker to -1 keeps the instance flagged as upgraded,
                                // but every application id exceeds -1, so any existing application
                                // now satisfies the step. With no applications at all, the step
                                // stays open.
                                BuildMasterConfig.Onboarding.Pre2022ApplicationId = -1;
                                // Redirecting to the same URL re-renders the page from scratch, so
                                // the flags are recomputed with the new marker.
                                this.Context.Response.Redirect(this.Context.Request.RawUrl);
                            }),
                            new ButtonLink(CreateApplicationPage.BuildUrl(), "Create New Application") { Solid = true }.ToModalLink()
                        )
                    )
                );
            }
            else
            {
                page.Controls.Add(
                    new CuteInfoBox(
                        "Create your First Application in BuildMaster",
                        "An \"application\" in BuildMaster is connected to a source like a Git Repository or a CI Project. Applications contain the scripts, pipelines, releases, triggers, variables, and everything else you need to build and release your projects.",
                        "create-application.svg",
                        new ActionButtonContainer(new ButtonLink(CreateApplicationPage.BuildUrl(), "Create New Application") { Solid = true }.ToModalLink())
                    )
                );
            }
            return page;
        }
        else if (!upgradedTo2022 && isConfiguredForSecurity)
        {
            // Reached only on fresh installs while Anonymous still holds Administer. The button
            // links to TasksPage.
            page.Controls.Add(
                new CuteInfoBox(
                    "Secure Your Instance of BuildMaster",
                    "Currently, the \"Anonymous\" user has administrative access. You can add other users, integrate with Active Directory, and create finely-grained security and access control policies as well. This is done by giving principals (users or groups) permission to perform certain tasks. You can scope these permissions to be environment- or application-specific.",
                    "secure-instance.svg",
                    new P("For example, you can create a policy such as:", new I("The HDARS Developers group may Deploy to the Development environment.")),
                    new ActionButtonContainer(
                        new ButtonLink(TasksPage.BuildUrl(), "Edit Tasks")
                    )
                )
            );
            return page;
        }
        else
        {
            // Every listed step is satisfied, so the flag is persisted. Afterwards, the next
            // request takes the completed branch in CreateChildControlsAsync, and
            // ProcessRequestAsync begins redirecting on an invalid license. This card appears only
            // on the render that sets the flag.
            BuildMasterConfig.Onboarding.OnboardingComplete = true;

            page.Controls.Add(
                new CuteInfoBox(
                    "BuildMaster 2022 Onboarding Complete!",
                    "You've completed all of the steps listed above, so this dialog won't show again. Of course, there's a lot more to explore in BuildMaster, so don't hesitate to contact us to learn more - or give to give your feedback about any part of the process or product.",
                    "congrats.svg"
                )
            );
            return page;
        }
    }

    /// <summary>
    /// The announcement shows until the user turns dark mode on or dismisses it. Otherwise an empty
    /// control is returned, so the top slot is still filled.
    /// </summary>
    private static SimplePageControl CreateTopPanel()
    {
        if (UserConfig.DarkMode || UserConfig.HideDarkModePrompt)
            return new SimplePageControl();

        // "No Thanks" invokes HideDarkModeMessage through an action handler and refreshes the
        // page, after which the early return above applies.
        return InfoBox.Info(
            new H2("BuildMaster now has a dark mode!"),
            new P(
                "You can enable or disable dark mode anytime by checking ",
                new I("Dark Mode"),
                " in your ",
                new ModalHyperLink(UserPreferencesPage.BuildUrl(), "user preferences").ToModalLink(),
                "."
            ),
            new ActionButtonContainer(
                new ActionButtonLink(ActionHandlerDirective.Create(HideDarkModeMessage), "No Thanks") { RefreshOnClose = true },
                new ButtonLink(UserPreferencesPage.BuildUrl(), "Preferences").ToModalLink()
            )
        );
    }
    /// <summary>
    /// Keeps active releases that have reached some pipeline stage and whose application the user
    /// may deploy builds for, sorts them newest promotion first, and renders one table row per
    /// release.
    /// </summary>
    private static async Task<ISimpleControl> CreateActiveReleasesContents()
    {
        var releases = (await DB.Releases_GetReleasesAsync(releaseStatus: "Active"))
            .Where(r => r.Furthest_PipelineStage_Name != null)
            .Where(r => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Builds_DeployBuild, applicationId: r.Application_Id))
            .OrderByDescending(r => r.Latest_Promoted_Date)
            .ToList();

        if (!releases.Any())
            return new P("There are no active releases.");

        // Each release is paired once with its cached pipeline for the row's colour lookups. Two
        // release links are emitted and exactly one is visible. A pipeline without a colour gets
        // the plain link; otherwise a coloured block is used, with a contrasting text colour
        // computed from the pipeline colour or, when that is null, from white.
        return new StyledTable(releases
            .Select(r => new
            {
                r,
                p = PipelineCache.GetPipeline(r.Application_Id, r.Pipeline_Name)
            })
            .Select(rp => new StyledTableRow([
                new A(ApplicationOverviewPage.BuildUrl(rp.r.Application_Id), rp.r.Application_Name),

                new StyledTableCell(
                    new A(ReleaseOverviewPage.BuildUrl(rp.r.Application_Id, rp.r.Release_Id), rp.r.Release_Name) { Visible = string.IsNullOrWhiteSpace(rp.p.Pipeline?.Color) },
                    new A(ReleaseOverviewPage.BuildUrl(rp.r.Application_Id, rp.r.Release_Id), rp.r.Release_Name) { Visible = !string.IsNullOrWhiteSpace(rp.p.Pipeline?.Color), Class = "pipeline-block", Attributes = { { "title", rp.r.Pipeline_Name } }, Style = $"background-color: {rp.p.Pipeline?.Color}; color: {WUtil.GetContrastingTextColor(rp.p.Pipeline?.Color ?? "#ffffff")}" }
                ),

                new InfoBlock(
                    new A(BuildOverviewPage.BuildUrl(rp.r.Application_Id, rp.r.Latest_Build_Id.Value, rp.r.Release_Number, rp.r.Latest_Build_Number), $"{rp.r.Latest_Promotion_PipelineStage_Name} (Bld {rp.r.Latest_Build_Number}, {WUtil.FormatUtcDateTime(rp.r.Latest_Promoted_Date, DateTimeFormat.DateAndTimeShort)})"))
                {
                    // Failed promotions render as errors, Completed as success, and every other
                    // status as information.
                    BlockType = rp.r.Latest_PromotionStatus_Name == "Failed" ? InfoBlockType.Error : (rp.r.Latest_PromotionStatus_Name == "Completed" ? InfoBlockType.Success : InfoBlockType.Information),
                    Solid = false
                }
            ])));
    }
    /// <summary>
    /// Help links open in a new tab. The news block is added only when a feed URL is configured,
    /// and LatestNews repeats that check itself.
    /// </summary>
    private static Div CreateRightPanel()
    {
        var container = new Div();
        container.Controls.Add
        (
            new TitledContainer(
                "BuildMaster Help & Support",
                new Ul(
                    new Li(new A("https://privobex.com/support?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Support Portal") { Target = "_blank" }),
                    new Li(new A("https://privobex.com/support/documentation?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Documentation") { Target = "_blank" }),
                    new Li(new A("https://privobex.com/support/questions?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Q &  A Site") { Target = "_blank" }),
                    new Li(new A("https://privobex.com/support/tutorials?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Tutorials") { Target = "_blank" }),
                    new Li(new A("https://privobex.com/support/ticket?utm_source=buildmaster&utm_medium=product&utm_content=helpsupport&utm_campaign=buildmaster61", "Create Support Ticket") { Target = "_blank" })
                )
            )
        );

        if (!string.IsNullOrEmpty(BuildMasterConfig.ServiceUrls.PrivobexNewsRss))
        {
            container.Controls.Add(new LatestNews());
        }

        return container;
    }
    /// <summary>
    /// Both lists keep only executions the user may view for their application and environment.
    /// Recent deployments fetch ten rows before filtering, so fewer than ten may show, and rows
    /// without an end time are dropped.
    /// </summary>
    private async static Task<Div> CreateLeftPanel(DB.Context db)
    {
        var container = new Div();

        var executions = (await db.Builds_GetExecutionsInProgressAsync())
            .Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewExecution, null, e.Application_Id, e.Environment_Id))
            .OrderByDescending(e => e.ExecutionStart_Date)
            .ToList();

        var recentTargetExecutions = (await db.Builds_GetRecentDeploymentsAsync(10))
            .Where(e => WebUserContext.CanPerformTask(BuildMasterSecuredTask.Executions_ViewExecution, null, e.Application_Id, e.Environment_Id))
            .Where(e => e.ExecutionEnded_Date != null)
            .OrderByDescending(e => e.ExecutionEnded_Date)
            .ToList();

        // Each empty-state paragraph is always added but stays hidden while its list has items.
        // Active releases are rendered by an Ajax callback to GetActiveReleases, so their query
        // runs after the page itself loads.
        container.Controls.Add(
            new TitledContainer("Current Deployments", executions.Select(e => RenderExecution(e)), new P("There are no current deployments.") { Visible = !executions.Any() }),
            new TitledContainer("Recent Deployments", recentTargetExecutions.Select(e => RenderExecution(e)), new P("There are no recent deployments.") { Visible = !recentTargetExecutions.Any() }),
            new TitledContainer("Active Releases", new AjaxDelegateRenderer(GetActiveReleases))
        );
        return container;
    }
    /// <summary>
    /// Sends a HEAD request to a health endpoint and writes a proxy warning when the request throws
    /// or returns a non-success status. On success, the response body stays empty.
    /// </summary>
    [AjaxMethod]
    private static async Task CheckForInternet(AhHttpContext context)
    {
        using var message = new HttpRequestMessage(HttpMethod.Head, "https://proget.privobex.com/health");
        // Any exception, including the one from EnsureSuccessStatusCode, is captured rather than
        // rethrown, so the Ajax call always completes.
        Exception? internetAccessError = null;
        try
        {
            using var result = await SDK.CreateHttpClient().SendAsync(message);
            result.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            internetAccessError = ex;
        }

        if (internetAccessError != null)
        {
            ISimpleControl c = InfoBox.Warning(
                new H2("Error accessing GitHub.com / Privobex.com"), 
                new P("While outside internet access isn't required to use BuildMaster, we strongly recommend enabling it while you're just getting started. ",
                    "The built-in tutorial (below) and the application templates we've built use privobex.com and github.com to show you how to make the most ",
                    "out of BuildMaster."
                ),
                new P("The specific error message was: ", new I(internetAccessError?.Message), ". This is typically caused by default proxy settings."),
                new ActionButtonContainer(new OpenModalButtonLink(ProxyConfigurationPage.BuildUrl(), "Edit Proxy Settings") { RefreshOnClose = true })
            );

            using var writer = new SlimHtmlTextWriter(context.Response.Output);
            c.WriteHtml(writer);
        }
    }
    /// <summary>
    /// Writes the active releases table into the Ajax response. A failing query becomes an error
    /// box carrying the exception message instead of a failed request.
    /// </summary>
    [AjaxMethod]
    private static async Task GetActiveReleases(AhHttpContext context)
    {
        try
        {
            (await CreateActiveReleasesContents()).WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
        }
        catch (Exception ex)
        {
            ((ISimpleControl)InfoBox.Error("Error: " + ex.Message)).WriteHtml(new SlimHtmlTextWriter(context.Response.Output));
        }
    }
    /// <summary>
    /// Persists the per-user dismissal that makes CreateTopPanel return an empty control.
    /// </summary>
    [AjaxMethod]
    private static void HideDarkModeMessage()
    {
        UserConfig.HideDarkModePrompt = true;
    }

    /// <summary>
    /// Run state X with a cancel date is shown as an error, and X without one as neutral.
    /// Otherwise, status S, E and W map to success, error and warning, and any other status shows
    /// as waiting.
    /// </summary>
    internal static ISimpleControl RenderExecution(PipelineStageTargetExecutions_Extended e)
    {
        InfoBlockType blkType;
        if (e.ExecutionRunState_Code == "X")
            blkType = e.CanceledOn_Date != null ? InfoBlockType.Error : InfoBlockType.Neutral;
        else if (e.ExecutionStatus_Code == "S")
            blkType = InfoBlockType.Success; // Success
        else if (e.ExecutionStatus_Code == "E")
            blkType = InfoBlockType.Error;
        else if (e.ExecutionStatus_Code == "W")
            blkType = InfoBlockType.Warning; // Warning
        else
            blkType = InfoBlockType.Wait;
        // Run state C links to the build overview; every other state links to the live execution
        // page. The text names the target stage only when an environment is set, for example "App
        // Rel Build 5 to Prod (time)" versus "App Rel Build 5 (time)".
        var a = new A
        {
            Href = e.ExecutionRunState_Code == "C" ? BuildOverviewPage.BuildUrl(e) : ExecutionInProgressPage.BuildUrl(e.Execution_Id),
            InnerText = e.Environment_Id != null
               ? $"{e.Application_Name} {e.Release_Name} Build {e.Build_Number} to {e.PipelineStage_Name} ({WUtil.FormatUtcDateTime((DateTime?)e.ExecutionStart_Date, DateTimeFormat.DateAndTimeShort)})"
               : $"{e.Application_Name} {e.Release_Name} Build {e.Build_Number} ({WUtil.FormatUtcDateTime((DateTime?)e.ExecutionStart_Date, DateTimeFormat.DateAndTimeShort)})",
        };
        var block = new InfoBlock(a) { BlockType = blkType, Solid = false };
        return new P(block);
    }

    /// <summary>
    /// The body is empty, so the page adds no privilege check of its own. Instead, each panel
    /// filters its rows by the user's task permissions.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges() { }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/buildmasteroverviewpage.cs.css"));
    }


    /// <summary>
    /// Shows the news feed as pre-rendered HTML inside a titled box. It adds no children when no
    /// feed URL is configured.
    /// </summary>
    private sealed class LatestNews : SimplePageControl
    {
        protected override async Task InitializeAsync()
        {
            if (string.IsNullOrEmpty(BuildMasterConfig.ServiceUrls.PrivobexNewsRss))
            {
                return;
            }

            // The HTML is inserted unencoded; GetLatestNews encodes each title and link as it
            // builds the markup.
            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading("Latest News from Privobex"),
                    new Div(new LiteralHtml(await this.GetNewsFromCacheIfPossibleAsync(), isEncoded: false))
                    {
                        ID = "latest-news-container"
                    }
                )
            );
        }

        /// <summary>
        /// Returns the cached HTML when present. Otherwise it fetches the feed and substitutes a
        /// fixed message on any failure.
        /// </summary>
        private async Task<string> GetNewsFromCacheIfPossibleAsync()
        {
            var news = this.Page.Context.Cache["PrivobexNews"] as string;
            if (news != null)
            {
                return news;
            }

            try
            {
                news = await GetLatestNews();
            }
            catch
            {
                news = "Unable to connect to privobex.com";
            }
            // Either result, including the failure message, is cached for 60 minutes from now, so
            // a failed fetch is not retried until the entry expires.
            this.Page.Context.Cache.Add("PrivobexNews", news, DateTime.UtcNow.AddMinutes(60), null);

            return news;
        }

        /// <summary>
        /// Downloads the feed and takes the first ten item elements. It appends a fixed query
        /// suffix to each link, labels each item with GetFriendlyDate, and groups items under those
        /// labels.
        /// </summary>
        internal static async Task<string> GetLatestNews()
        {
            XDocument feedXml;
            var client = SDK.CreateHttpClient();
            using (var stream = await client.GetStreamAsync(BuildMasterConfig.ServiceUrls.PrivobexNewsRss))
            {
                feedXml = XDocument.Load(stream);
            }
            // Nested anonymous types carry the item, its title, the suffixed link and the date
            // label. GroupBy keeps groups in order of first appearance, which follows feed order.
            var results = feedXml.Descendants("item")
                .Take(10)
                .Select(i => new { i, title = (string)i.Element("title") })
                .Select(a => new { a, link = (string)a.i.Element("link") + "?utm_source=buildmaster&utm_medium=latestnews&utm_campaign=bminternal22" })
                .Select(a => new { a, date = GetFriendlyDate((DateTime)a.a.i.Element("pubDate")) })
                .GroupBy(a => a.date, a => new { a.a.a.title, a.a.link })
                .ToList();


            // Builds nested lists as a string; each link and title is HTML-encoded because the
            // result is later inserted without encoding.
            var sw = new StringWriter();
            sw.Write("<ul>");
            foreach (var dategrp in results)
            {
                sw.Write("<li>");
                // With a single date group the heading is left out, so ten items all labelled
                // Today render as a flat list.
                if (results.Count > 1)
                    sw.Write("<h4>" + dategrp.Key + "</h4>");
                sw.Write("<ul>");
                foreach (var item in dategrp)
                {
                    sw.Write("<li>");
                    sw.Write(
                        "<a href=\"{0}\" target=\"_blank\">{1}</a>",
                        HttpUtility.HtmlAttributeEncode(item.link),
                        HttpUtility.HtmlEncode(item.title)
                    );
                    sw.Write("</li>");
                }
                sw.Write("</ul>");
                sw.Write("</li>");
            }
            sw.Write("</ul>");

            sw.Flush();
            return sw.ToString();
        }
        /// <summary>
        /// Buckets a date by calendar day relative to the local current date. For example, if today
        /// is the 10th, then the 10th gives Today, the 9th Yesterday, the 5th A Week Ago, 20 days
        /// back A Month Ago, and anything more than a month back Older. Future dates also count as
        /// Today.
        /// </summary>
        internal static string GetFriendlyDate(DateTime date)
        {
            var today = DateTime.Today;
            // Dropping the time part makes every comparison day-based, so 23:59 yesterday is
            // Yesterday rather than Today.
            date = date.Date;

            if (date >= today) return "Today";
            if (date >= today.AddDays(-1)) return "Yesterday";
            if (date >= today.AddDays(-7)) return "A Week Ago";
            if (date >= today.AddMonths(-1)) return "A Month Ago";
            return "Older";
        }
    }
}
