/*
 * Builds a script-template editor for a Python project that writes, and can read back, checkout,
 * pip install, optional dependency scan, optional unit tests and artifact capture steps.
 * InitializeAsync creates the checkbox and text controls and fills the index picker with PyPI
 * sources. The other members dereference those controls with !, so InitializeAsync must run before
 * CreateEditorControl, GetStatements or BindToStatements.
 */
using System.ComponentModel;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.Credentials;
using Privobex.Extensions.PackageSources;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates
{
	[DisplayName("Build PyPI Project")]
	[Description("Captures a PyPI project as an artifact and optionally runs unit tests.")]
	internal sealed class CreatePythonBuildEditor : ScriptTemplateEditor
	{
		/// <summary>
		/// Accepts typed values; its only built-in option is empty.
		/// </summary>
		private readonly Select2 ddlPackageSource = new Select2(new Option()) { AllowOptionCreation = true };
		private AhCheckboxInput? chkPublishDependencies;
		private AhCheckboxInput? chkRunTests;
		private AhTextInput? txtArtifactsPath;

		public override string DefaultScriptName => "Build";

		protected override async Task InitializeAsync(EditorContext context)
		{
			this.chkRunTests = new AhCheckboxInput { LabelText = "Run unit tests" };
			this.chkPublishDependencies = new AhCheckboxInput { LabelText = "Publish dependencies" };
			this.txtArtifactsPath = new AhTextInput { Placeholder = "$WorkingDirectory" };

			// Any failure while listing sources is swallowed, leaving the picker with just its
			// empty option.
			try
			{
				await foreach(var feed in AhPackages.GetPackageSourcesAsync(new CredentialResolutionContext(context.ApplicationId), context.CancellationToken))
				{
					if (feed is IPyPiPackageSource)
					{
						this.ddlPackageSource.Items.Add(new Option(feed.SourceId.ToString(), feed.SourceId.ToString()));
					}
				}
			}
			catch
			{
			}
		}

		public override SimplePageControl CreateEditorControl()
		{
			return new SimplePageControl(
				new SlimFormField("PyPI index:", this.ddlPackageSource) { HelpText = "This is used for installing packages." },
				new SlimFormField("Tests:", this.chkRunTests!),
				new SlimFormField("Record dependencies to ProGet:", this.chkPublishDependencies!),
				new SlimFormField("Capture artifacts in:", this.txtArtifactsPath!)
			);
		}

		public override IEnumerable<ActionStatement> GetStatements()
		{
			yield return Action("Git::Checkout-Code");

			// An empty or whitespace-only selection installs without a Source argument.
			if (!string.IsNullOrWhiteSpace(this.ddlPackageSource.SelectedValue))
			{
				yield return Action("Pip::Install-Packages",
					("Source", this.ddlPackageSource.SelectedValue)
				);
			}
			else
			{
				yield return Action("Pip::Install-Packages");
			}

			// The scan is emitted when the box is checked and the source is anything but
			// "__ahnull"; it always scans requirements.txt.
			if (this.ddlPackageSource.SelectedValue.NullIf("__ahnull") != null && this.chkPublishDependencies!.Checked)
			{
				yield return Action("ProGet::Scan",
					("Project", "requirements.txt")
				);
			}

			if (this.chkRunTests!.Checked)
			{
				yield return Action("Python::Execute-PyUnit");
			}

			// An empty path box is passed through as is, because $WorkingDirectory is only the
			// placeholder text.
			yield return Action("Create-Artifact",
				("Name", "Default"),
				("From", this.txtArtifactsPath!.Value)
			);
		}

		/// <summary>
		/// Accepts exactly checkout, pip install, optional scan, optional PyUnit, then
		/// Create-Artifact as the last statement; any other shape returns false.
		/// </summary>
		public override bool BindToStatements(ReadOnlySpan<ActionStatement> statements)
		{
			if (statements.IsEmpty)
				return false;

			// Git::Checkout-Code
			if (statements[0].ActionName.FullName != "Git::Checkout-Code")
				return false;

			if (!Advance(ref statements))
				return false;

			// Pip::Install-Packages
			if (statements[0].ActionName.FullName != "Pip::Install-Packages")
				return false;

			// Without a Source argument, the picker keeps its current selection.
			if (statements[0].Arguments.TryGetValue("Source", out var source))
				this.ddlPackageSource.SelectedValue = source;

			if (!Advance(ref statements))
				return false;

			// optional:
			// ProGet::Scan
			if (statements[0].ActionName.FullName == "ProGet::Scan")
			{
				// Optional steps here only ever set their checkboxes to true; absent steps leave
				// the boxes as they were.
				this.chkPublishDependencies!.Checked = true;
				if (!Advance(ref statements))
					return false;
			}

			// optional:
			// Python::Execute-PyUnit
			if (statements[0].ActionName.FullName == "Python::Execute-PyUnit")
			{
				this.chkRunTests!.Checked = true;

				if (!Advance(ref statements))
					return false;
			}

			// Create-Artifact
			if (statements.Length != 1 || statements[0].ActionName.FullName != "Create-Artifact")
				return false;

			// Only the From argument is read back; the artifact name is ignored.
			if (statements[0].Arguments.TryGetValue("From", out var path))
				this.txtArtifactsPath!.Value = path;

			return true;
		}
	}
}
