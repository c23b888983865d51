/*
 * Builds a script-template editor that writes, and can read back, a fixed sequence of statements
 * for packaging a .NET project with NuGet. InitializeAsync fills the pickers from the repository's
 * solutions and projects, the application's package sources and the dotnet container images.
 * CreateEditorControl lays those controls out. GetStatements turns the control values into
 * checkout, version, optional test, optional build, pack, push and attach steps. BindToStatements
 * does the reverse: it accepts only statements in exactly that order and loads their arguments
 * back into the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Docker;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.PackageSources;
using Privobex.IO;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
#nullable enable
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates
{
	[DisplayName("Build NuGet Package")]
	[Description("Compiles a .NET project as a NuGet package, then publishes a pre-release version to a ProGet feed.")]
	internal sealed class CreateNuGetBuildEditor : CreateDotNetEditorBase
	{
		/// <summary>
		/// The project, feed, configuration and test-project pickers accept typed values as well as
		/// listed ones, so a value absent from the repository scan can still be entered.
		/// </summary>
		private readonly Select2 ddlProject = New_ddl();
		private readonly Select2 ddlPublishFeed = New_ddl();
		private readonly Select2 ddlConfiguration = New_ddl();
		private readonly Select2 ddlTestProjects = New_ddl();
		private readonly AhTextInput txtPackageId = new()
		{
			Placeholder = "use project name"
		};
		private readonly AhTextInput txtPackageVersion = new()
		{
			Placeholder = "$ReleaseNumber-ci.$BuildNumber"
		};
		private readonly Select2 ddlPackageSource = New_ddl("Not specified (use default)");
		/// <summary>
		/// The restore flag is only carried into the build step when this box is checked.
		/// </summary>
		private readonly AhCheckboxInput chkUseTemporarySource = new("Use Temporary Source For NuGet Restore")
		{
			Checked = true
		};
		private readonly AhTextInput txtAssemblyVersion = new()
		{
			Placeholder = "$ReleaseNumber"
		};
		private readonly AhTextInput txtAdditionalArguments = new()
		{
			Placeholder = "not set"
		};
		/// <summary>
		/// When this box is cleared, the DotNet::Build step is dropped and pack runs alone.
		/// </summary>
		private readonly AhCheckboxInput chkRunBuild = new("Run dotnet build before dotnet pack (recommended)")
		{
			Checked = true
		};
		/// <summary>
		/// The blank first option means no container, and GetStatements turns that blank into null.
		/// </summary>
		private readonly Select ddlIbs = new(new Option("None (do not run in container)", ""));


		public CreateNuGetBuildEditor() { }
		/// <summary>
		/// With minimumFields true, the form omits package ID, package version and all dotnet and
		/// Docker options, so those keep their defaults.
		/// </summary>
		public CreateNuGetBuildEditor(bool minimumFields)
		{
			this.MinimumFields = minimumFields;
		}

		public bool MinimumFields { get; }

		public override string DefaultScriptName => "Build";

		public string? PackageId
		{
			get => this.txtPackageId.Value;
			set => this.txtPackageId.Value = value;
		}

		public string? PublishFeed
		{
			get => this.ddlPublishFeed.SelectedValue;
			set => this.ddlPublishFeed.SelectedValue = value;
		}

		/// <summary>
		/// One empty option, and typed values are allowed.
		/// </summary>
		private static Select2 New_ddl() => new Select2(new Option()) { AllowOptionCreation = true };

		/// <summary>
		/// Two leading options: an empty one, and one labelled fakeBlank whose value is
		/// "__ahempty". When picked, that value is passed to the statements unchanged.
		/// </summary>
		private static Select2 New_ddl(string fakeBlank) => new Select2(
			new Option("", ""),
			new Option(fakeBlank, "__ahempty")
		)
		{ AllowOptionCreation = true };

		public override SimplePageControl CreateDescriptionControl()
		{
			return InfoBox.Info("This script template will get code from a branch or commit selected at build time, run ",
				new Element("code", "dotnet build"),
				", then ",
				new Element("code", "dotnet pack"),
				", and then publish a package to a ProGet feed."
			);
		}

		protected override async Task InitializeAsync(EditorContext context)
		{
			// Container choices come from image-based services registered for "dotnet", sorted by
			// name.
			foreach (var ibs in ImageBasedService.GetImageBasedServices("dotnet").OrderBy(s => s.Name))
				this.ddlIbs.Items.Add(new Option(ibs.Name, ibs.Name));

			// Scans the repository at the selected commit for solutions and projects, which feed
			// the configuration, project and test-project lists below.
			var (solutions, projects) = InspectRepository(context.Repository, context.Commit.Hash);

			try
			{
				await foreach (var feed in AhPackages.GetPackageSourcesAsync(new CredentialResolutionContext(context.ApplicationId), context.CancellationToken))
				{
					// Every NuGet source can be used for restore, but only sources in
					// ProGetClassic format are offered as publish targets.
					if (feed is INuGetPackageSource)
					{
						this.ddlPackageSource.Items.Add(new Option(feed.SourceId.ToString(), feed.SourceId.ToString()));

						if (feed.SourceId.Format == PackageSourceIdFormat.ProGetClassic)
						{
							this.ddlPublishFeed.Items.Add(new Option(feed.SourceId.ToString(), feed.SourceId.ToString()));
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure while listing feeds stops initialization with a message that keeps
				// the inner error text and wraps the original exception.
				throw new InvalidOperationException("There was an error listing feeds in your ProGet connection (" + ex.Message + "). Navigate to Admin > ProGet to investigate and resolve.", ex);
			}

			// Debug and Release are always offered. Solution configurations are merged with them,
			// duplicates are removed and the result is sorted; e.g. {Release, Staging} gives
			// Debug, Release, Staging.
			var configsOptions = solutions.SelectMany(s => s.Configurations).Concat(["Debug", "Release"]).Distinct().OrderBy(n => n);

			this.ddlConfiguration.Items.AddRange(configsOptions.Select(c => new Option(c, c)));
			// Projects are split by their TestProject flag: test projects go to the optional test
			// picker and the rest to the required project picker, each sorted by path.
			this.ddlTestProjects.Items.AddRange(projects.Where(p => p.TestProject).OrderBy(p => p.Path).Select(p => new Option(p.Path, p.Path)));
			this.ddlProject.Items.AddRange(projects.Where(p => !p.TestProject).OrderBy(p => p.Path).Select(p => new Option(p.Path, p.Path)));
		}

		public override SimplePageControl CreateEditorControl()
		{
			// Wraps a picker with a server-side check that fails with "Required" when nothing is
			// selected.
			static SimplePageControl req(Select2 ddl) => new(
				ddl,
				new SimpleServerValidator(() => string.IsNullOrEmpty(ddl.SelectedValue)
					? new ValidationResults(false, "Required")
					: true) { Solid = false }
			);

			var controls = new SimplePageControl();

			if (!this.MinimumFields)
			{
				controls.Controls.Add(
					new SlimFormField("Package ID:", this.txtPackageId),
					new SlimFormField("Package version:", this.txtPackageVersion)
				);
			}

			// The temporary-source checkbox is hidden while the package source is blank or has the
			// value "__ahnull".
			controls.Controls.Add(
				new SlimFormField("Project:", req(this.ddlProject)),
				new SlimFormField("Build configuration:", req(this.ddlConfiguration)),
				new SlimFormField("NuGet package source:", this.ddlPackageSource) { HelpText = "This is used to pull packages during build, not to publish (push) the package." },
				new Hideable(new Div(this.chkUseTemporarySource))
				{
					Hideable.HideIf(this.ddlPackageSource, "__ahnull"),
					Hideable.HideIf(this.ddlPackageSource, "")
				},
				new SlimFormField("Run test project:", this.ddlTestProjects),
				new SlimFormField("Push to feed:", req(this.ddlPublishFeed))
			);

			if (!this.MinimumFields)
			{
				controls.Controls.Add(
					new SlimFormField("Dotnet commands:", this.chkRunBuild) { Category = "dotnet Options", HelpText = "Depending on your project's configuration, dotnet pack will not perform a build first, resulting in errors. We recommended running dotnet build first to reduce the chance of errors." },
					new SlimFormField("Assembly version:", this.txtAssemblyVersion) { Category = "dotnet Options" },
					new SlimFormField("Additional arguments:", this.txtAdditionalArguments) { Category = "dotnet Options" },
					new SlimFormField("Run in container:", this.ddlIbs) { Category = "Docker Options", Visible = HasIbs }
				);
			}

			return controls;
		}

		public override IEnumerable<ActionStatement> GetStatements()
		{
			// Statements are yielded in the same order BindToStatements expects to read them back.
			yield return Action("Git::Checkout-Code",
				("WriteMinimalGitData", "true")
			);

			var projectFileName = PathEx.GetFileName(this.ddlProject.SelectedValue);
			// With no package ID typed, the project file name minus its last seven characters (the
			// length of ".csproj") is used; e.g. "src/Lib/Lib.csproj" gives "Lib". This name also
			// builds the .nupkg path below.
			var packageName = AH.CoalesceString(this.txtPackageId.Value, projectFileName.Substring(0, projectFileName.Length - ".csproj".Length));
			// An empty version box falls back to the placeholder text, so the script carries
			// $ReleaseNumber-ci.$BuildNumber.
			var packageVersion = AH.CoalesceString(this.txtPackageVersion.Value, this.txtPackageVersion.Placeholder);

			// The assembly version falls back to its own placeholder, $ReleaseNumber, in the same
			// way.
			yield return Action("DotNet::Set-ProjectVersion",
				("PackageVersion", packageVersion),
				("Version", AH.CoalesceString(this.txtAssemblyVersion.Value, this.txtAssemblyVersion.Placeholder))
			);

			// The test step is emitted only when a test project is chosen.
			if (!string.IsNullOrEmpty(this.ddlTestProjects.SelectedValue))
			{
				yield return Action("DotNet::Test",
					("Project", this.ddlTestProjects.SelectedValue)
				);
			}

			// A "None" container choice becomes null via NullIf. The temporary-source flag becomes
			// "True", or null instead of "False".
			if (this.chkRunBuild.Checked)
			{
				yield return Action("DotNet::Build",
					("Project", this.ddlProject.SelectedValue),
					("PackageSource", this.ddlPackageSource.SelectedValue),
					("Configuration", this.ddlConfiguration.SelectedValue),
					("AdditionalArguments", this.txtAdditionalArguments.Value),
					("ImageBasedService", this.ddlIbs.SelectedValue.NullIf("")),
					("UseTemporarySourceForNuGetRestore", this.chkUseTemporarySource.Checked.ToString().NullIf(bool.FalseString))
				);
			}

			// Pack receives the raw package ID, which may be empty, whereas push and attach use
			// the derived packageName.
			yield return Action("DotNet::Pack",
				("Project", this.ddlProject.SelectedValue),
				("PackageID", this.txtPackageId.Value),
				("PackageSource", this.ddlPackageSource.SelectedValue),
				("Configuration", this.ddlConfiguration.SelectedValue),
				("Output", "."),
				("AdditionalArguments", this.txtAdditionalArguments.Value),
				("ImageBasedService", this.ddlIbs.SelectedValue.NullIf(""))
			);

			// The path is rebuilt from packageName and packageVersion; e.g. ID "Lib" with the
			// default version gives Lib.$ReleaseNumber-ci.$BuildNumber.nupkg.
			yield return Action("NuGet::Push-Package",
				("FilePath", $"{packageName}.{packageVersion}.nupkg"),
				("To", this.ddlPublishFeed.SelectedValue)
			);

			// Uses the same name, version and feed as the push step.
			yield return Action("Packages::Attach-Package",
				("Name", packageName),
				("Version", packageVersion),
				("Source", this.ddlPublishFeed.SelectedValue)
			);
		}

		/// <summary>
		/// Succeeds only when the span is checkout, Set-ProjectVersion, optional Test, optional
		/// Build, Pack, Push-Package and Attach-Package, with nothing after. Any other shape
		/// returns false, possibly after some controls have already been filled.
		/// </summary>
		public override bool BindToStatements(ReadOnlySpan<ActionStatement> s)
		{
			// binds option=value to dropdown that doesn't have option if it was configured manually
			void bindDdl(Privobex.Web.Controls.SimpleHtml.Select ddl, ActionStatement a, string argName)
			{
				// A missing argument reads as an empty string and is selected like any other
				// value; for the container picker that matches the None option.
				var value = che(a, argName);
				if (!ddl.Items.Any(o => o.Value == value))
				{
					ddl.Items.Add(new Option(value, value));

				}

				ddl.SelectedValue = value;
			}

			if (s.IsEmpty)
				return false;

			// Git::Checkout-Code
			if (s[0].ActionName.FullName != "Git::Checkout-Code" || !Advance(ref s))
				return false;

			if (s[0].ActionName.FullName != "DotNet::Set-ProjectVersion")
				return false;

			// Values equal to the placeholders turn back into empty boxes, undoing the fallback in
			// GetStatements.
			this.txtAssemblyVersion.Value = che(s[0], "Version").NullIf(this.txtAssemblyVersion.Placeholder);
			this.txtPackageVersion.Value = che(s[0], "PackageVersion").NullIf(this.txtPackageVersion.Placeholder);

			// Running out of statements before Attach-Package means the script does not fit this
			// template.
			if (!Advance(ref s))
				return false;

			// optional:
			// DotNet::Test
			if (s[0].ActionName.FullName == "DotNet::Test")
			{
				bindDdl(this.ddlTestProjects, s[0], "Project");

				if (!Advance(ref s))
					return false;
			}

			// optional:
			// DotNet::Build
			if (s[0].ActionName.FullName == "DotNet::Build")
			{
				this.chkRunBuild.Checked = true;
				// Only the exact string "True" checks the box; a missing argument reads as empty
				// and clears it.
				this.chkUseTemporarySource.Checked = che(s[0], "UseTemporarySourceForNuGetRestore") == bool.TrueString;
				if (!Advance(ref s))
					return false;
			}
			else
			{
				// With no build step present, the build checkbox is cleared to match.
				this.chkRunBuild.Checked = false;
			}

			// DotNet::Pack
			if (s[0].ActionName.FullName != "DotNet::Pack")
				return false;

			// Project, source, configuration and container are read from Pack, which is always
			// present, not from the optional Build.
			bindDdl(this.ddlProject, s[0], "Project");
			bindDdl(this.ddlPackageSource, s[0], "PackageSource");
			bindDdl(this.ddlConfiguration, s[0], "Configuration");
			bindDdl(this.ddlIbs, s[0], "ImageBasedService");
			this.txtAdditionalArguments.Value = che(s[0], "AdditionalArguments");
			this.txtPackageId.Value = che(s[0], "PackageID");

			// A Pack step without a project cannot be shown in this form, so the match fails.
			if (string.IsNullOrEmpty(this.ddlProject.SelectedValue))
				return false;

			if (!Advance(ref s) || s[0].ActionName.FullName != "NuGet::Push-Package")
				return false;

			bindDdl(this.ddlPublishFeed, s[0], "To");

			// The Length check rejects any statements that follow Attach-Package.
			if (!Advance(ref s) || s[0].ActionName.FullName != "Packages::Attach-Package" || s.Length != 1)
				return false;

			return true;
		}

		/// <summary>
		/// Returns the named argument, or defaultValue (empty unless given) when the statement
		/// lacks it.
		/// </summary>
		internal static string che(ActionStatement s, string argName, string defaultValue = "") => s.Arguments.TryGetValue(argName, out var value) ? value! : defaultValue;
	}
}
