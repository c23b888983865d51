/*
 * Modal page that lets a user pick an application template from the configured templates package
 * source and queue it to be applied to one application. With no such source it shows only an
 * error. Otherwise it lists qualifying package versions in a drop-down and can show one checkbox
 * per persistent override property. On postback it serializes an ApplyTemplateExecution, creates a
 * manual execution record, signals the dispatcher and redirects the modal to that execution's
 * progress page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Applications.ImportExport;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.UPack;
using Privobex.UPack.Net;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [CanonicalUrl("/apply-template")]
    [PageTitle("Apply Application Template")]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 400)]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
    internal sealed class ApplyTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? PackageSourceId { get; set; }
        /// <summary>
        /// When true, the override checkboxes are shown and their values applied; the Advanced
        /// button reloads the page with this set to true.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool? ShowAdvanced { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => (int?)this.ApplicationId;

        public static string BuildUrl(ApplicationId applicationId, int? packageSourceId = null, bool? showAdvanced = null)
        {
            return HttpArgumentProvider.BuildUrl<ApplyTemplatePage>(
                Arg(nameof(ApplicationId), applicationId),
                Arg(nameof(PackageSourceId), packageSourceId),
                Arg(nameof(ShowAdvanced), showAdvanced)
            );
        }

        protected async override Task CreateChildControlsAsync()
        {
            //detect if a templates source is configured, and if not, display error
            var client = await ProGetClient.TryCreateTemplatesSourceAsync();
            // A null client means no templates source is configured; only the error is shown and
            // nothing else on the page is built.
            if (client == null)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        new P("You don't have a ", new A(ListSecureResourcesPage.BuildUrl(default(ApplicationId)), "Templates package source"), " configured. You won't be able to apply applications templates from Fabrikam's freely available template library, or use your own internal templates."),
                        new P("See our ", PrivobexDocsLink.ApplicationTemplates("Application Templates Documentation"), " to learn more about how reusable application templates.")
                    )
                );
            }
            else
            {
                // May be null; used only to preselect the package whose name matches
                // ImportedPackageName.
                var config = ApplicationConfiguration.TryCreate(this.ApplicationId);

                //lookup and populate the ddl
                IEnumerable<RemoteUniversalPackageVersion> versions = await client.UpackFeed.ListPackageVersionsAsync();
                // Keeps packages tagged "template" (case-insensitive) whose major version equals
                // the compatibility major and whose minor is at most the compatibility minor, plus
                // any tagged exactly "sample" regardless of version. Sorting versions descending
                // before grouping by full name makes each group's first item its newest; for
                // example, versions 2.1 and 2.0 of one package keep only 2.1.
                versions = (from a in versions
                            let packageTags = a.Tags
                            where
                                (
                                packageTags.Contains("template", StringComparer.OrdinalIgnoreCase)
                                && a.Version.Major == ExportTemplatePage.AppTemplatCompatVersionMaj 
                                && a.Version.Minor <= ExportTemplatePage.AppTemplatCompatVersionMin
                                )
                            || packageTags.Contains("sample")
                            orderby a.Version descending
                            group a by a.FullName into g
                            orderby g.Key
                            select g.FirstOrDefault());



                var ddlPackages = new Select(
                    from p in versions
                    select new Option
                    {
                        // Encodes name and version as "name:version"; the click handler splits on
                        // ':' to recover them.
                        Value = p.Name + ":" + p.Version,
                        InnerText = p.Title,
                        Selected = p.Name == config?.ImportedPackageName
                    }
                );

                // Blank first option whose empty value the click handler treats as no selection.
                ddlPackages.Items.Insert(0, new Option());

                var overrides = new SlimFormField("Apply:")
                {
                    Visible = this.ShowAdvanced ?? false
                };

                // Keyed by property name so the click handler can map each checkbox back to its
                // property.
                var chkOverrides = new Dictionary<string, AhCheckboxInput>();

                // Uses the same reflection filter as the click handler, so both loops visit the
                // same property names and every dictionary lookup finds its key.
                foreach (var prop in typeof(ApplyTemplateOverrides).GetProperties().Where(p => Attribute.IsDefined(p, typeof(PersistentAttribute))))
                {
                    // Every override starts checked; the label is the property's DisplayName
                    // attribute, or the property name when it has none.
                    var chkTemp = new AhCheckboxInput
                    {
                        LabelText = prop.GetCustomAttribute<System.ComponentModel.DisplayNameAttribute>()?.DisplayName ?? prop.Name,
                        Checked = true
                    };
                    chkOverrides.Add(prop.Name, chkTemp);

                    overrides.Controls.Add(new Div(chkTemp));
                }

                this.MainContent.Add(
                    InfoBox.Info("Applying an application to an existing application will create or update scripts, pipelines, and other settings in the application. ", "See our ", PrivobexDocsLink.ApplicationTemplates("Application Templates Documentation"), " to learn more."),
                    new SlimFormField("Template:", ddlPackages),
                    overrides,
                    new LeftAlignedButtonContainer(
                            new ButtonLink(BuildUrl(this.ApplicationId, this.PackageSourceId, true), "Advanced...") { Class = "button", Visible = !(this.ShowAdvanced ?? false) }
                    ),
                    new ActionButtonContainer(
                        new PostBackButtonLink
                        {
                            InnerText = "Apply Template",
                            ClickAsync = async () =>
                            {
                                if (string.IsNullOrWhiteSpace(ddlPackages.SelectedValue))
                                    return;

                                var templateOverrides = new ApplyTemplateOverrides();
                                // Outside advanced mode the checkboxes were hidden, so their state
                                // is ignored and a default ApplyTemplateOverrides is used.
                                if (this.ShowAdvanced == true)
                                {
                                    foreach (var prop in typeof(ApplyTemplateOverrides).GetProperties().Where(p => Attribute.IsDefined(p, typeof(PersistentAttribute))))
                                    {
                                        prop.SetValue(templateOverrides, chkOverrides[prop.Name].Checked);
                                    }
                                }

                                var psi = client.PackageSourceData;
                                // parts[0] is the package name and parts[1] the version, as
                                // encoded in each option's value.
                                var parts = ddlPackages.SelectedValue.Split(':');

                                // Overrides is stored as null when IsDefault reports that every
                                // setting matches the defaults.
                                var execution = new ApplyTemplateExecution
                                {
                                    ApplicationId = this.ApplicationId.Id,
                                    PackageSourceId = psi.ResourceInfo.Id,
                                    PackageName = parts[0],
                                    PackageVersion = parts[1],
                                    Overrides = templateOverrides.IsDefault() ? null : templateOverrides,
                                    CreatedByUser = this.User.UserInfo
                                };

                                using (var db = new DB.Context())
                                {
                                    // Persists the serialized execution as a manual execution,
                                    // with the high-availability mode from the service
                                    // configuration converted to a YNIndicator.
                                    int executionId = (await db.Executions_CreateManualExecutionAsync("Apply Application Template", Persistence.SerializeToPersistedObjectXml(execution), (YNIndicator)BuildMasterConfig.Service.HighAvailabilityMode)).Value;
                                    // Signals the dispatcher to pick up the new execution, then
                                    // clears cached pipelines for this application, because the
                                    // template can create or update pipelines.
                                    BuildMasterServiceMessenger.RunExecuter("Execution Dispatcher");
                                    PipelineCache.InvalidateApplication(this.ApplicationId);
                                    // Closes the modal and sends the parent window to the progress
                                    // page for the new execution.
                                    this.CloseModalWindow(ExecutionInProgressPage.BuildUrl(executionId, null).ToString());
                                }
                            }
                        },
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
