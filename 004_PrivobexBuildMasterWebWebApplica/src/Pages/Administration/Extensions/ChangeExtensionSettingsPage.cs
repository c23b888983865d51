/*
 * Shows a modal form for the extension settings: where updates come from, the extensions folder
 * and the cache folder. Each control starts with the current stored value. The feed dropdown
 * selects whichever preset matches the stored URL, or "Custom" if none does. A custom URL box
 * appears only when "Custom" is chosen. Save writes all three settings back, invalidates the
 * configuration cache and closes the modal.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions;

[ModalPage]
[CanonicalUrl("/administration/extensions/change-settings")]
[PageTitle("Change Extensions Settings")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class ChangeExtensionSettingsPage : BuildMasterSimplePage
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ChangeExtensionSettingsPage>();

    protected override void CreateChildControls()
    {
        // The stored URL has its trailing slashes trimmed and is compared without regard to case.
        // A stored ".../Extensions" or ".../EXTENSIONS//" therefore both select the first preset.
        // The "Custom" condition is the negation of both preset tests, so exactly one option
        // starts selected.
        var ddExtensionsUrl = new Select(
            new Option("Privobex's Production Feed", "https://proget.privobex.com/upack/Extensions/", BuildMasterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://proget.privobex.com/upack/Extensions", StringComparison.OrdinalIgnoreCase)),
            new Option("Privobex's Prerelease Feed", "https://proget.privobex.com/upack/PrereleaseExtensions/", BuildMasterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://proget.privobex.com/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase)),
            new Option("Custom", "custom", !BuildMasterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://proget.privobex.com/upack/Extensions", StringComparison.OrdinalIgnoreCase) && !BuildMasterConfig.Extensions.UpdateFeedUrl.TrimEnd('/').Equals("https://proget.privobex.com/upack/PrereleaseExtensions", StringComparison.OrdinalIgnoreCase))
        );

        // This box is pre-filled with the stored URL even when a preset matches. Switching to
        // "Custom" therefore starts from the current address.
        var txtCustomExtensionSource = new AhTextInput()
        {
            Value = BuildMasterConfig.Extensions.UpdateFeedUrl
        };

        var txtExtensionsPath = new AhTextInput()
        {
            Value = BuildMasterConfig.Extensions.ExtensionsPath
        };

        // When the stored cache path is empty, the placeholder shows in its place.
        var txtCommonCachePath = new AhTextInput()
        {
            Value = BuildMasterConfig.Extensions.CommonCachePath,
            Placeholder = "System Default"
        };

        MainContent.AddRange(
            new SlimFormField("Extension source:", ddExtensionsUrl),
            new Hideable(new SlimFormField("Custom source URL:", txtCustomExtensionSource)) { Hideable.ShowIf(ddExtensionsUrl, "custom") },
            new SlimFormField("Extensions path:", txtExtensionsPath),
            new SlimFormField("Cache path:", txtCommonCachePath),
            new ActionButtonContainer(
                new PostBackButtonLink("Save", () =>
                {
                    // The custom text is saved exactly as typed. A preset is saved as its option
                    // value, which carries a trailing slash that the comparison above ignores on
                    // the next load.
                    if (ddExtensionsUrl.SelectedValue == "custom")
                        BuildMasterConfig.Extensions.UpdateFeedUrl = txtCustomExtensionSource.Value;
                    else
                        BuildMasterConfig.Extensions.UpdateFeedUrl = ddExtensionsUrl.SelectedValue;

                    BuildMasterConfig.Extensions.ExtensionsPath = txtExtensionsPath.Value;
                    BuildMasterConfig.Extensions.CommonCachePath = txtCommonCachePath.Value;
                    // This runs only after all three settings are assigned, so every change is
                    // written before the cache is invalidated.
                    BuildMasterConfig.InvalidateCache();

                    CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );
    }
}
