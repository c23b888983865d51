/*
 * Renders the visual editor for a release template's working copy. It loads the template by
 * TemplateId, fills five section Divs (unsaved-changes notice, details, restrictions, legacy
 * deployables and variables), then places them into the page layout. Each section's modal editor
 * re-renders its own Div together with the notice Div when it closes, so the save prompts stay in
 * step with edits. Edits stay in the working copy until they are committed to the raft item. A
 * client script warns before leaving the tab while the notice Div is marked unsaved, and variable
 * deletion runs through a static Ajax method.
 */
using System;
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using static Privobex.Web.PageFree.SimplePageBase;
using Privobex.Web.HttpArgs;
using ClientResources = Privobex.Web.ClientResources.PrivobexLibWebCR;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Util.Files;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Web.WebApplication.Controls;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
	[CanonicalUrl("/release-templates/overview")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ViewApplication)]
    [AllowGlobalAccess]
	[PageTitle("Edit Release Template")]
	internal sealed class ReleaseTemplateOverviewPage : ReleaseTemplateEditorPageBase
	{
        /// <summary>
        /// Builds the overview link with the template id as the TemplateId argument; the Visual
        /// Editor tab and the save page link back here through it.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId) => BuildUrlBase<ReleaseTemplateOverviewPage>(applicationId, Arg("TemplateId", templateId));


		/// <summary>
		/// Holds the unsaved/invalid notice; the beforeunload script reads its ID and data-unsaved
		/// attribute, and every partial update re-renders it.
		/// </summary>
		private readonly Div divUnsavedWarning = new Div();
		private readonly Div divTemplateDetails = new Div();
		private readonly Div divRestrictions = new Div();
		private readonly Div divDeployables = new Div();
		private readonly Div divVariables = new Div();

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
			this.IncludeClientResource(ClientResources.inedojq_actionhyperlink);
		}

		/// <summary>
		/// The Create* calls must run before MainContent is assembled, because they fill the
		/// section Divs and set data-unsaved; the layout below only places those Divs.
		/// </summary>
		protected override void CreateChildControls()
		{
			var templateResult = ReleaseTemplate.LoadFromRaft(this.TemplateId);
			// A missing template surfaces as an HTTP argument error on TemplateId rather than as
			// an empty page.
			if(templateResult.ReleaseTemplate == null)
				throw new HttpArgumentException("TemplateId", "Not found");

			var template = templateResult.ReleaseTemplate;

			this.CreateUnsavedWarning();
			this.CreateTemplateDetails();
			this.CreateRestrictions();
			this.CreateDeployables();
			this.CreateVariables();

			// checks for unsaved changes when closing browser tab
			this.HeadContent.Add(new RenderClientScriptDelegator(w => {
				// Triggers the browser's leave-page prompt only while the notice Div carries
				// data-unsaved; it returns without prompting when an element named __AhTrigger
				// exists or the Div is absent.
				w.WriteLine("window.onbeforeunload = function(e) {" +
					"if (document.getElementsByName('__AhTrigger').length) return;" +
					"var el = document.getElementById('" + this.divUnsavedWarning.ID + "'); if (!el || !el.getAttribute('data-unsaved')) return;" +
					"e.preventDefault();e.returnValue = '';" +
					"};");
			}));

			this.MainContent.Add(
                new BuildMasterBanner(this.ApplicationId, this.WorkingTemplate.Name)
                {
                    { "Release Templates", ListReleaseTemplatesPage.BuildUrl(this.ApplicationId) },
                },
				new AhHiddenInput("thousand"),
				new ContentContainer(
					new UnderlinedTabs(
						new Tab("Visual Editor", BuildUrl(this.ApplicationId, this.TemplateId), true),
						new Tab("JSON Editor", EditReleaseTemplateJsonPage.BuildUrl(this.ApplicationId, this.TemplateId), false)
					),
					this.divUnsavedWarning,
					new InfoBox(
                        InfoBoxType.Warning,
                        new H2("This release template hasn't been created yet."),
						new ActionButtonContainer(
							new ActionButtonLink
							{
								InnerText = "Cancel Create",
                                Color = ButtonColor.Gray,
								ConfirmationMessage = "Are you sure you want to cancel editing? Your working changes will be removed.",
								ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, this.TemplateId.ToString()),
								RefreshOnClose = true
							}
						)
					)
					{
						// Shown only for a template that has no raft item yet; Cancel Create
						// deletes the working file and reloads the page.
						Visible = !this.RaftTemplateInfo.Exists
					},
					new TwoColumnContainer(
						this.divTemplateDetails,
						new Div(
							this.divDeployables, this.divRestrictions
						)
					),
					this.divVariables
				)
			);
		}
		/// <summary>
		/// If the template is valid with no warnings and nothing is unsaved, nothing is rendered.
		/// Unsaved valid changes get a gray box with Undo, Review Changes and Commit. Any errors or
		/// warnings are listed in a warning box, Review becomes a red Force Save, and Commit is
		/// hidden.
		/// </summary>
		private void CreateUnsavedWarning()
		{
			var valid = this.WorkingTemplate.ValidateTemplate();
			// A template with no raft item never counts as having unsaved changes, so its Undo and
			// Review buttons stay hidden and only Commit (when valid) or the error list can
			// appear.
			var unsavedChanges = this.RaftTemplateInfo.Exists && this.WorkingTemplateChanged;

			if (valid.ValidNoWarnings && !unsavedChanges)
				return;

			// Marks the Div so the beforeunload script prompts before the tab is left.
			divUnsavedWarning.Attributes["data-unsaved"] = "true";

			var saveButton = new ButtonLink(SaveReleaseTemplatePage.BuildUrl(this.ApplicationId, this.TemplateId), "Review Changes...")
			{
				Color = ButtonColor.Blue			
			};
			// Clears the leave-page prompt so that going to the review page does not trigger it.
			saveButton.Attributes.Add("onclick", "window.onbeforeunload = null;");

			if (!valid.ValidNoWarnings)
			{
				saveButton.InnerText = "Force Save...";
				saveButton.Color = ButtonColor.Red;
			}

			this.divUnsavedWarning.Controls.Add(
				new InfoBox(
					valid.ValidNoWarnings ? InfoBoxType.Gray : InfoBoxType.Warning,
					new H2(valid.ValidNoWarnings ? "There are unsaved changes to this Release Template." : "There are errors with this Release Template."),
					new Ul(valid.Errors.Select(e => new Li("[ERROR] ", e)), valid.Warnings.Select(e => new Li("[WARN] ", e))) { Visible = !valid.ValidNoWarnings },
					new ActionButtonContainer(
						new ActionButtonLink
						{
							InnerText = "Undo Changes", 
							Color = ButtonColor.Orange,
							ConfirmationMessage = "Are you sure you want to cancel editing? Changes will be reverted.",
							ActionHandler = ActionHandlerDirective.Create(DeleteWorkingFile, this.TemplateId.ToString()),
							UpdateOnClose = this.UpdateAll(),
							Visible = unsavedChanges
						},
						new SimplePageControl(saveButton)
						{
							Visible = unsavedChanges
						},
						new PostBackButtonLink("Commit Changes", () => {
							// The raft item is written before the working file is deleted, so a
							// throwing write leaves the edits in place; the redirect then returns
							// to the template list.
							RaftItems.WriteItem(this.TemplateId, this.WorkingTemplate.ToJson());
							DeleteWorkingFile(this.TemplateId.ToString());
							this.Context.Response.Redirect(ListReleaseTemplatesPage.BuildUrl(this.ApplicationId));
						})
						{
							Solid = true,
							Visible = valid.ValidNoWarnings
						}
					)
				)
			);
		}
		/// <summary>
		/// Last Modified shows the raft item's user and time, or "new" when no raft item exists; an
		/// empty Pipeline shows an error block instead of a link.
		/// </summary>
		private void CreateTemplateDetails()
		{
			var lastModifiedText = this.RaftTemplateInfo.Exists 
				? WUtil.FormatFriendlyUserActionTime(this.RaftTemplateInfo.ModifiedByUser, this.RaftTemplateInfo.LastWriteTime.UtcDateTime, DateTimeFormat.Long)
				: "new";

			ISimpleControl pipelineControl = !string.IsNullOrEmpty(this.WorkingTemplate.Pipeline)
				? new PipelineHyperlink(this.ApplicationId, this.WorkingTemplate.Pipeline)
				: (ISimpleControl)InfoBlock.Error("No Pipeline");

			this.divTemplateDetails.Controls.Add(
				new TitledContainer(
					new TitledContainerHeading(
						"Release Template Details",
						new ModalHyperLink(EditReleaseTemplateDetailsPage.BuildUrl(this.ApplicationId, this.TemplateId), "edit details")
						{
							UpdateOnClose = this.Update(divTemplateDetails)
						}
					),
					new StyledTable(
						new StyledTableRow("Name", this.TemplateId.ToAppRelativeId(this.ApplicationId)),
						new StyledTableRow("Description", this.WorkingTemplate.Description ?? " "),
						new StyledTableRow("Pipeline", pipelineControl),
						new StyledTableRow("Last Modified", lastModifiedText)
					)
				)
			);
		}
		/// <summary>
		/// Each restriction flag is shown as an information block when it is unset and as an
		/// error-styled block when it is set.
		/// </summary>
		private void CreateRestrictions()
		{
			this.divRestrictions.Controls.Add(
				new TitledContainer(
					new TitledContainerHeading(
						"Template Restrictions",
						new ModalHyperLink(EditReleaseTemplateRestrictionsPage.BuildUrl(this.ApplicationId, this.TemplateId), "change")
						{
							UpdateOnClose = this.Update(divRestrictions)
						}
					),
					new StyledTable(
						new StyledTableRow("Pipeline:", 
							!this.WorkingTemplate.RestrictOverridePipeline ?
							(new InfoBlock("Overriding is allowed") { BlockType = InfoBlockType.Information, Solid = false } as ISimpleControl) :
							(new InfoBlock("Pipeline can't be changed") { BlockType = InfoBlockType.Error, Solid = false }) 
						),
						new StyledTableRow("Variables:",
							!this.WorkingTemplate.RestrictVariables ?
							(new InfoBlock("Allow all variables to be added") { BlockType = InfoBlockType.Information, Solid = false } as ISimpleControl) :
							(new InfoBlock("Restrict to template") { BlockType = InfoBlockType.Error, Solid = false })
						)
					)
				)
			);
		}
		private void CreateDeployables()
		{
			// The section is built only when the legacy deployables setting is on; otherwise the
			// Div stays empty.
			if (!BuildMasterConfig.Legacy.Deployables)
				return;

			this.divDeployables.Controls.Add(
				new TitledContainer(
					new TitledContainerHeading(
						"Deployables (Legacy) Configuration",
						new ModalHyperLink(EditReleaseTemplateDeployablesPage.BuildUrl(this.ApplicationId, this.TemplateId), "change")
						{
							UpdateOnClose = this.Update(this.divDeployables)
						}
					),
					new StyledTable(
						new StyledTableRow("Default deployables:", this.WorkingTemplate.DefaultDeployableOption),
						new StyledTableRow("Include deployables:",
							new StyledTableCell(
								this.WorkingTemplate.Deployables.Select(d => new Div(d.Name + " " + d.ReferencedReleaseNumber))
							)
						)
						{
							// The included deployables appear only for the SpecificVersions
							// option, each shown as its name followed by its referenced release
							// number.
							Visible = this.WorkingTemplate.DefaultDeployableOption == DefaultDeployableOption.SpecificVersions
						}
					)
				)
			);
		}
		/// <summary>
		/// Each row's edit, source and delete links use the variable's index in TemplateVariables,
		/// so every change re-renders the whole Div to keep those indexes matching the list.
		/// </summary>
		private void CreateVariables()
		{
			this.divVariables.Controls.Add(
				new TitledContainer(
					new TitledContainerHeading(
						"Template Variables (Prompts)",
						new ModalHyperLink(EditReleaseTemplateVariablePage.BuildUrl(this.ApplicationId, this.TemplateId), "add")
						{
							UpdateOnClose = this.Update(this.divVariables)
						}
					),
					new StyledTable(
						new StyledTableHeaderRow("Name", "Usage", "Initial Value", "Type", ""),
						this.WorkingTemplate.TemplateVariables.Select(
							(variable, index) =>
							{
								object initialValue = variable.InitialValue;

								// A null or empty initial value is shown as an italic note, which
								// also marks required variables.
								if (string.IsNullOrEmpty(variable.InitialValue))
								{
									initialValue = variable.Required ? new I("not set (required)") : new I("not set");
								}


								object typeDescription = variable.Type.GetDescription();

								// A non-basic type whose runtime type has persistent properties
								// gets a link to the variable source editor; any other type shows
								// its plain description text.
								if (!variable.Type.IsBasicType)
								{
									Type variableType = variable.Type.GetType();
									if (Serialization.Persistence.GetPersistentProperties(variableType).Any())
									{
										typeDescription = new ModalHyperLink(null, typeDescription)
										{
											Href = EditReleaseTemplateVariableSourcePage.BuildUrl(this.ApplicationId, this.TemplateId, index),
											UpdateOnClose = this.Update(this.divVariables)
										};
									}
								}

								object usage = variable.Usage.ToString();
								// For Deploy usage the stage names are appended: stages Test and
								// Prod give the usage text plus " (Test,Prod)", and an empty list
								// gives " (all stages)". A usage of exactly Output shows "Not
								// Prompted" instead.
								if (variable.Usage.HasFlag(TemplateVariableUsage.Deploy))
								{
									if (variable.PipelineStageNames.Count == 0)
										usage += " (all stages)";
									else
										usage += " (" + string.Join(",", variable.PipelineStageNames) + ")";
								}
								else if (variable.Usage == TemplateVariableUsage.Output)
								{
									usage = new InfoBlock("Not Prompted") { BlockType = InfoBlockType.Information, Solid = false };
								}

								return new StyledTableRow(
									new ModalHyperLink(variable.Name)
									{
										Href = EditReleaseTemplateVariablePage.BuildUrl(this.ApplicationId, this.TemplateId, index),
										UpdateOnClose = this.Update(this.divVariables)
									},
									usage,
									initialValue,
									typeDescription,
									new SmallDeleteActionButton(
										ActionHandlerDirective.Create(DeleteVariable, this.TemplateId.ToString(), index)
									)
									{
										UpdateOnClose = this.Update(this.divVariables)
									}
								);
							}
						)
					)
					{
						// The table and the gray hint are exclusive, depending on whether any
						// variables exist.
						Visible = this.WorkingTemplate.TemplateVariables.Count > 0,
						ID = "template-variables"
					},
					new InfoBox(InfoBoxType.Gray, new H2("Template Variables are used to prompt for input when creating a release."))
					{
						Visible = this.WorkingTemplate.TemplateVariables.Count == 0
					}
				)
			);
		}

		/// <summary>
		/// Appends the notice Div to every partial render, so Update(divVariables) refreshes both
		/// divVariables and divUnsavedWarning and the unsaved notice follows each edit.
		/// </summary>
		private PartialRenderDirective Update(params Element[] el)
		{
			return new PartialRenderDirective(el.Concat(new[] { this.divUnsavedWarning }).ToArray());
		}
		/// <summary>
		/// Used after Undo Changes to refresh details, deployables and variables along with the
		/// notice Div.
		/// </summary>
		private PartialRenderDirective UpdateAll()
		{
			return this.Update(this.divDeployables, this.divTemplateDetails, this.divVariables);
		}

		/// <summary>
		/// Works only on the working copy: it loads it by the parsed id, removes the variable at
		/// the given position and saves the copy back; the raft item changes only on commit.
		/// </summary>
		[AjaxMethod]
		private static void DeleteVariable(string templateId, int sequence)
		{
			var rId = RaftItemId.Parse(templateId);

			var template = GetWorkingTemplate(rId);
			template.TemplateVariables.RemoveAt(sequence);
			SaveWorkingTemplate(rId, template);
		}
	}
}
