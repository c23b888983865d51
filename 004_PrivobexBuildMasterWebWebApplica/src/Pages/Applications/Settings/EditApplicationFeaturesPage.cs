/*
 * Shows a modal form that edits an application's build, release, issue and platform/target
 * settings and writes them back on save. CreateChildControls loads the application fresh from
 * ApplicationCache and fills each control from either the application row or its
 * ApplicationConfiguration. A single Save postback copies the control values into those same
 * objects, serializes the configuration to XML, writes everything through
 * Applications_EditApplication, invalidates the cache again and closes the modal. Hideable
 * wrappers tie the Dockerfile checkbox to the Docker checkbox and the release number scheme to the
 * release usage choice.
 */
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings;

[ModalPage]
[CanonicalUrl("/administration/settings/application-features")]
[SecuredTaskRequired(BuildMasterSecuredTask.Applications_ManageApplication)]
[PageTitle("Update Build & Release Features")]
internal sealed class EditApplicationFeaturesPage : BuildMasterSimplePage, ISecuredByApplication
{
    /// <summary>
    /// Filled from the request argument named after this property, which is the name BuildUrl
    /// writes.
    /// </summary>
    [IdQueryStringArgument]
    public ApplicationId ApplicationId { get; set; }

    public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<EditApplicationFeaturesPage>(Arg(nameof(ApplicationId), applicationId));

    protected override void CreateChildControls()
    {
        // Invalidated before reading so the form starts from current stored values rather than an
        // older cached copy; the postback later changes and saves the objects loaded here.
        ApplicationCache.Invalidate();
        // An unknown ID becomes an HttpArgumentException naming the argument, so no controls are
        // built for a missing application.
        var application = ApplicationCache.GetApplication(this.ApplicationId) ?? throw new HttpArgumentException(nameof(this.ApplicationId), $"Application ID={this.ApplicationId} does not exist");
        var appConfig = application.ApplicationConfiguration;

        // Option values are the scheme names kept in BuildNumber_Scheme_Name on the application
        // row; the postback writes the selected value back unchanged.
        var ctlBuildScheme = new Select(
            new Option("Sequential per release", "Sequential"),
            new Option("Sequential per application", "Unique"),
            new Option("Date-based", "DateTimeBased")
        ) { SelectedValue = application.BuildNumber_Scheme_Name };

        var chkTest = new AhCheckboxInput("Show \"Test\" Tab") { Checked = appConfig.DisplayBuildTests };
        var chkDepends = new AhCheckboxInput("Show \"Packages & Dependencies\" Tab") { Checked = appConfig.DisplayBuildDepends };
        // Docker and Dockerfile are separate bits in BuildFeatures, and each checkbox starts from
        // its own bit only.
        var chkDocker = new AhCheckboxInput("Show Docker Build & Deploy Features") { Checked = appConfig.BuildFeatures.HasFlag(ApplicationBuildFeatures.Docker) };
        var chkDockerfile = new AhCheckboxInput("Manage Dockerfiles in BuildMaster") { Checked = appConfig.BuildFeatures.HasFlag(ApplicationBuildFeatures.Dockerfile) };
        // Free text, so any name can be saved; the autocomplete only suggests pipelines accessible
        // to this application, each shown as its app-relative ID.
        var txtDefaultPipelineName = new AhTextInput()
        {
            Value = appConfig.DefaultPipelineName,
            Placeholder = "not set",
            GetAutoCompleteValues = (_, _) => PipelineCache.GetPipelinesAccessibleToApplication(this.ApplicationId)
                .Select(p => p.ToAppRelativeId(this.ApplicationId))
                .ToAsyncEnumerable()
        };

        // Option values are the enum member names, so the postback can turn the selection back
        // with Enum.Parse; ToString of the stored value yields the same name for the initial
        // selection.
        var ddlReleaseSettings = new Select(
            new Option("Required (builds must be created in a release)", nameof(ReleaseUsageSettings.Required)),
            new Option("Optional (builds may be created without a release)", nameof(ReleaseUsageSettings.Optional)),
            new Option("Disabled (releases aren't used)", nameof(ReleaseUsageSettings.Disabled))
        )
        { SelectedValue = appConfig.ReleaseUsage.ToString() };
        // Not held on the configuration: the selected value goes straight to
        // Applications_EditApplication as its own argument, even when releases are disabled and
        // the field is hidden.
        var ctlReleaseScheme = new Select(
            new Option("Major.Minor (recommended)", "MajorMinor"),
            new Option("Major.Minor.Patch", "MajorMinorRevision"),
            new Option("Date-based", "DateBased")
        ) { SelectedValue = application.ReleaseNumber_Scheme_Name };

        var chkDisplayIssuesTab = new AhCheckboxInput("Display \"Issues\" navigation tab") { Checked = appConfig.DisplayIssues };
        var chkAllowInternalIssues = new AhCheckboxInput("Allow issues to be added to releases") { Checked = appConfig.AllowBuildMasterIssues };

        // Options are built from the enum values, each once under the name it is declared with first (its
        // other names are aliases of that value), so new platform or target members show up without
        // editing this list and always parse back on save.
        static string Name(Enum value) => value?.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.GetValue(null).Equals(value))?.Name;
        // Value and text are both the member name, and the stored value is turned into that same
        // name for SelectedValue, so an aliased value still preselects its single option.
        var ddlPlatform = new Select(
            Enum.GetValues<ApplicationDevelopmentPlatform>().Distinct().Select(v => new Option(Name(v), Name(v)))
        ) { SelectedValue = Name(application.ApplicationConfiguration.DevelopmentPlatform) };
        var ddlTarget = new Select(
            Enum.GetValues<ApplicationTarget>().Distinct().Select(v => new Option(Name(v), Name(v)))
        ) { SelectedValue = Name(application.ApplicationConfiguration.Target) };

        var button = new PostBackButtonLink(
            buttonText: "Save",
            postback: () =>
            {
                // Set on the loaded application object because the database call below reads
                // BuildNumber_Scheme_Name from it.
                application.BuildNumber_Scheme_Name = ctlBuildScheme.SelectedValue;

                appConfig.DisplayBuildTests = chkTest.Checked;
                appConfig.DisplayBuildDepends = chkDepends.Checked;

                // Dockerfile depends on Docker. With Docker on, the Dockerfile bit follows its
                // checkbox. With Docker off, both bits are cleared whatever the hidden Dockerfile
                // box says. For example, Docker off with Dockerfile checked saves neither flag.
                // Any other BuildFeatures bits are kept, because only these two are set or
                // cleared.
                if (chkDocker.Checked)
                {
                    appConfig.BuildFeatures |= ApplicationBuildFeatures.Docker;
                    if (chkDockerfile.Checked)
                        appConfig.BuildFeatures |= ApplicationBuildFeatures.Dockerfile;
                    else
                        appConfig.BuildFeatures &= ~ApplicationBuildFeatures.Dockerfile;
                }
                else
                {
                    appConfig.BuildFeatures &= ~(ApplicationBuildFeatures.Dockerfile | ApplicationBuildFeatures.Docker);
                }

                appConfig.DefaultPipelineName = txtDefaultPipelineName.Value;
                // The selected value is one of the nameof strings used for the options, so it
                // matches an enum member.
                appConfig.ReleaseUsage = Enum.Parse<ReleaseUsageSettings>(ddlReleaseSettings.SelectedValue);
                appConfig.DisplayIssues = chkDisplayIssuesTab.Checked;
                appConfig.AllowBuildMasterIssues = chkAllowInternalIssues.Checked;
                // Parses the name produced by Name above, which is a declared member name.
                appConfig.DevelopmentPlatform = Enum.Parse<ApplicationDevelopmentPlatform>(ddlPlatform.SelectedValue);
                appConfig.Target = Enum.Parse<ApplicationTarget>(ddlTarget.SelectedValue);
                // Name, description and group are passed back as loaded, so only the settings on
                // this page change; the configuration goes in as persisted-object XML.
                Data.DB.Applications_EditApplication(this.ApplicationId, application.Application_Name, application.Application_Description, application.ApplicationGroup_Id, ctlReleaseScheme.SelectedValue, application.BuildNumber_Scheme_Name, Persistence.SerializeToPersistedObjectXml(appConfig), null);
                // Drops the cached copy so later reads see the saved row.
                ApplicationCache.Invalidate();

                this.CloseModalWindow(true);
            }
        );

        // Fields are grouped by Category; the info box gets the slim-form-field class and a
        // data-category attribute so it falls in the Platform/Target group with the two dropdowns.
        this.MainContent.Add(
            new SlimFormField("Build number scheme:", ctlBuildScheme) { Category = "Build features" },
            new SlimFormField(
                "Build page features:",
                new Div(chkTest),
                new Div(chkDepends),
                new Div(chkDocker),
                new Hideable(new Div(chkDockerfile))
                {
                    Hideable.ShowIfChecked(chkDocker)
                }
            ) { Category = "Build features" },

            new SlimFormField("Release Usage:", ddlReleaseSettings) { Category = "Release features" },
            new SlimFormField("Default pipeline:", txtDefaultPipelineName) { Category = "Release features" },
            new Hideable(new SlimFormField("Release Number Scheme:", ctlReleaseScheme) { Category = "Release features" })
            {
                // The release number scheme is only hidden when releases are disabled.
                Hideable.HideIf(ddlReleaseSettings, nameof(ReleaseUsageSettings.Disabled))
            },

            new SlimFormField("Options:", new Div(chkDisplayIssuesTab), new Div(chkAllowInternalIssues)) { Category = "Issues features" },

            new Div(InfoBox.Info("This is primarily used when creating the application and to help recommend scripts, operations, and pipelines."))
            {
                Class = "slim-form-field",
                Attributes = { ["data-category"] = "Platform/Target" },
                Style = "border:0; padding:0"
            },
            new SlimFormField("Development Platform:", ddlPlatform) { Category = "Platform/Target" },
            new SlimFormField("Deployment Target:", ddlTarget) { Category = "Platform/Target" },

            new ActionButtonContainer(button, new CloseModalButtonLink())
        );
    }
}
