/*
 * Builds the licensing administration page from the current licensing details. One panel shows the
 * key, its status, type, the compliance of each licensable property, the expiry date and
 * activation state. A second panel holds a grid of named users with per-row delete actions. Two
 * AJAX handlers remove one named user or all of them, and each action re-renders the grid when it
 * closes. An error box appears only when at least one licensable property is non-compliant. Links
 * open the change-key and auto-activate modals.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Layout = Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Licensing;

[LicenseNotRequired]
[PageTitle("Licensing Overview")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
[CanonicalUrl("/administration/licensing")]
internal sealed class LicensingOverviewPage : BuildMasterSimplePage
{
    /// <summary>
    /// Builds this page's URL from its type through the argument provider.
    /// </summary>
    public static string BuildUrl()
    {
        return HttpArgumentProvider.BuildUrl<LicensingOverviewPage>();
    }

    protected override void CreateChildControls()
    {
        // The details are read once and reused for every status field below, so the whole page
        // reflects one snapshot.
        var details = LicensingInformation.Current;
        // The pattern match covers both a missing key and a key with no expiry date. For example,
        // a trial key with an expiry date shows that date, while a key with none keeps "never
        // expires".
        var keyExpiration = "never expires";
        if (details.LicenseKey is { ExpiresDate: not null })
            keyExpiration = details.LicenseKey.ExpiresDate.Value.ToShortDateString();

        // The properties are materialized once because they are enumerated twice: once by `Any`
        // for the error box and once by `Select` for the rows.
        var features = LicensingInformation.EnumerateLicensableProperties().ToList().AsReadOnly();

        // The grid is created before the loop so that each row's delete button, and the "clear"
        // link later, can name it as the control to update on close.
        var grid = new StyledTable(new StyledTableHeaderRow("Name", "Last Accessed", "")) { ID = "RUBBISH", IsIdRequired = true };
        // Each row's last cell is a delete button, except on the signed-in user's own row, which
        // gets an empty string. This means nobody can remove themselves from this grid.
        foreach (var user in DB.Context.Default.Security_GetNamedUsers())
        {
            grid.Rows.Add(new StyledTableRow
            {
                user.User_Name,
                new I(AH.CoalesceString(WUtil.FormatUtcDateTime(user?.LastAccessed_Date), "(never)")),
                UserContext.Current.UserInfo.Name != user.User_Name ? new Layout.ActionButtonContainer(new SmallDeleteActionButton(ActionHandlerDirective.CreateAsync(DeleteNamedUser, user.User_Name))
                {
                    UpdateOnClose = grid
                }) : ""
            });
        }

        // Colour rules in the key panel: key status is Success only when the key is valid and not
        // expired. Compliant properties show as plain Success and non-compliant ones as solid
        // Warning. Activation status is Success when the code is valid, Error when it is invalid
        // during the grace period, and Warning otherwise. The type and expiry rows are hidden when
        // there is no key.
        this.MainContent.Add(
            new SimpleAdministrationBanner("Licensing & Activation"),
            new Layout.ContentContainer(
                new InfoBox(new P("One or more license key restrictions are invalid for the current license, see the properties below for more information."))
                {
                    BoxType = InfoBoxType.Error,
                    Visible = features.Any(p => !p.Compliant)
                },
                new Layout.TwoColumnContainer(
                    new Layout.TitledContainer("License Key Details",
                        new Div(
                            new SlimFormField("License key:", AH.CoalesceString(BuildMasterConfig.Licensing.Key, "none"), " ", new ModalHyperLink(ChangeLicenseKeyPage.BuildUrl(), "[change]")),
                            new SlimFormField("License status:", new InfoBlock(details.LicenseKeyStatusDescription) { Solid = false, BlockType = details.IsLicenseKeyValid && !details.IsLicenseKeyExpired ? InfoBlockType.Success : InfoBlockType.Warning }),
                            new SlimFormField("License type:", GetLicenseType(details.LicenseKey)) { Visible = details.LicenseKey != null },
                            features.Select(p => new SlimFormField("Licensed " + p.Name + ":", new InfoBlock(p.Description)
                            {
                                BlockType = p.Compliant ? InfoBlockType.Success : InfoBlockType.Warning,
                                Solid = !p.Compliant
                            })),
                            new SlimFormField("Expiration:", keyExpiration) { Visible = details.LicenseKey != null },
                            new SlimFormField("Activation code:", new AhTextArea
                            {
                                ReadOnly = true,
                                Value = details.ActivationCode,
                                Rows = 5
                            }) { Visible = !string.IsNullOrWhiteSpace(details.ActivationCode) },
                            new SlimFormField(
                                "Activation status:",
                                new InfoBlock(details.ActivationCodeStatusDescription)
                                {
                                    Solid = false,
                                    BlockType = details.IsActivationCodeValid
                                        ? InfoBlockType.Success
                                        : (details.InActivationGracePeriod ? InfoBlockType.Error : InfoBlockType.Warning)
                                },
                                new InlineButtonContainer(" ", new ModalHyperLink(AutoActivatePage.BuildUrl(), "[activate]")
                                {
                                    RefreshOnClose = true
                                })
                                {
                                    // The activate link appears only when a valid, unexpired key
                                    // still lacks a valid activation code. `RefreshOnClose`
                                    // reloads the page so the new activation state shows.
                                    Small = true,
                                    Visible = !details.IsActivationCodeValid && details.IsLicenseKeyValid && !details.IsLicenseKeyExpired
                                }
                            )
                        )
                    )
                    {
                        Style = "align-self: auto;"
                    },
                    new Layout.TitledContainer(
                        new TitledContainerHeading(
                            "Named Users",
                            new ActionHyperLink(ActionHandlerDirective.CreateAsync(ClearNamedUsers), "clear")
                            {
                                UpdateOnClose = grid
                            }
                        ),
                        grid
                    )
                )
            )
        );
    }

    /// <summary>
    /// Fetches the current list, then removes users one at a time, awaiting each removal, so they
    /// run in sequence. An empty list does nothing.
    /// </summary>
    [AjaxMethod]
    private static async Task ClearNamedUsers()
    {
        foreach (var user in await DB.Security_GetNamedUsersAsync())
            await DB.Security_RemoveNamedUserAsync(user.User_Name);
    }

    /// <summary>
    /// Receives the user name bound into that row's action directive and removes just that user.
    /// </summary>
    [AjaxMethod]
    private static Task DeleteNamedUser(string name)
    {
        return DB.Security_RemoveNamedUserAsync(name);
    }

    /// <summary>
    /// Maps a key to its display type; null gives "-", although the caller already hides this row
    /// when there is no key.
    /// </summary>
    private string GetLicenseType(BuildMasterLicenseKey key)
    {
        if (key == null)
            return "-";

        switch (key.LicenseType)
        {
            // Production keys are further split by edition flag into "Basic" or "Enterprise".
            case BuildMasterLicenseType.Production:
                return key.IsBasicEdition ? "Basic" : "Enterprise";

            case BuildMasterLicenseType.Trial:
                return "Trial";

            case BuildMasterLicenseType.Free:
                return "Free";

            // Any other enum value falls through to "Unknown" rather than throwing.
            default:
                return "Unknown";
        }
    }
}
