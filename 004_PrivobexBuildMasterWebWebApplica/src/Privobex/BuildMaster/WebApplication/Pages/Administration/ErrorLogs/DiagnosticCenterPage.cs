/*
 * Renders the administration page that lists logged diagnostic messages, filtered by count,
 * category and minimum severity taken from the query string. CreateChildControls builds three
 * dropdowns and the message table from CreateErrorTable, then ties them together through
 * SimpleFilter. Each table row and a delete-all link call static Ajax methods that remove messages
 * and then refresh the table. A nested page throws while rendering so an administrator can produce
 * a sample server error and see it in the list.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web;
using MessageLevel = Privobex.Diagnostics.MessageLevel;

namespace Privobex.BuildMaster.WebApplication.Pages.Administration.ErrorLogs;

[AlternateUrl("/administration/error-log", CopyQueryString = true, RedirectType = RedirectType.Permanent)]
[CanonicalUrl("/administration/logs")]
[PageTitle("Diagnostic Center")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class DiagnosticCenterPage : BuildMasterSimplePage
{
    /// <summary>
    /// Sentinel shown in the category dropdown for messages with no category name; CreateErrorTable
    /// maps it back to an empty string when querying, so it must not match any real category name.
    /// </summary>
    private const string none = "(none)";

    public static string BuildUrl(string? category = null) => BuildUrlBase<DiagnosticCenterPage>(Arg(nameof(Category), category));

    /// <summary>
    /// Number of messages to fetch, defaulting to 25; the count dropdown gives its 25 entry an
    /// empty value, matching this default when the argument is absent.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? Count { get; set; } = 25;
    [QueryStringArgument(IsOptional = true)]
    public string? Category { get; set; }
    /// <summary>
    /// Defaults to the higher of the configured minimum log level and Warning: with the configured
    /// level at Debug the page starts at Warning, and with it at Error it starts at Error.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int? MinimumSeverity { get; set; } = Math.Max(BuildMasterConfig.Diagnostics.MinimumLogLevel, (int)MessageLevel.Warning);

    protected override void CreateChildControls()
    {
        var ddlCount = new Select([
                new Option((25).ToString(), ""),
                new Option((50).ToString()),
                new Option((100).ToString()),
                new Option((1000).ToString())
            ])
        { SelectedValue = this.Count?.ToString() };

        // Lists every known category after an "all" entry whose empty value clears the filter;
        // empty category names appear as the none sentinel.
        var ddlCategory = new Select(
            new[] { new Option("all", "") }.Concat(
                from cat in DB.LogMessages_GetCategories()
                select new Option(AH.CoalesceString(cat.Category_Name, none))
            )
        )
        {
            SelectedValue = this.Category
        };

        // Each level is hidden when it lies below the configured minimum log level, so only levels
        // at or above that setting can be chosen.
        var ddlMinimumSeverity = new Select(
            new Option("Debug", ((int)MessageLevel.Debug).ToString()) { Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Debug },
            new Option("Information", ((int)MessageLevel.Information).ToString()) { Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Information },
            new Option("Warning", ((int)MessageLevel.Warning).ToString()) { Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Warning },
            new Option("Error", ((int)MessageLevel.Error).ToString()) { Visible = BuildMasterConfig.Diagnostics.MinimumLogLevel <= (int)MessageLevel.Error }
        )
        {
            SelectedValue = this.MinimumSeverity?.ToString()
        };

        var errors = this.CreateErrorTable();

        // Binds each dropdown to the query-string property of the same name and to the error
        // table, so changing a filter updates the listing.
        this.HeadContent.Add(new SimpleFilter(errors) { { nameof(this.Count), ddlCount }, { nameof(this.Category), ddlCategory }, { nameof(this.MinimumSeverity), ddlMinimumSeverity } });

        // The delete-all link refreshes the error table when its action finishes, and the demo
        // link shows an alert before following FakeErrorPage.
        this.MainContent.Add(
            new Banner(
                new BannerSection(new Breadcrumb().Add("Administration", AdministrationOverviewPage.BuildUrl()), new H1(this.Title)),
                new BannerSection("Count:", ddlCount),
                new BannerSection("Category:", ddlCategory),
                new BannerSection("Minimum Severity:", ddlMinimumSeverity)
            ),
            new ContentContainer(
                new CuteInfoBox(
                    "What is the Diagnostic Center?",
                    new SimplePageControl(
                        new P("The messages below are intended to help you troubleshoot a recent problem you encountered. They also contain \ndiagnostic information that may be useful for our support engineers. This page is not intended for proactive health monitoring. If you see \"error\" or \"warning\" messages \nbelow, it doesn't necessarily mean there's a problem or anything to worry about."),
                        new ActionButtonContainer(
                            new MultiButtonLink(
                                new ActionHyperLink(ActionHandlerDirective.Create(DeleteAllMessages), "Delete All Logged Messages")
                                {
                                    ConfirmationMessage = "Are you sure you want to delete all messages?\n\nThis will also delete messages that you may filtered from view.",
                                    UpdateOnClose = errors
                                },
                                new A(FakeErrorPage.BuildUrl(), "Generate an Error (Demo)")
                                {
                                    Attributes =
                                    {
                                        ["onclick"] = "alert('This will navigate you to a page that generates a \"500 (Server Error)\" message; once you return and refresh this page, the error should show in the logs below with a stack trace.');"
                                    }
                                },
                                new A(ConfigureLogCollectionPage.BuildUrl(), "Configure Log Collection").ToModalLink()
                            )
                        )
                    ),
                    "issues-hold.svg"),
                new BorderBox(errors)
            )
        );
    }

    /// <summary>
    /// Queries messages with the current Count, MinimumSeverity and Category, and returns a
    /// four-column table with one row per message, or a single placeholder row when none match.
    /// </summary>
    private Element CreateErrorTable()
    {
        var table = new AhTable(
            new AhTableHeaderRow("Message", "Category", "Date", "")
        );

        // Category maps three ways: null or empty means no filter (null), the none sentinel means
        // uncategorized messages (empty string), and any other value is passed through as the
        // category name.
        var messages = DB.Context.Default.LogMessages_GetMessages(this.Count, this.MinimumSeverity, string.IsNullOrEmpty(this.Category) ? null : this.Category == none ? string.Empty : this.Category);

        foreach (var message in messages)
        {
            // The message text opens its detail page in a modal, the block type comes from the
            // message level, long text is cut to one line with an ellipsis, and the row's delete
            // button refreshes the whole table afterwards.
            table.AddRow(
                new AhTableRow(
                    new InfoBlock(
                            new ModalHyperLink(
                                ViewLogMessagePage.BuildUrl(message.LogMessage_Id), 
                                message.Message_Text
                            ) { Style = "color:inherit;" }
                        ) { 
                        Solid = false, 
                        BlockType = GetInfoBlockType(message.Message_Level),
                        Style = "max-width: 500px; white-space: nowrap; overflow:hidden; text-overflow: ellipsis;"
                    },
                    AH.CoalesceString(message.Category_Name, "-"),
                    WUtil.FormatUtcDateTime(message.Logged_Date, DateTimeFormat.Normal),
                    new SmallDeleteActionButton(ActionHandlerDirective.Create(DeleteLogMessage, message.LogMessage_Id)) { UpdateOnClose = table }
                )
            );
        }

        // The placeholder spans all four header columns so an empty result still renders a
        // full-width row.
        if (table.Body.Rows.Count == 0)
        {
            table.AddRow(
                new AhTableRow(
                    new AhTableCell("There are no errors to display.")
                    {
                        ColumnSpan = 4
                    }
                )
            );
        }

        return table;
    }

    /// <summary>
    /// Debug and any level not listed here map to InfoBlockType.None.
    /// </summary>
    internal static InfoBlockType GetInfoBlockType(int messageLevel) => (MessageLevel)messageLevel switch
    {
        MessageLevel.Information => InfoBlockType.Information,
        MessageLevel.Warning => InfoBlockType.Warning,
        MessageLevel.Error => InfoBlockType.Error,
        _ => InfoBlockType.None
    };

    /// <summary>
    /// Invoked directly by the row delete buttons, so it carries the same task requirement as the
    /// page.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    private static void DeleteLogMessage(int id)
    {
        DB.LogMessages_DeleteMessages(id);
    }

    /// <summary>
    /// Called with no id, the delete call removes every stored message, including ones hidden by
    /// the current filters.
    /// </summary>
    [AjaxMethod]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    private static void DeleteAllMessages()
    {
        DB.LogMessages_DeleteMessages();
    }

    /// <summary>
    /// Rendering this page always throws InvalidOperationException, producing the server error that
    /// the demo link on the diagnostic page describes.
    /// </summary>
    [CanonicalUrl("/administration/fake-error")]
    [PageTitle("Fake Error Page")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
    internal sealed class FakeErrorPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => BuildUrlBase<FakeErrorPage>();
        
        protected override void CreateChildControls() => throw new InvalidOperationException("A fake exception for demo purposes");
    }
}
