/*
 * Builds a wizard form for a .NET build. The form writes, and reads back, an ordered list of
 * action statements: checkout, optional version stamping, an optional npm install and build with
 * its own scan, the dotnet publish or build command, an optional dependency scan, an optional test
 * run, and artifact capture. InitializeAsync fills the drop-downs from container images, package
 * sources and the inspected repository. CreateEditorControl lays the fields out with show and hide
 * rules, and GetStatements turns the control values into statements. BindToStatements walks a list
 * in the same fixed order and sets the controls. The control fields are the only state these
 * methods share, so any change to what GetStatements writes must be matched in BindToStatements.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.Extensions.PackageSources;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Docker;
using Privobex.IO;
using Privobex.BuildMaster.Web.WebApplication.Pages.ProGet;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility;
using System;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

/// <summary>
/// Editor control for the Build .NET Project script creation wizard.
/// </summary>
[System.ComponentModel.DisplayName("Build .NET Project")]
[System.ComponentModel.Description("Compiles a .NET project or solution and captures output as artifacts.")]
internal sealed class CreateDotNetBuildEditor : CreateDotNetEditorBase
{
    /// <summary>
    /// InitializeAsync fills this with non-test project paths followed by solution paths. Its value
    /// is the Project argument of both the dotnet statement and the DotNet scan, and binding fails
    /// when it comes back empty.
    /// </summary>
    private readonly Select2 ddlBuildTarget = New_ddl();
    /// <summary>
    /// The option values are action names, not labels. GetStatements passes the selected value
    /// straight in as the action to run, and BindToStatements accepts only these two names at that
    /// position.
    /// </summary>
    private readonly Select ddlDotnetCommand = new(
        new Option("dotnet publish (generally recommended)", "DotNet::Publish"),
        new Option("dotnet build", "DotNet::Build")
    );
    private readonly AhTextInput txtOutputDirectory = new() { Placeholder = "publish" };
    /// <summary>
    /// The "__ahnull" option stands for the default source. The editor shows a nuget.org warning
    /// when it is picked, and hides the temporary-source and scan boxes when it or the blank option
    /// is picked.
    /// </summary>
    private readonly Select2 ddlPackageSource = New_ddl(
        new Option("Not specified (use default)", "__ahnull")
    );
    /// <summary>
    /// Only written as an argument when checked. Binding reads it back as checked only when the
    /// argument is the literal true string.
    /// </summary>
    private readonly AhCheckboxInput chkUseTemporarySource = new("Use Temporary Source For NuGet Restore") { Checked = true };
    /// <summary>
    /// Adds a separate scan statement right after the dotnet command, but GetStatements emits it
    /// only when a named package source is selected.
    /// </summary>
    private readonly AhCheckboxInput chkRunPgScan = new("Scan for package dependencies and record in ProGet") { Checked = true };
    private readonly Select2 ddlConfiguration = New_ddl();

    /// <summary>
    /// Written as the "From" argument of Create-Artifact, trimmed and stripped of leading slashes,
    /// with "publish" used as the fallback.
    /// </summary>
    private readonly AhTextInput txtArtifactsPath = new() { Placeholder = "publish" };
    private readonly Select2 ddlTestProjects = New_ddl();
    private readonly AhCheckboxInput chkSetProjectVersion = new("Set assembly version") { Checked = true };
    private readonly AhTextInput txtProjectVersion = new() { Placeholder = "$ReleaseNumber" };
    private readonly AhTextInput txtFramework = new() { Placeholder = "not set" };
    private readonly AhTextInput txtRuntime = new() { Placeholder = "not set" };
    private readonly AhCheckboxInput chkSelfContained = new("For .NET5+, include the .NET runtime and components");
    private readonly AhCheckboxInput chkEnsureDotNet = new("Ensure dotnet SDK is installed");
    private readonly AhCheckboxInput chkAllowInsecureConnections = new("Allow Insecure NuGet Source Connections");
    private readonly AhTextInput txtAdditionalArguments = new() { Placeholder = "not set" };

    private readonly AhTextInput txtArtifactName = new() { Placeholder = "Default" };
    /// <summary>
    /// The value chooses which of the include and exclude texts reach Create-Artifact. The empty
    /// value means all files, and "incluse" sends both. Binding does not store this choice; it
    /// rebuilds it from which of the two texts are non-empty.
    /// </summary>
    private readonly Select ddlIncluse = new(
        new Option("Include all files", ""),
        new Option("Include specific file(s)", "include"),
        new Option("Exclude specific file(s)", "exclude"),
        new Option("Specify include and exclude file masks", "incluse"));
    private readonly AhTextInput txtInclude = new() { Placeholder = "e.g. @(*.dll, *.exe) " };
    private readonly AhTextInput txtExclude = new() { Placeholder = "e.g. *.config" };

    // NPM Related Options
    private readonly Select ddlBuildNpm = new(
        new Option("No", bool.FalseString),
        new Option("Yes", bool.TrueString)
    );
    private readonly AhTextInput txtNpmSourceDirectory = new() { Placeholder = "$WorkingDirectory" };
    /// <summary>
    /// Same "__ahnull" convention as the NuGet source. Only a named source reveals the npm scan box
    /// and the certificate option.
    /// </summary>
    private readonly Select2 ddlNpmPackageSource = new(new Option("Not specified (use default)", "__ahnull")) { AllowOptionCreation = true };
    private readonly AhCheckboxInput chkNpmAllowSelfSigned = new("Allow ProGet feeds using a Self-Signed certificate");
    private readonly AhTextInput txtNpmBuildArguments = new() { Placeholder = "not set" };
    /// <summary>
    /// "A" stamps the npm project with the assembly-version text and "C" with txtNpmProjectVersion.
    /// "__ahnull" emits no npm version statement.
    /// </summary>
    private readonly Select ddlSetNpmProjectVersion = new(
        new Option("Do not set the project version", "__ahnull"),
        new Option("Use Assembly Version", "A"),
        new Option("Use Custom Version", "C")
    );
    private readonly AhTextInput txtNpmProjectVersion = new() { Placeholder = "$ReleaseNumber" };
    private readonly AhCheckboxInput chkRunPgScanForNpm = new("Scan for npm package dependencies and record in ProGet") { Checked = true };
    // IBS Related Options
    private readonly Select ddlIbs = new(new Option("None (do not run in container)", string.Empty));

    /// <summary>
    /// Built on its own, apart from the editor fields, as a short info box that quotes the dotnet
    /// publish command.
    /// </summary>
    public override SimplePageControl CreateDescriptionControl()
    {
        return InfoBox.Info([
            "This script template will get code from a branch or commit selected at build time, run ",
            new Element("code", "dotnet publish"),
            " and then capture artifacts to deploy later."
        ]);
    }
    /// <summary>
    /// Each Select2 made here starts with one blank Option and lets the user type values that are
    /// not in the list. Binding also relies on that when it adds unknown values.
    /// </summary>
    private static Select2 New_ddl() => new(new Option()) { AllowOptionCreation = true };
    private static Select2 New_ddl(Option additionalOpt) => new(new Option(), additionalOpt) { AllowOptionCreation = true };


    public override string DefaultScriptName => "Build";

    /// <summary>
    /// Fills the lists before the editor is shown. A failure while listing package sources is
    /// rethrown with a message that points to the feed connection settings, and the original
    /// exception is kept as the inner exception.
    /// </summary>
    protected override async Task InitializeAsync(EditorContext context)
    {
        // One option per container service returned for "dotnet", sorted by name, added after the
        // built-in "None" entry whose value is empty.
        foreach (var img in ImageBasedService.GetImageBasedServices("dotnet").OrderBy(s => s.Name))
            ddlIbs.Items.Add(new Option(img.Name, img.Name));
        try
        {
            // Each source is routed by the interface it implements: NuGet sources go to the dotnet
            // source list and npm sources to the npm list. Sources of any other kind are skipped.
            // The source id is used as both the label and the value.
            await foreach (var pkgSource in AhPackages.GetPackageSourcesAsync((ICredentialResolutionContext)(new CredentialResolutionContext(context.ApplicationId)), context.CancellationToken))
            {
                if (pkgSource is INuGetPackageSource)
                {
                    ddlPackageSource.Items.Add(new Option(pkgSource.SourceId.ToString(), pkgSource.SourceId.ToString()));
                }
                else if (pkgSource is INpmPackageSource)
                {
                    ddlNpmPackageSource.Items.Add(new Option(pkgSource.SourceId.ToString(), pkgSource.SourceId.ToString()));
                }
            }
        }
        catch (Exception ex)
        {
            // Wraps any error from the enumeration, including cancellation through the context
            // token, in an InvalidOperationException.
            throw new InvalidOperationException($"There was an error listing feeds in your ProGet connection ({ex.Message}). Navigate to Admin > ProGet to investigate and resolve.", ex);
        }
        // Inspects the repository at the commit picked for this wizard. It yields the solutions
        // with their configurations and the projects flagged as test or not test.
        var (solutions, projects) = InspectRepository(context.Repository, context.Commit.Hash);

        // Adds Debug and Release to whatever the solutions declare, then drops duplicates and
        // sorts. For example, solutions declaring Release and Staging give Debug, Release,
        // Staging.
        var configurations = solutions
            .SelectMany(s => s.Configurations)
            .Concat(["Debug", "Release"])
            .Distinct()
            .OrderBy(n => n);

        ddlConfiguration.Items.AddRange(configurations.Select(c => new Option(c, c)));
        // Test projects go only into this optional list. A chosen one becomes the single
        // DotNet::Test statement.
        ddlTestProjects.Items.AddRange(
            projects
                .Where(p => p.TestProject)
                .OrderBy(p => p.Path)
                .Select(p => new Option(p.Path, p.Path))
        );

        // Test projects are kept out of the build targets, so the same path never appears in both
        // lists.
        var buildableProjects = projects.Where(p => !p.TestProject).OrderBy(p => p.Path);

        // Projects come first and solutions after, each group sorted by path, so a listed solution
        // always sorts below every listed project.
        ddlBuildTarget.Items.AddRange(
            buildableProjects.Select(p => new Option(p.Path, p.Path))
       .Concat(solutions.OrderBy(s => s.Path).Select(s => new Option(s.Path, s.Path)))
   );

        // When a package.json is found, the npm source directory is prefilled relative to
        // $WorkingDirectory. Otherwise the text box keeps its $WorkingDirectory placeholder.
        var packageJsonPath = InspectRepositoryForPackageJson(context.Repository, context.Commit.Hash);
        if (!string.IsNullOrWhiteSpace(packageJsonPath))
        {
            txtNpmSourceDirectory.Value = PathEx.Combine("$WorkingDirectory", packageJsonPath);
        }
    }

    public override SimplePageControl CreateEditorControl()
    {
        // Fields with a Category are grouped under that heading. Each Hideable is keyed on the
        // current value of another control, so the npm block appears only when "Build npm project"
        // is Yes, and the container field appears only when HasIbs is set.
        return new SimplePageControl(
            new SlimFormField("Project or solution:", RequiredSelect(ddlBuildTarget)),
            new SlimFormField("NuGet package source:",
                RequiredSelect(ddlPackageSource, true),
                new Hideable(
                    new Div(chkUseTemporarySource),
                    new Div(chkRunPgScan)
                ).Add(Hideable.HideIf(ddlPackageSource, "__ahnull"), Hideable.HideIf(ddlPackageSource, "")
                ),
                new Hideable(InfoBox.Warning(
                        "Packages will be downloaded directly from nuget.org, which may expose you to unwanted and vulnerable packages. We recommend using ",
                        new A(ProGetConnectionsOverviewPage.BuildUrl(), "a ProGet feed.") { Target = "_top" })
                ).Add(Hideable.ShowIf(ddlPackageSource, "__ahnull"))
            ),
            new SlimFormField("Build configuration:", RequiredSelect(ddlConfiguration)),
            new SlimFormField("Run test project:", ddlTestProjects),
            new SlimFormField("Capture artifacts from:", txtArtifactsPath)
            {
                HelpText = new LiteralHtml("Enter the subdirectory that contains the files you'll want to save in BuildMaster to deploy later. This is usually the output directory, which is something like <code>/bin/release/publish</code>", isEncoded: false)
            },
            new SlimFormField("Set assembly version:", chkSetProjectVersion) { Category = "dotnet Options" },
            new Hideable(new SlimFormField("Assembly number:", txtProjectVersion) { Category = "dotnet Options" }).Add(Hideable.ShowIfChecked(chkSetProjectVersion)),
            new SlimFormField("Command:", ddlDotnetCommand)
            {
                Category = "dotnet Options",
                HelpText = new LiteralHtml("<code>dotnet publish</code> is Microsoft's recommended command for building an application you intended to deploy, as it includes third-party dependencies in the build output. For some applications (especially ASP.NET or .NET Framework applications), you may find <code>dotnet build</code> produces the desired result. See <a href=\"https://learn.microsoft.com/en-us/dotnet/core/deploying/deploy-with-cli\" target=\"_blank\">Microsoft's publish documentation</a> to learn more.", false)
            },
            new SlimFormField("Build output directory:", txtOutputDirectory)
            {
                Category = "dotnet Options",
                HelpText = new LiteralHtml("When specified, this will set the <code>--output</code> option on the dotnet command, which overrides the default directory that the build output (DLLs and other files) are put in. The default directory will vary based on other options, and is usually something like <code>/bin/release/publish</code>. Setting this can be helpful to remove the configuration and framework from during build or publish. ", false)
            },
            new SlimFormField("Framework:", txtFramework) { Category = "dotnet Options" },
            new SlimFormField("Runtime:", txtRuntime) { Category = "dotnet Options" },
            new SlimFormField("Self-contained:", chkSelfContained) { Category = "dotnet Options" },
            new SlimFormField("Ensure dotnet installed:", chkEnsureDotNet) { Category = "dotnet Options" },
            new SlimFormField("Allow Insecure Connections:", chkAllowInsecureConnections) { Category = "dotnet Options" },
            new SlimFormField("Additional arguments:", txtAdditionalArguments) { Category = "dotnet Options" },

            new SlimFormField("Build npm project:", ddlBuildNpm) { Category = "npm Options" },
            new Hideable(new Div(
                new SlimFormField("npm package source:",
                    ddlNpmPackageSource,
                    new Hideable(InfoBox.Warning(
                            "Packages will be downloaded directly from npmjs.com, which may expose you to unwanted and vulnerable packages. We recommend using ",
                            new A(ProGetConnectionsOverviewPage.BuildUrl(), "a ProGet feed.") { Target = "_top" })
                    ).Add(Hideable.ShowIf(ddlNpmPackageSource, "__ahnull")),
                    new Hideable(new Div(chkRunPgScanForNpm)).Add(Hideable.HideIf(ddlNpmPackageSource, "__ahnull"), Hideable.HideIf(ddlNpmPackageSource, ""))
                )
                {
                    Category = "npm Options"
                },
                new Hideable(new SlimFormField("Certificate Validation:", chkNpmAllowSelfSigned)
                {
                    HelpText = "Self-signed certificates and internal Certificate Authority (CA) generated certificates are considered invalid by default in npm's certificate validation process.  Enabling this option will by-pass certificate validation in npm.",
                    Category = "npm Options"
                }).Add(Hideable.HideIf(ddlNpmPackageSource, "__ahnull"), Hideable.HideIf(ddlNpmPackageSource, "")),
                new SlimFormField("Source Directory:", txtNpmSourceDirectory)
                {
                    HelpText = "The folder where the package.json exists in.",
                    Category = "npm Options"
                },
                new SlimFormField("Additional Build Arguments:", txtNpmBuildArguments) { Category = "npm Options" },
                new SlimFormField("Set Project Version:", ddlSetNpmProjectVersion, new Hideable(txtNpmProjectVersion).Add(Hideable.ShowIf(ddlSetNpmProjectVersion, "C"))) { Category = "npm Options" }
            )).Add(Hideable.ShowIf(ddlBuildNpm, bool.TrueString)),
            new SlimFormField("Artifact name:", txtArtifactName) { Category = "Artifact Options" },
            new SlimFormField("Capture filter:", ddlIncluse) { Category = "Artifact Options" },
            new Hideable(
                new SlimFormField("Include files:", txtInclude) { Category = "Artifact Options" }
            ).Add(Hideable.ShowIf(ddlIncluse, "include"), Hideable.ShowIf(ddlIncluse, "incluse")),
            new Hideable(
                new SlimFormField("Exclude files:", txtExclude) { Category = "Artifact Options" }
            ).Add(Hideable.ShowIf(ddlIncluse, "exclude"), Hideable.ShowIf(ddlIncluse, "incluse")),
            new SlimFormField("Run in container:", ddlIbs) { Category = "Docker Options", Visible = HasIbs }
        );
    }

    /// <summary>
    /// The order here is the contract that BindToStatements checks step by step. Every optional
    /// statement is left out entirely rather than written with empty arguments, and the checkout
    /// always comes first and Create-Artifact always last.
    /// </summary>
    public override IEnumerable<ActionStatement> GetStatements()
    {
        yield return Action(
            "Git::Checkout-Code"
        );
        // Stamps the .NET projects before anything is built, so both the npm and dotnet steps see
        // the version.
        if (chkSetProjectVersion.Checked)
        {
            yield return Action(
                "DotNet::Set-ProjectVersion",
                new[] { ("Version", txtProjectVersion.Value) }
            );
        }
        if (ddlBuildNpm.SelectedValue == bool.TrueString)
        {
            // With option C and a custom text of 1.2.0, Version is 1.2.0. With A it takes the
            // assembly-version text. When the AH.NullIf result is null, the fallback is
            // $ReleaseNumber.
            if (ddlSetNpmProjectVersion.SelectedValue != "__ahnull")
                yield return Action(
                    "npm::Set-ProjectVersion",
                    new[] { ("Version", AH.NullIf(ddlSetNpmProjectVersion.SelectedValue == "C" ? txtNpmProjectVersion.Value : txtProjectVersion.Value, string.Empty) ?? "$ReleaseNumber"), ("SourceDirectory", AH.NullIf(txtNpmSourceDirectory.Value, string.Empty)) }
                );
            // The self-signed flag is computed as true only when the box is checked and a named
            // npm source is selected. With the default source it is always false, so a hidden
            // checked box has no effect.
            yield return Action(
                "npm::Install",
                new[] { ("SourceDirectory", AH.NullIf(txtNpmSourceDirectory.Value, string.Empty)), ("PackageSource", AH.NullIf(ddlNpmPackageSource.SelectedValue, "__ahnull")), ("AllowSelfSignedCertificate", AH.NullIf((chkNpmAllowSelfSigned.Checked && !string.IsNullOrWhiteSpace(AH.NullIf(ddlNpmPackageSource.SelectedValue, "__ahnull"))).ToString(), bool.FalseString)) }
            );
            // Uses the same source and certificate arguments as npm::Install, plus the extra build
            // arguments, so install and build resolve packages the same way.
            yield return Action(
                "npm::Build",
                new[] { ("SourceDirectory", AH.NullIf(txtNpmSourceDirectory.Value, string.Empty)), ("PackageSource", AH.NullIf(ddlNpmPackageSource.SelectedValue, "__ahnull")), ("AllowSelfSignedCertificate", AH.NullIf((chkNpmAllowSelfSigned.Checked && !string.IsNullOrWhiteSpace(AH.NullIf(ddlNpmPackageSource.SelectedValue, "__ahnull"))).ToString(), bool.FalseString)), ("AdditionalArguments", AH.NullIf(txtNpmBuildArguments.Value, string.Empty)) }
            );
            // The npm dependencies get their own scan, of the npm project's directory, when npm is
            // built from a named source and its scan box is checked.
            if (AH.NullIf(ddlNpmPackageSource.SelectedValue, "__ahnull") is not null && chkRunPgScanForNpm.Checked)
                yield return Action(
                    "ProGet::Scan",
                    new[] { ("Project", AH.NullIf(txtNpmSourceDirectory.Value, string.Empty)), ("ProjectType", Privobex.DependencyScan.DependencyScannerType.Npm.ToString()) }
                );
        }
        // The action name is the command drop-down value itself. Unchecked boxes are sent through
        // AH.NullIf with the false string. EnsureDotNetInstalled is either "auto" or null, and
        // Output falls back to "publish" when the text is empty.
        yield return Action(
            ddlDotnetCommand.SelectedValue,
            new[] { ("Project", ddlBuildTarget.SelectedValue), ("Configuration", ddlConfiguration.SelectedValue), ("PackageSource", AH.NullIf(ddlPackageSource.SelectedValue, "__ahnull")), ("SelfContained", AH.NullIf(chkSelfContained.Checked.ToString(), bool.FalseString)), ("EnsureDotNetInstalled", chkEnsureDotNet.Checked ? "auto" : null), ("Framework", txtFramework.Value), ("Runtime", txtRuntime.Value), ("Output", AH.NullIf(txtOutputDirectory.Value, string.Empty) ?? "publish"), ("AdditionalArguments", txtAdditionalArguments.Value), ("ImageBasedService", AH.NullIf(ddlIbs.SelectedValue, string.Empty)), ("UseTemporarySourceForNuGetRestore", AH.NullIf(chkUseTemporarySource.Checked.ToString(), bool.FalseString)), ("AllowInsecureConnections", AH.NullIf(chkAllowInsecureConnections.Checked.ToString(), bool.FalseString)) }
        );
        // The dotnet scan targets the same project or solution that was just built, and is tagged
        // DotNet so the reader can tell it apart from an npm scan.
        if (AH.NullIf(ddlPackageSource.SelectedValue, "__ahnull") is not null && chkRunPgScan.Checked)
        {
            yield return Action(
                "ProGet::Scan",
                new[] { ("Project", ddlBuildTarget.SelectedValue), ("ProjectType", Privobex.DependencyScan.DependencyScannerType.DotNet.ToString()) }
            );
        }
        // Runs after the build and the scan, so a failing test happens before any artifact is
        // created.
        if (!string.IsNullOrEmpty(ddlTestProjects.SelectedValue))
        {
            yield return Action(
                "DotNet::Test",
                new[] { ("Project", ddlTestProjects.SelectedValue) }
            );
        }
        // For a From text of " /bin/release/publish ", the Trim and TrimStart steps give
        // "bin/release/publish". Include and Exclude are sent as empty strings when the filter
        // mode does not use them.
        yield return Action(
            "Create-Artifact",
            new[] { ("Name", txtArtifactName.Value), ("From", AH.NullIf(txtArtifactsPath.Value?.Trim().TrimStart('/', '\\'), string.Empty) ?? "publish"), ("Include", (ddlIncluse.SelectedValue == "incluse" || ddlIncluse.SelectedValue == "include") ? txtInclude.Value : ""), ("Exclude", (ddlIncluse.SelectedValue == "incluse" || ddlIncluse.SelectedValue == "exclude") ? txtExclude.Value : "") }
        );
    }

    /// <summary>
    /// Returns true only when the whole list matches the shape GetStatements writes, ending with
    /// exactly one Create-Artifact. Controls may already be partly changed when it returns false.
    /// </summary>
    public override bool BindToStatements(ReadOnlySpan<ActionStatement> s)
    {
        // An empty list cannot start with the checkout, and indexing s[0] on it would throw, so it
        // is rejected first.
        if (s.IsEmpty) return false;
        // Selects an argument value in a drop-down. An empty value maps to "__ahnull" when that
        // option exists. A value not in the list is added as a new option, so scripts naming
        // sources or paths that have since disappeared still bind.
        static void bindDdl(Select ddl, ActionStatement e, string argName)
        {
            var value = GetArgument(e, argName);
            if (string.IsNullOrEmpty(value) && ddl.Items.Any(o => o.Value == "__ahnull"))
            {
                value = "__ahnull";
            }
            else if (!ddl.Items.Any(o => o.Value == value))
            {
                ddl.Items.Add(new Option(value, value));
            }
            ddl.SelectedValue = value;
        }

        // The checkout must come first. Each matched statement is passed with Advance, and a false
        // result from it ends binding, because a list cannot end before Create-Artifact.
        if (
            s[0].ActionName.FullName != "Git::Checkout-Code"
            || !Advance(ref s)
        )
        {
            return false;
        }

        // Cleared first, so a list without a version statement leaves the box unchecked and no
        // stale state carries over.
        chkSetProjectVersion.Checked = false;
        if (s[0].ActionName.FullName == "DotNet::Set-ProjectVersion")
        {
            chkSetProjectVersion.Checked = true;
            if (s[0].Arguments.TryGetValue("Version", out var version))
                txtProjectVersion.Value = version;
            if (!Advance(ref s)) { return false; };
        }

        // This statement can only follow DotNet::Set-ProjectVersion, which has already filled
        // txtProjectVersion. Equal texts, such as both being $ReleaseNumber, choose A. A different
        // text, such as 2.0.1, chooses C with that text.
        if (s[0].ActionName.FullName == "npm::Set-ProjectVersion")
        {
            ddlBuildNpm.SelectedValue = bool.TrueString;
            ddlSetNpmProjectVersion.SelectedValue = "A";
            if (s[0].Arguments.TryGetValue("Version", out var version) && version is not null && version != txtProjectVersion.Value)
            {
                ddlSetNpmProjectVersion.SelectedValue = "C";
                txtNpmProjectVersion.Value = version;
            }
            if (!Advance(ref s)) { return false; };
        }

        // Seeing npm::Install turns on npm building. It must be followed directly by npm::Build,
        // or the list is rejected.
        if (s[0].ActionName.FullName == "npm::Install")
        {
            ddlBuildNpm.SelectedValue = bool.TrueString;
            txtNpmSourceDirectory.Value = GetArgument(s[0], "SourceDirectory");
            bindDdl(ddlNpmPackageSource, s[0], "PackageSource");
            // Like GetStatements, this ties the certificate option to a source argument being
            // present.
            chkNpmAllowSelfSigned.Checked = GetArgument(s[0], "PackageSource") != null && GetArgument(s[0], "AllowSelfSignedCertificate") == bool.TrueString;
            if (!Advance(ref s)) { return false; };
            if (s[0].ActionName.FullName != "npm::Build") return false;
            txtNpmBuildArguments.Value = GetArgument(s[0], "AdditionalArguments");
            if (!Advance(ref s)) { return false; };
            // The npm scan follows npm::Build. As with the NuGet scan box, this box is left checked
            // when the default npm source hides it.
            chkRunPgScanForNpm.Checked = AH.NullIf(ddlNpmPackageSource.SelectedValue, "__ahnull") is null || s[0].ActionName.FullName == "ProGet::Scan";
            if (s[0].ActionName.FullName == "ProGet::Scan" && !Advance(ref s)) return false;
        }

        // Only the two command names offered in the drop-down are accepted here, and the name is
        // stored back as the selected command.
        if (s[0].ActionName.FullName != "DotNet::Publish" && s[0].ActionName.FullName != "DotNet::Build") return false;
        ddlDotnetCommand.SelectedValue = s[0].ActionName.FullName;
        bindDdl(ddlBuildTarget, s[0], "Project");
        bindDdl(ddlPackageSource, s[0], "PackageSource");
        bindDdl(ddlConfiguration, s[0], "Configuration");
        // An empty ImageBasedService maps to the built-in "None" option, because the container
        // list has no "__ahnull" entry.
        bindDdl(ddlIbs, s[0], "ImageBasedService");

        chkSelfContained.Checked = GetArgument(s[0], "SelfContained") == bool.TrueString;
        chkEnsureDotNet.Checked = GetArgument(s[0], "EnsureDotNetInstalled") == "auto";
        txtAdditionalArguments.Value = GetArgument(s[0], "AdditionalArguments");
        txtFramework.Value = GetArgument(s[0], "Framework");
        txtRuntime.Value = GetArgument(s[0], "Runtime");
        // AH.NullIf with "publish" is the read-side partner of the "?? "publish"" fallback in
        // GetStatements.
        txtOutputDirectory.Value = AH.NullIf(GetArgument(s[0], "Output"), "publish");
        chkUseTemporarySource.Checked = GetArgument(s[0], "UseTemporarySourceForNuGetRestore") == bool.TrueString;
        chkAllowInsecureConnections.Checked = GetArgument(s[0], "AllowInsecureConnections") == bool.TrueString;
        // A dotnet statement without a project is rejected, matching the required-field validator
        // on the build target.
        if (string.IsNullOrEmpty(ddlBuildTarget.SelectedValue) || !Advance(ref s)) return false;

        // The box starts from the default-source rule, and is switched on below only when a scan
        // statement follows the dotnet command.
        chkRunPgScan.Checked = AH.NullIf(ddlPackageSource.SelectedValue, "__ahnull") is null;
        if (s[0].ActionName.FullName == "ProGet::Scan")
        {
            chkRunPgScan.Checked = true;
            // GetStatements writes this scan as DotNet and the npm scan after npm::Build. A scan
            // here with ProjectType Npm, or none, when npm is built from a named source also stands
            // for the npm scan, so it turns that box on and never off.
            if (ddlBuildNpm.SelectedValue == bool.TrueString && AH.NullIf(ddlNpmPackageSource.SelectedValue, "__ahnull") is not null)
            {
                var projectType = GetArgument(s[0], "ProjectType");
                chkRunPgScanForNpm.Checked |= string.IsNullOrWhiteSpace(projectType) || (Enum.TryParse<Privobex.DependencyScan.DependencyScannerType>(projectType, out var ddlProjectType) && ddlProjectType == Privobex.DependencyScan.DependencyScannerType.Npm);
            }
            if (!Advance(ref s)) return false;
        }

        // Selects the test project, adding its path as a new option if the repository no longer
        // lists it.
        if (s[0].ActionName.FullName == "DotNet::Test")
        {
            bindDdl(ddlTestProjects, s[0], "Project");
            if (!Advance(ref s)) return false;
        }

        // Create-Artifact must be the last statement and the only one left, so any statement after
        // it makes the list unrecognised.
        if (s[0].ActionName.FullName != "Create-Artifact" || s.Length != 1) return false;
        txtArtifactName.Value = GetArgument(s[0], "Name");
        txtArtifactsPath.Value = AH.NullIf(GetArgument(s[0], "From"), "publish");
        txtInclude.Value = GetArgument(s[0], "Include");
        txtExclude.Value = GetArgument(s[0], "Exclude");

        // Rebuilds the filter mode from the two texts. Include alone gives "include", both give
        // "incluse", exclude alone gives "exclude", and neither leaves the current selection
        // unchanged.
        if (!string.IsNullOrEmpty(txtInclude.Value))
        {
            ddlIncluse.SelectedValue = string.IsNullOrEmpty(txtExclude.Value) ? "include" : "incluse";
        }
        else if (!string.IsNullOrEmpty(txtExclude.Value))
        {
            ddlIncluse.SelectedValue = "exclude";
        }

        return true;
    }

    /// <summary>
    /// Wraps a drop-down with a server validator that fails with "Required" when nothing is
    /// selected. The hasEmpty flag is not used in this body.
    /// </summary>
    internal static SimplePageControl RequiredSelect(Select2 ddl, bool hasEmpty = false)
    {
        return new SimplePageControl(
            ddl,
            new SimpleServerValidator(() => string.IsNullOrEmpty(ddl.SelectedValue) ? new ValidationResults(false, "Required") : true) { Solid = false }
        );
    }

    /// <summary>
    /// Returns the named argument, or the default, which is an empty string unless given. Callers
    /// can therefore compare the result to strings without handling a missing key.
    /// </summary>
    internal static string GetArgument(ActionStatement s, string argName, string defaultValue = "")
    {
        if (s.Arguments.TryGetValue(argName, out var value))
            return value;
        return defaultValue;
    }
}
