/*
 * Shows a modal form, prefilled from UserConfig, for the signed-in user's favorite applications,
 * time zone and dark mode. Nothing is stored until Save is clicked. The click handler then maps
 * the chosen application names back to ids, resolves the time zone by display name, stores all
 * three settings and closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Users;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Users;

[ModalPage]
[CanonicalUrl("/users/preferences")]
[PageTitle("User Preferences")]
internal sealed class UserPreferencesPage : BuildMasterSimplePage, IPrivilegesValidator
{
    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<UserPreferencesPage>();

    protected override void CreateChildControls()
    {
        // Keyed by name because the tag box works with names. ToDictionary throws if two
        // applications share a name.
        var apps = ApplicationCache.GetApplications()
            .ToDictionary(a => a.Application_Name, a => a.Application_Id);

        // Only favorites whose id still matches a cached application appear as preselected tags.
        var selectedAppIds = UserConfig.FavoriteApplicationIds.ToHashSet();
        var txtApps = new TagTextBox(apps.Keys, apps.Where(p => selectedAppIds.Contains(p.Value)).Select(p => p.Key));

        var txtTimeZone = new AhTextInput
        {
            AutoCompleteValues = TimeZoneInfo.GetSystemTimeZones().Select(t => t.DisplayName),
            Placeholder = TimeZoneInfo.Local.DisplayName,
            Value = UserConfig.TimeZone?.DisplayName
        };

        var chkDarkMode = new AhCheckboxInput("Enabled")
        {
            Checked = UserConfig.DarkMode
        };

        var submitButton = new PostBackButtonLink
        {
            InnerText = "Save",
            Click = () =>
            {
                // A tag with no matching application maps to the default 0 and is dropped. For
                // example, tags "Web" (id 3) and an unknown name give 3 and 0, which leaves only
                // 3.
                var favoriteAppIds = txtApps.SelectedTags.Select(t => apps.GetValueOrDefault(t)).Where(i => i > 0);

                UserConfig.FavoriteApplicationIds = favoriteAppIds;
                // Matches the trimmed text against system time zone display names. Text that
                // matches none stores null.
                UserConfig.TimeZone = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(t => t.DisplayName == txtTimeZone.Value.Trim());
                UserConfig.DarkMode = chkDarkMode.Checked;

                this.CloseModalWindow();
            }
        };

        this.MainContent.Add(
                new InfoBox(InfoBoxType.Information, new P("The settings on this page only apply to the currently logged-in user account, i.e. ", new B(WebUserContext.UserInfo.Name), ".")),
                new SlimFormField("Favorite applications:", txtApps) { HelpText = "Favorite applications will appear first in the application navigation dropdown." },
                new SlimFormField("Timezone:", txtTimeZone),
                new SlimFormField("Dark Mode:", chkDarkMode),
                new ActionButtonContainer(submitButton, new CloseModalButtonLink())
            );
    }

    void IPrivilegesValidator.ValidatePrivileges()
    {
    }
}
