/*
 * Lists every API key with its description, a summary of the APIs it can reach, edit, delete and
 * logs links, and a link to create a new key. Each row's stored configuration XML is deserialized
 * into an ApiKey so GetDescription can read its permission flags. Edit and delete open as modals,
 * and logs goes to ApiKeyLogsPage filtered to that key.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ApiKeys
{
    [CanonicalUrl("/administration/api-keys")]
    [PageTitle(PageTitle)]
    [Privobex.Security.SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class ApiKeysOverviewPage : SecurityPageBase
    {
        public const string PageTitle = "API Keys";

        public static string BuildUrl() => BuildUrl<ApiKeysOverviewPage>();

        protected override void AddMainContent(IList<ISimpleControl> mainContent)
        {
            // Each database row is paired with its deserialized ApiKey, so the table can use the
            // stored text and description as well as the parsed flags.
            var keys = DB.Context.Default.ApiKeys_GetApiKeys()
                .Select(k => new
                { 
                    Data = k,
                    Key = Persistence.DeserializeFromPersistedObjectXml<ApiKey>(k.ApiKey_Configuration, true)
                })
                .ToList();

            // A placeholder row spanning the three columns is appended after the key rows and is
            // visible only when the list is empty. A null description renders as an empty
            // paragraph.
            var keysTable = new AhTable(
                new AhTableHeaderRow(
                    "Key",
                    "Accessible APIs",
                    new AhTableHeaderCell(" ") { Style = "width: 130px;" }
                ),
                (from k in keys
                select new AhTableRow(
                    new Div(
                        k.Data.ApiKey_Text,
                        new P(k.Data.ApiKey_Description ?? "") { Style = "font-size: 11px; margin: 0;" }
                    ),
                    this.GetDescription(k.Key),
                    new ActionButtonContainer(
                        new ModalHyperLink(EditApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "edit"),
                        " | ",
                        new ModalHyperLink(DeleteApiKeyPage.BuildUrl(k.Data.ApiKey_Id), "delete"),
                        " | ",
                        new A(ApiKeyLogsPage.BuildUrl(k.Data.ApiKey_Id), "logs")
                    )
                ))
                .Concat(new List<AhTableRow>
                {
                    new AhTableRow(new AhTableCell("No API keys exist") { ColumnSpan = 3 }) { Visible = keys.Count == 0 }
                })
                .ToArray()
            );

            mainContent.Add(
                InfoBox.Info(
                    "API keys are used to grant programmatic access to BuildMaster, and allows scripts, tools, and other integrations to automate and interact with the system. See our ",
                    PrivobexDocsLink.BuildMasterApiEndpoints("BuildMaster API Endpoints & Methods Documentation"),
                    " for more information."
                ),
                new TitledContainer(
                    new TitledContainerHeading(PageTitle, new A(EditApiKeyPage.BuildUrl(null), "Create API Key").ToModalLink(keysTable)),
                    keysTable
                )
            );
        }

        /// <summary>
        /// Summarises a key's permissions as a table cell. It shows a warning when every bool flag
        /// is on, an error when none of the tested APIs is allowed, and otherwise a comma-separated
        /// list.
        /// </summary>
        private AhTableCell GetDescription(ApiKey key)
        {
            // Reflection covers every public bool property with both a getter and a setter on the
            // key's runtime type, and that set need not match the flags tested below. If there
            // were no such properties, All would return true and the key would read as
            // unrestricted.
            bool allTrue = key.GetType()
                .GetProperties()
                .Where(p => p.CanRead && p.CanWrite && p.PropertyType == typeof(bool))
                .Select(p => (bool)p.GetValue(key))
                .All(t => t);
            if (allTrue)
            {
                return new AhTableCell(new InfoBlock("Unrestricted access") { BlockType = InfoBlockType.Warning, Solid = false });
            }

            var features = new List<string>(10);
            if (key.AllowNativeApi)
                features.Add("Native API");

            // The two infrastructure flags collapse into one entry. For example, view true and
            // update false gives "Infrastructure API (view only)", and both false adds nothing.
            if (key.CanViewInfrastructure && key.CanUpdateInfrastructure)
                features.Add("Infrastructure API");
            else if (key.CanViewInfrastructure)
                features.Add("Infrastructure API (view only)");
            else if (key.CanUpdateInfrastructure)
                features.Add("Infrastructure API (update only)");

            if (key.AllowReleaseAndPackageDeploymentApi)
                features.Add("Release & Build Deployment API");
            if (key.AllowApplicationManagementApi)
                features.Add("Application Management API");
            if (key.AllowVariablesManagementApi)
                features.Add("Variables API");
            if (key.AllowCIBadgeApi)
                features.Add("CI Badge API");

            // With only AllowNativeApi and AllowCIBadgeApi set, for example, the result is "Native
            // API, CI Badge API". With none of the tested flags set, the key is reported as
            // blocked, even if some other bool property is true.
            if (features.Count == 0)
                return new AhTableCell(new InfoBlock("Key blocked from all access") { BlockType = InfoBlockType.Error, Solid = false });

            return new AhTableCell(string.Join(", ", features));
        }
    }
}
