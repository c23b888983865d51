/*
 * Lists every stored user directory in a modal pick list; each entry links to the change page for
 * that directory, and the directory in use is hidden from the list. Each record is turned into a
 * directory instance only to fetch its description, and a failure there only replaces that
 * description. A leading info box either states the Express limit or names the current directory.
 * When the current directory is a hybrid, the box instead names the directories it combines.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Licensing;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    [PageTitle("Change User Directory")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
    [CanonicalUrl("/administration/security/select-directory")]
    internal sealed class SelectUserDirectoryPage : BuildMasterSimplePage
    {
        public static string BuildUrl()
        {
            return Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<SelectUserDirectoryPage>();
        }

        protected override void CreateChildControls()
        {
            
            var currentId = BuildMasterConfig.Web.UserDirectoryId;
            // Null-conditional access makes a missing license count as Express: a null Current
            // yields null, null != true is true, so free is true.
            var free = LicensingInformation.Current?.LicenseKey.Ldap != true;
            var product = "BuildMaster";

            var directories = Data.DB.UserDirectories_GetDirectories()
                .Select(info =>
                {
                    UserDirectory directoryInstance = null;
                    try
                    {
                        // Exceptions are swallowed so one broken directory still appears in the
                        // list; its instance stays null and its description falls back to an error
                        // text.
                        directoryInstance = Factory.CreateUserDirectory(info);
                    }
                    catch
                    {
                    }

                    return new { info, instance = directoryInstance };
                })
                .ToArray();

            var directoryItems = from d in directories
                                 select new PickListItem(
                                     ChangeUserDirectoryPage.BuildUrl(d.info.UserDirectory_Id),
                                     d.info.UserDirectory_Name,
                                     d.instance?.GetDescription().ToString() ?? "Error deserializing description"
                                 )
                                 {
                                     // The current directory stays in the list but is hidden, so
                                     // it cannot be picked as the switch target.
                                     Visible = d.info.UserDirectory_Id != currentId
                                 };

            // Looks up the current directory's record among the records already loaded, rather
            // than querying the database again.
            var current = directories.FirstOrDefault(d => d.info.UserDirectory_Id == BuildMasterConfig.Web.UserDirectoryId)?.info;

            InfoBox infoBox;
            if (free)
            {
                infoBox = new InfoBox(InfoBoxType.Warning, new P($"{product} Express only supports the built in user directory."));
            }
            else
            {
                // Only in the licensed case is the current record built into an instance to see
                // whether it is a hybrid that combines several directories.
                if (Factory.CreateUserDirectory(current) is Privobex.Extensions.UserDirectories.HybridUserDirectory hybrid)
                {
                    // Each member id is mapped to its directory name; an id with no matching
                    // record is shown as "(unknown)" instead of failing.
                    var usedDirectories = hybrid.DirectoryIDs.Select(id => directories.FirstOrDefault(d => d.info.UserDirectory_Id == id)?.info.UserDirectory_Name ?? "(unknown)");
                    infoBox = new InfoBox(InfoBoxType.Information, new P($"{product} is currently using multiple user directories: {string.Join(", ", usedDirectories)}"));
                }
                else
                {
                    // A single directory gets its name plus a pointer to the Advanced page, where
                    // directories can be combined.
                    infoBox = new InfoBox(InfoBoxType.Information,
                        new P($"{product} is currently using the {current.UserDirectory_Name} user directory."),
                        new P("Note you can combine user multiple directories under ", new A(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Target = "_top" }, ".")
                    );
                }
            }

            this.MainContent.Add(
                infoBox,
                new PickList(directoryItems),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(new ButtonLink(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Class = "button solid grey", Target = "_top" }),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
