/*
 * Provides a form editor for a Maven build script and converts between the form's controls and a
 * fixed sequence of action statements. The constructor builds every control with its static
 * options and placeholders. InitializeAsync then adds container services, Maven and npm package
 * sources and a text-template autocomplete. CreateEditorControl lays the controls out in
 * categories whose panels show or hide with dropdown and checkbox values. GetStatements writes
 * checkout, an optional settings template, an optional versions:set call, optional npm steps, the
 * main Maven call and an artifact capture, and BindToStatements reads that same order back, so the
 * two methods must change together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensions.PackageSources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates
{
    [DisplayName("Build Maven Project"), Description("Captures a Maven project as an artifact and optionally runs unit tests.")]
    internal sealed class CreateMavenBuildEditor : ScriptTemplateEditor
    {
        /// <summary>
        /// The constructor creates every control once, and the controls act as the editor's state:
        /// BindToStatements fills them from a script and GetStatements reads them back, so a value
        /// added on one side needs handling on the other.
        /// </summary>
        private readonly AhTextInput txtSourceDirectory;
        private readonly AhTextArea txtAdditional;
        private readonly AhCheckboxInput chkSetProjectVersion;
        private readonly AhTextInput txtVersion;
        private readonly AhTextInput txtGoals;
        private readonly AhTextInput txtArtifactsPath;
        private readonly AhTextInput txtArtifactName;
        private readonly Select2 ddlDependenciesFeed;
        private readonly Select2 ddlPluginsFeed;
        private readonly AhTextInput txtTextTemplate;
        private readonly AhTextInput txtSettingsPath;
        /// <summary>
        /// Values are "" for no filter, "include", "exclude" and "incluse" for both masks; these
        /// exact strings are compared in CreateEditorControl, BindToStatements and GetStatements.
        /// </summary>
        private readonly Select ddlIncluse;
        private readonly AhTextInput txtInclude;
        private readonly AhTextInput txtExclude;
        /// <summary>
        /// The selection decides where Maven settings come from: "__ahnull" leaves SettingsXml and
        /// the feeds unset, "proget" passes the two feed dropdowns, "template" adds an
        /// Apply-Template step writing $WorkingDirectory/Settings.xml, and "path" passes
        /// txtSettingsPath.
        /// </summary>
        private readonly Select ddlSettingsXml;

        /// <summary>
        /// Starts with the "" option meaning no container; InitializeAsync appends one option per
        /// service.
        /// </summary>
        private readonly Select ddlIbs;

        private readonly Select ddlBuildNpm;
        private readonly AhTextInput txtNpmSourceDirectory;
        private readonly Select2 ddlNpmPackageSource;
        private readonly AhCheckboxInput chkNpmAllowSelfSigned;
        private readonly AhTextInput txtNpmBuildArguments;
        /// <summary>
        /// Values are "__ahnull" to skip npm::Set-ProjectVersion, "A" to reuse the Maven version
        /// text and "C" to use txtNpmProjectVersion.
        /// </summary>
        private readonly Select ddlSetNpmProjectVersion;
        private readonly AhTextInput txtNpmProjectVersion;

        public CreateMavenBuildEditor()
        {
            // Several placeholders show the same defaults GetStatements substitutes for an empty
            // box, such as $WorkingDirectory for source folders and $ReleaseNumber for versions.
            this.txtSourceDirectory = new AhTextInput { Placeholder = "$WorkingDirectory" };
            this.txtAdditional = new AhTextArea();
            this.chkSetProjectVersion = new AhCheckboxInput("Set project version") { Checked = true };
            this.txtVersion = new AhTextInput { Placeholder = "$ReleaseNumber" };
            // An empty goals box is written as "package", which is also the placeholder.
            this.txtGoals = new AhTextInput { Placeholder = "package", AutoCompleteValues = ["validate", "compile", "test", "package", "verify", "install", "deploy"] };
            this.txtArtifactsPath = new AhTextInput { Placeholder = "all files in working directory (everything)" };
            this.txtArtifactName = new AhTextInput { Placeholder = "Default" };

            // Local factory for the two Maven feed dropdowns: each starts with a blank option plus
            // the given one, and AllowOptionCreation lets a user type a feed that is not listed.
            Select2 New_ddl(Option additionalOpt) => new([new Option(), additionalOpt]) { AllowOptionCreation = true };

            // "__ahnull" is the option value for "not specified"; the writer turns it into null
            // with NullIf, and BindDdl selects it when the script has no value.
            this.ddlDependenciesFeed = New_ddl(new Option("Not specified (use default)", "__ahnull"));
            this.ddlPluginsFeed = New_ddl(new Option("Not specified (use default)", "__ahnull"));
            this.txtTextTemplate = new AhTextInput();
            this.txtSettingsPath = new AhTextInput();
            this.ddlIncluse = new Select(
                new Option("Include all files", ""),
                new Option("Include specific file(s)", "include"),
                new Option("Exclude specific file(s)", "exclude"),
                new Option("Specify include and exclude file masks", "incluse")
            );
            this.txtInclude = new AhTextInput { Placeholder = "e.g. @(*.dll, *.exe) " };
            this.txtExclude = new AhTextInput { Placeholder = "e.g. *.config" };
            this.ddlSettingsXml = new Select(
                new Option("Do not specify (use global defaults on server)", "__ahnull"),
                new Option("Generate based on Maven feeds in ProGet", "proget"),
                new Option("Use a Text Template Script Asset", "template"),
                new Option("Specify custom file path", "path")
            );

            this.ddlIbs = new Select(new Option("None (do not run in container)", ""));

            // The option values are bool.FalseString and bool.TrueString, so later checks compare
            // SelectedValue with bool.TrueString instead of parsing it.
            this.ddlBuildNpm = new Select([new Option("No", bool.FalseString), new Option("Yes", bool.TrueString)]);
            this.txtNpmSourceDirectory = new AhTextInput { Placeholder = "$WorkingDirectory" };
            // Only the not-specified option exists at first; InitializeAsync appends npm sources.
            this.ddlNpmPackageSource = new Select2 { AllowOptionCreation = true, Items = { new Option("Not specified (use default)", "__ahnull") } };
            this.chkNpmAllowSelfSigned = new AhCheckboxInput("Allow ProGet feeds using a Self-Signed certificate");
            this.txtNpmBuildArguments = new AhTextInput { Placeholder = "not set" };
            this.ddlSetNpmProjectVersion = new Select([new Option("Do not set the project version", "__ahnull"), new Option("Use Maven Project Version", "A"), new Option("Use Custom Version", "C")]);
            this.txtNpmProjectVersion = new AhTextInput { Placeholder = "$ReleaseNumber" };
        }

        public override string DefaultScriptName => "Build";

        public override SimplePageControl CreateDescriptionControl()
        {
            return InfoBox.Info("This script template will get code from a branch or commit selected at build time, run ", new Element("code", "mvn"), " with the configuration you specify, and then capture artifacts to deploy later.");
        }
        protected override async Task InitializeAsync(EditorContext context)
        {
            // Lists the services returned for "maven", sorted by name, with the name as both label
            // and value so BindDdl can match an ImageBasedService argument directly.
            foreach (var ibs in BuildMaster.Docker.ImageBasedService.GetImageBasedServices(["maven"]).OrderBy(s => s.Name))
            {
                this.ddlIbs.Items.Add(new Option(ibs.Name, ibs.Name));
            }

            try
            {

                // Each source's SourceId string is both label and value; Maven sources go to both
                // feed dropdowns, npm sources go to the npm dropdown, and other kinds are ignored.
                await foreach (var pkgSrc in AhPackages.GetPackageSourcesAsync(new CredentialResolutionContext(context.ApplicationId, null), context.CancellationToken))
                {
                    if (pkgSrc is IMavenPackageSource)
                    {
                        this.ddlDependenciesFeed.Items.Add(new Option(pkgSrc.SourceId.ToString(), pkgSrc.SourceId.ToString()));
                        this.ddlPluginsFeed.Items.Add(new Option(pkgSrc.SourceId.ToString(), pkgSrc.SourceId.ToString()));
                    }
                    else if (pkgSrc is INpmPackageSource)
                    {
                        this.ddlNpmPackageSource.Items.Add(new Option(pkgSrc.SourceId.ToString(), pkgSrc.SourceId.ToString()));
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure while listing sources is rethrown with the original message and
                // exception attached, so initialization stops here instead of continuing.
                throw new InvalidOperationException("There was an error listing feeds in your ProGet connection (" + ex.Message + "). Navigate to Admin > ProGet to investigate and resolve.", ex);
            }

            // Autocomplete source for the template box: a blank filter yields every text template
            // for the application, otherwise only names containing the filter ignoring case, e.g.
            // "set" matches "Settings". Each result is yielded as an application-relative id, and
            // the second parameter is unused.
            async IAsyncEnumerable<string> GetTextTemplatesAsync(string filter, AhHttpContext _)
            {
                var results = await RaftItems.GetAllItemsForContextAsync(context.ApplicationId, RaftItemType.TextTemplate);
                foreach (var r in results)
                {
                    if (string.IsNullOrWhiteSpace(filter) || r.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
                        yield return r.RaftItemId.ToAppRelativeId(context.ApplicationId);
                }
            }

            this.txtTextTemplate.GetAutoCompleteValues = GetTextTemplatesAsync;

            // A failure here is only logged under "Script Editors", so a repository that cannot be
            // inspected leaves the npm folder unset without stopping the editor.
            try
            {
                // If the repository has a package.json in it default the path to it.
                var subfolder = InspectRepositoryForPackageJson(context.Repository, context.Commit.Hash);
                if (!string.IsNullOrWhiteSpace(subfolder))
                {
                    // A subfolder such as "web" becomes $WorkingDirectory combined with web.
                    this.txtNpmSourceDirectory.Value = Privobex.IO.PathEx.Combine("$WorkingDirectory", subfolder);
                }
            }
            catch (Exception ex)
            {
                Privobex.Diagnostics.Logger.Log(MessageLevel.Error, ex.Message, "Script Editors", null, ex);
            }
        }
        /// <summary>
        /// Builds the form in groups tagged by Category; Hideable wrappers tie each optional field
        /// to the dropdown or checkbox value under which GetStatements uses it.
        /// </summary>
        public override SimplePageControl CreateEditorControl()
        {
            var ctl = new SimplePageControl();

            ctl.Controls.Add(
                new SlimFormField("Source Directory:", txtSourceDirectory)
                {
                    HelpText = "The working directory in which Maven will be executed."
                },
                new SlimFormField("Goals/Phases:", txtGoals),
                new SlimFormField("Additional Arguments:", txtAdditional),
                new SlimFormField("Capture artifacts from:", this.txtArtifactsPath)
                {
                    HelpText = new LiteralHtml("Enter the subdirectory that contains the files you'll want to save in BuildMaster to deploy later. This is usually the output directory, which is something like <code>/bin/release/publish</code>", false)
                }
            );

            ctl.Controls.Add(
                new Div(InfoBox.Info(
                    "When you set the project version, BuildMaster will add ",
                    new Element("code", "-DnewVersion=«version»"),
                    " when invoking maven. This value is used by the Versions Maven Plugin, and will adjust all pom versions, parent versions, and dependency versions in a multi-module project."
                ))
                {
                    // The info box is a plain Div, so it is given by hand the class and the
                    // data-category value that the Versioning fields get through Category.
                    Class = "slim-form-field",
                    Attributes = { ["data-category"] = "Versioning" },
                    Style = "border:0; padding:0"
                },
                new SlimFormField("Set project version:", chkSetProjectVersion) { Category = "Versioning" },
                new Hideable(new SlimFormField("Version:", txtVersion) { Category = "Versioning" })
                {
                    // The version box is shown only while the checkbox is checked, which is the
                    // same condition under which GetStatements emits versions:set.
                    Hideable.ShowIfChecked(chkSetProjectVersion)
                }
            );


            ctl.Controls.Add(
                new Div(InfoBox.Info(
                    "Maven's settings.xml is generally used to specify the private repositories used for dependencies and plugins. Instead of using the settings.xml file on your build server, BuildMaster can manage these settings for you."
                ))
                {
                    Class = "slim-form-field",
                    Attributes = { ["data-category"] = "Repositories (settings.xml)" },
                    Style = "border:0; padding:0"
                },
                new SlimFormField("Settings.xml:", ddlSettingsXml) { Category = "Repositories (settings.xml)" },
                new Hideable(new Div(
                        new SlimFormField("Dependencies Feed:", ddlDependenciesFeed) { Category = "Repositories (settings.xml)" },
                        new SlimFormField("Plugins Feed:", ddlPluginsFeed) { Category = "Repositories (settings.xml)" }
                    ))
                {
                    // Each of the three panels is tied to one ddlSettingsXml value, so "__ahnull"
                    // shows none of them.
                    Hideable.ShowIf(ddlSettingsXml, "proget")
                },
                new Hideable(new SlimFormField("Settings.xml Template:", txtTextTemplate) { Category = "Repositories (settings.xml)" })
                {
                    Hideable.ShowIf(ddlSettingsXml, "template")
                },
                new Hideable(new SlimFormField("Settings.xml Path:", txtSettingsPath) { Category = "Repositories (settings.xml)" })
                {
                    Hideable.ShowIf(ddlSettingsXml, "path")
                }
            );

            // The whole npm group is one panel shown only for "True" in ddlBuildNpm; inside it, a
            // warning appears while the package source is "__ahnull".
            ctl.Controls.Add(
                new SlimFormField("npm package source:", ddlBuildNpm) { Category = "npm Options" },
                new Hideable(new Div(
                    new SlimFormField(
                        "Package Source:",
                        this.ddlNpmPackageSource,
                        new Hideable(InfoBox.Warning("Packages will be downloaded directly from npmjs.com, which may expose you to unwanted and vulnerable packages. We recommend using ", new A(ProGetConnectionsOverviewPage.BuildUrl(), "a ProGet feed.") { Target = "_top" })) { Hideable.ShowIf(this.ddlNpmPackageSource, "__ahnull") }
                    )
                    {
                        Category = "npm Options"
                    },
                    new Hideable(new SlimFormField("Certificate Validation:", this.chkNpmAllowSelfSigned)
                    {
                        HelpText = "Self-signed certificates and internal Certificate Authority (CA) generated certificates are considered invalid by default in npm's certificate validation process.  Enabling this option will by-pass certificate validation in npm.",
                        Category = "npm Options"
                    })
                    {
                        // The certificate bypass is hidden for "__ahnull" and for an empty
                        // selection, in line with GetStatements, which sets
                        // AllowSelfSignedCertificate only when a real source is chosen.
                        Hideable.HideIf(this.ddlNpmPackageSource, "__ahnull"),
                        Hideable.HideIf(this.ddlNpmPackageSource, string.Empty)
                    },
                    new SlimFormField("Source Directory:", this.txtNpmSourceDirectory) { HelpText = "The folder where the package.json exists in.", Category = "npm Options" },
                    new SlimFormField("Additional Build Arguments:", this.txtNpmBuildArguments) { Category = "npm Options" },
                    new SlimFormField("Set Project Version:", this.ddlSetNpmProjectVersion, new Hideable(txtNpmProjectVersion) { Hideable.ShowIf(this.ddlSetNpmProjectVersion, "C") }) { Category = "npm Options" }
                ))
                {
                    Hideable.ShowIf(this.ddlBuildNpm, bool.TrueString)
                }
            );

            ctl.Controls.Add(
                new SlimFormField("Artifact name:", this.txtArtifactName) { Category = "Artifact Options" },
                new SlimFormField("Capture filter:", this.ddlIncluse) { Category = "Artifact Options" },
                new Hideable(new SlimFormField("Include files:", this.txtInclude) { Category = "Artifact Options" })
                {
                    // The include box has ShowIf entries for "include" and "incluse", the same two
                    // values for which GetStatements writes Include.
                    Hideable.ShowIf(ddlIncluse, "include"),
                    Hideable.ShowIf(ddlIncluse, "incluse")
                },
                new Hideable(new SlimFormField("Exclude files:", this.txtExclude) { Category = "Artifact Options" }) 
                {
                    // The exclude box uses "exclude" and "incluse", the values for which
                    // GetStatements writes Exclude.
                    Hideable.ShowIf(ddlIncluse, "exclude"),
                    Hideable.ShowIf(ddlIncluse, "incluse")
                }
            );
            
            // The container choice is shown only when HasIbs is true; its empty option means no
            // ImageBasedService argument.
            ctl.Controls.Add(new SlimFormField("Run in container:", this.ddlIbs) { Category = "Docker Options", Visible = HasIbs });

            return ctl;
        }
        /// <summary>
        /// Reads a script back into the form. Statements are matched in a fixed order: checkout,
        /// optional Apply-Template, optional versions:set, optional npm steps, the main Maven call,
        /// then Create-Artifact. Any other shape returns false, so the script is not treated as
        /// this template.
        /// </summary>
        public override bool BindToStatements(ReadOnlySpan<ActionStatement> s)
        {
            // An empty script cannot be this template.
            if (s.IsEmpty)
                return false;

            // The first statement must be Git::Checkout-Code; a false result from any Advance
            // rejects the script, because required statements still have to follow.
            if (s[0].ActionName.FullName != "Git::Checkout-Code" || !Advance(ref s))
                return false;

            // An Apply-Template step sets the template settings mode; the main Maven step later
            // keeps this choice instead of deriving one.
            if (s[0].ActionName.FullName == "PrivobexCore::Apply-Template")
            {
                this.ddlSettingsXml.SelectedValue = "template";
                this.txtTextTemplate.Value = ArgVal(s[0], "Asset");
                if (!Advance(ref s))
                    return false;
            }

            // Only a Maven step whose goals are exactly versions:set, in any case, counts as the
            // versioning step; any other Maven step falls through and is read as the main call.
            if (s[0].ActionName.FullName == "Java::Maven" && s[0].Arguments.TryGetValue("GoalsAndPhases", out string goals) && goals.Equals("versions:set", StringComparison.OrdinalIgnoreCase))
            {
                this.chkSetProjectVersion.Checked = true;
                if (s[0].Arguments.TryGetValue("Arguments", out string args))
                {
                    // Strips the flag prefix, e.g. "-DnewVersion=1.2.3" becomes "1.2.3"; any other
                    // text in Arguments stays in the version box.
                    this.txtVersion.Value = args.Replace("-DnewVersion=", string.Empty, StringComparison.OrdinalIgnoreCase);
                }

                if (!Advance(ref s))
                    return false;
            }
            else
            {
                // Without the versioning step the checkbox is cleared, because the constructor
                // checks it by default.
                this.chkSetProjectVersion.Checked = false;
            }

            if (s[0].ActionName.FullName == "npm::Set-ProjectVersion")
            {
                this.ddlBuildNpm.SelectedValue = bool.TrueString;
                this.ddlSetNpmProjectVersion.SelectedValue = "A";

                // Compares with txtVersion, which is bound just above, so this step must stay
                // after versions:set. A version equal to the Maven version keeps "A", e.g. both
                // "$ReleaseNumber", while a different non-null one selects "C" and goes into the
                // custom box.
                if (s[0].Arguments.TryGetValue("Version", out var version) && version != null && version != txtVersion.Value)
                {
                    this.ddlSetNpmProjectVersion.SelectedValue = "C";
                    this.txtNpmProjectVersion.Value = version;
                }

                if (!Advance(ref s))
                    return false;
            }

            if (s[0].ActionName.FullName == "npm::Install")
            {
                this.ddlBuildNpm.SelectedValue = bool.TrueString;
                this.txtNpmSourceDirectory.Value = ArgVal(s[0], "SourceDirectory");
                this.ddlNpmPackageSource.SelectedValue = ArgVal(s[0], "PackageSource");
                // The checkbox is checked only when AllowSelfSignedCertificate is exactly "True"
                // and PackageSource is not null.
                this.chkNpmAllowSelfSigned.Checked = ArgVal(s[0], "PackageSource") != null && ArgVal(s[0], "AllowSelfSignedCertificate") == bool.TrueString;

                if (!Advance(ref s))
                    return false;

                // npm::Install must be followed by npm::Build; an Install step alone does not
                // match.
                if (s[0].ActionName.FullName != "npm::Build")
                    return false;

                this.txtNpmBuildArguments.Value = ArgVal(s[0], "AdditionalArguments");

                if (!Advance(ref s))
                    return false;
            }

            // From here the statement must be the main Maven call, and its arguments overwrite the
            // matching controls.
            if (s[0].ActionName.FullName != "Java::Maven")
                return false;

            this.txtGoals.Value = ArgVal(s[0], "GoalsAndPhases");
            BindDdl(ddlPluginsFeed, s[0], "PluginsFeed");
            BindDdl(ddlDependenciesFeed, s[0], "DependenciesFeed");
            this.txtSettingsPath.Value = ArgVal(s[0], "SettingsXml");
            // When no template step was found, the mode is derived: a non-blank SettingsXml gives
            // "path", both feeds at "__ahnull" give "__ahnull", and anything else gives "proget".
            // A template script also writes SettingsXml as $WorkingDirectory/Settings.xml, which
            // is why the template check comes first.
            if (this.ddlSettingsXml.SelectedValue != "template")
            {
                this.ddlSettingsXml.SelectedValue = !string.IsNullOrWhiteSpace(this.txtSettingsPath.Value)  ? "path" :
                    (this.ddlDependenciesFeed.SelectedValue == "__ahnull" && this.ddlPluginsFeed.SelectedValue == "__ahnull") ? "__ahnull" : 
                    "proget";
            }

            this.txtSourceDirectory.Value = ArgVal(s[0], "In");
            this.txtAdditional.Value = ArgVal(s[0], "Arguments");

            // ddlIbs has no "__ahnull" option, so a missing argument stays "" and selects the
            // no-container option.
            BindDdl(ddlIbs, s[0], "ImageBasedService");


            if (!Advance(ref s))
                return false;

            // Create-Artifact must be the last statement, and any statement after it rejects the
            // script.
            if (s[0].ActionName.FullName != "Create-Artifact" || s.Length != 1)
                return false;

            this.txtArtifactName.Value = ArgVal(s[0], "Name");
            this.txtArtifactsPath.Value = ArgVal(s[0], "From");
            this.txtInclude.Value = ArgVal(s[0], "Include");
            this.txtExclude.Value = ArgVal(s[0], "Exclude");
            // The capture filter follows the masks: include alone gives "include", both give
            // "incluse", exclude alone gives "exclude", and neither leaves the dropdown unchanged.
            if (!string.IsNullOrEmpty(txtInclude.Value))
                this.ddlIncluse.SelectedValue = string.IsNullOrEmpty(txtExclude.Value) ? "include" : "incluse";
            else if (!string.IsNullOrEmpty(txtExclude.Value))
                this.ddlIncluse.SelectedValue = "exclude";

            return true;
        }
        /// <summary>
        /// Writes the statements in the order BindToStatements expects, substitutes defaults for
        /// empty boxes and leaves out optional steps whose controls are off.
        /// </summary>
        public override IEnumerable<ActionStatement> GetStatements()
        {
            yield return Action("Git::Checkout-Code");
            if (ddlSettingsXml.SelectedValue == "template")
            {
                yield return Action("PrivobexCore::Apply-Template", ("Asset", txtTextTemplate.Value), ("OutputFile", "$WorkingDirectory/Settings.xml"));
            }

            // The versioning step runs Maven with versions:set in the same source directory as the
            // main call and uses $ReleaseNumber for an empty version box, e.g.
            // "-DnewVersion=$ReleaseNumber".
            if (chkSetProjectVersion.Checked)
            {
                yield return Action(
                    "Java::Maven",
                    ("GoalsAndPhases", "versions:set"),
                    ("DependenciesFeed", this.ddlDependenciesFeed.SelectedValue.NullIf("__ahnull")),
                    ("PluginsFeed", this.ddlPluginsFeed.SelectedValue.NullIf("__ahnull")),
                    ("In", this.txtSourceDirectory.Value.NullIf(string.Empty) ?? "$WorkingDirectory"),
                    ("Arguments", "-DnewVersion=" + (this.txtVersion.Value.NullIf(string.Empty) ?? "$ReleaseNumber"))
                );
            }
            if (ddlBuildNpm.SelectedValue == bool.TrueString)
            {
                if (ddlSetNpmProjectVersion.SelectedValue != "__ahnull")
                {
                    yield return Action(
                        "npm::Set-ProjectVersion",
                        ("Version", (ddlSetNpmProjectVersion.SelectedValue == "C" ? this.txtNpmProjectVersion.Value : this.txtVersion.Value).NullIf(string.Empty) ?? "$ReleaseNumber"),
                        ("SourceDirectory", this.txtNpmSourceDirectory.Value.NullIf(string.Empty))
                    );
                }
                yield return Action(
                    "npm::Install",
                    ("SourceDirectory", this.txtNpmSourceDirectory.Value.NullIf(string.Empty)),
                    ("PackageSource", this.ddlNpmPackageSource.SelectedValue.NullIf("__ahnull")),
                    ("AllowSelfSignedCertificate", (chkNpmAllowSelfSigned.Checked && !string.IsNullOrWhiteSpace(ddlNpmPackageSource.SelectedValue.NullIf("__ahnull"))).ToString().NullIf(bool.FalseString))
                );
                yield return Action(
                    "npm::Build",
                    ("SourceDirectory", this.txtNpmSourceDirectory.Value.NullIf(string.Empty)),
                    ("PackageSource", this.ddlNpmPackageSource.SelectedValue.NullIf("__ahnull")),
                    ("AllowSelfSignedCertificate", (chkNpmAllowSelfSigned.Checked && !string.IsNullOrWhiteSpace(ddlNpmPackageSource.SelectedValue.NullIf("__ahnull"))).ToString().NullIf(bool.FalseString)),
                    ("AdditionalArguments", this.txtNpmBuildArguments.Value.NullIf(string.Empty))
                );
            }

            yield return Action(
                "Java::Maven",
                ("GoalsAndPhases", this.txtGoals.Value.NullIf(string.Empty) ?? "package"),
                ("DependenciesFeed", ddlSettingsXml.SelectedValue != "proget" ? null : this.ddlDependenciesFeed.SelectedValue.NullIf("__ahnull")),
                ("PluginsFeed", ddlSettingsXml.SelectedValue != "proget" ? null : this.ddlPluginsFeed.SelectedValue.NullIf("__ahnull")),
                ("SettingsXml", ddlSettingsXml.SelectedValue == "path" ? txtSettingsPath.Value : ddlSettingsXml.SelectedValue == "template" ? "$WorkingDirectory/Settings.xml" : null),
                ("In", this.txtSourceDirectory.Value.NullIf(string.Empty) ?? "$WorkingDirectory"),
                ("Arguments", this.txtAdditional.Value.NullIf(string.Empty)),
                ("ImageBasedService", this.ddlIbs.SelectedValue.NullIf(string.Empty))
            );

            // From is trimmed of surrounding whitespace and then of leading slashes or
            // backslashes, e.g. " /bin/release " becomes "bin/release"; Include and Exclude are
            // written as "" unless the capture filter selects them.
            yield return Action("Create-Artifact",
                ("Name", this.txtArtifactName.Value),
                ("From", this.txtArtifactsPath.Value.Trim().TrimStart('/', '\\')),
                ("Include", ddlIncluse.SelectedValue == "incluse" || ddlIncluse.SelectedValue == "include" ? this.txtInclude.Value : ""),
                ("Exclude", ddlIncluse.SelectedValue == "incluse" || ddlIncluse.SelectedValue == "exclude" ? this.txtExclude.Value : ""));
        }

        /// <summary>
        /// Returns the named argument, or defaultValue ("" unless given) when the statement lacks
        /// it.
        /// </summary>
        private static string ArgVal(ActionStatement s, string argName, string defaultValue = "")
        {
            return s.Arguments.TryGetValue(argName, out var arg) ? arg : defaultValue;
        }

        /// <summary>
        /// An empty value selects "__ahnull" when the dropdown has that option, and a value not
        /// already listed is added as a new option first. For example, a feed named "internal" that
        /// is missing from the loaded sources is added and selected, so it stays selectable.
        /// </summary>
        private static void BindDdl(Select ddl, ActionStatement s, string argName)
        {
            var val = ArgVal(s, argName);
            if (string.IsNullOrEmpty(val) && ddl.Items.Any(o => o.Value == "__ahnull"))
                val = "__ahnull";
            else if (!ddl.Items.Any(o => o.Value == val))
                ddl.Items.Add(new Option(val, val));

            ddl.SelectedValue = val;
        }
    }
}
