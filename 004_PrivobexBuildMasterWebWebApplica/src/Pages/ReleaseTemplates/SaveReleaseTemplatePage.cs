/*
 * Shows the review step between a release template's working copy and its saved raft item. With no
 * working template it renders nothing, and with no changes it redirects to the overview. A new
 * template with no errors or warnings is saved at once. Otherwise the page shows a commit box when
 * there are no errors or an error box when there are, any warnings, and a diff of the saved JSON
 * against the working JSON.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Util.Files;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
	[CanonicalUrl("/release-templates/save")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Applications_ViewApplication)]
	[PageTitle("Review Changes")]
	internal sealed class SaveReleaseTemplatePage : ReleaseTemplateEditorPageBase
	{
		public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId) => BuildUrlBase<SaveReleaseTemplatePage>(applicationId, Arg("TemplateId", templateId));

		protected override void CreateChildControls()
		{
			var template = this.WorkingTemplate;
			if (template == null)
				return;

			if (!this.WorkingTemplateChanged)
			{
				this.Context.Response.Redirect(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId));
				return;
			}

			var valid = this.WorkingTemplate.ValidateTemplate();

			// A new template that is fully valid skips the review, since there is no saved version
			// to compare it with.
			if  (!this.RaftTemplateInfo.Exists && !valid.Errors.Any() && !valid.Warnings.Any())
            {
                SaveReleaseTemplate();
                return;
            }

			this.MainContent.Add(
				new BuildMasterBanner(this.ApplicationId, this.Title)
				{
					{ "Release Templates", ListReleaseTemplatesPage.BuildUrl(this.ApplicationId) },
					{ this.WorkingTemplate.Name, ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId) },
				},
				new ContentContainer(
					new InfoBox(
						InfoBoxType.Gray,
						new H2("There are unsaved changes to the " + this.TemplateId.ItemName + " job template."),
						new P("A job template may be created with warnings, but it will likely cause problems and unexpected behaviors.") { Visible = valid.Warnings.Any() },
						new ActionButtonContainer(
							new ButtonLink
							{
								InnerText = "Continue Editing",
                                Color = ButtonColor.Gray,
								Href = ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId)
							},
							new PostBackButtonLink("Commit Changes" + (valid.Warnings.Any() ? " Anyways" : ""), SaveReleaseTemplate)
							{
								Solid = true
							}
						)
					)
					{
						// The commit box and the error box are exclusive: any error hides Commit
						// and offers only Fix Errors, while warnings alone relabel the button
						// "Commit Changes Anyways".
						Visible = !valid.Errors.Any()
					},
					new InfoBox(
						InfoBoxType.Error,
						new H2("Cannot save pipeline " + this.TemplateId.ItemName + " due to errors."),
						new Ul(valid.Errors.Select(e => new Li(e))),
						new ActionButtonContainer(
							new ButtonLink
							{
								InnerText = "Fix Errors",
                                Color = ButtonColor.Gray,
								Solid = true,
								Href = ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId)
							}
						)
					)
					{
						Visible = valid.Errors.Any()
					},
					new TitledContainer(
						"Warnings",
						new Ul(valid.Warnings.Select(e => new Li(e)))
					)
					{
						Visible = valid.Warnings.Any()
					},
					this.GetDifferences()
				)
			);
		}
		/// <summary>
		/// Diffs the saved item's JSON against the working copy's JSON and wraps each piece in a
		/// span classed delete, insert or nothing; a template with no raft item yields an empty
		/// literal.
		/// </summary>
		private ISimpleControl GetDifferences()
		{
			if(!this.RaftTemplateInfo.Exists)
				return new LiteralHtml();

			var diffs = new Pre() { Class = "diffs" };

			var savedTemplate = this.RaftTemplateInfo.ReleaseTemplate.ToJson();
			var currentTemplate = this.WorkingTemplate.ToJson();

			foreach (var diff in Diff.FindDifferences(savedTemplate, currentTemplate))
			{
				if (diff.DifferenceType == TextDifferenceType.Delete)
				{
					diffs.Controls.Add(new Span(diff.Text) { Class = "delete" });
				}
				else if (diff.DifferenceType == TextDifferenceType.Insert)
				{
					diffs.Controls.Add(new Span(diff.Text) { Class = "insert" });
				}
				else
				{
					diffs.Controls.Add(new Span(diff.Text));
				}
			}

			return new TitledContainer(
				"Review Unsaved Changes",
				new Div(diffs)
			);
		}
        /// <summary>
        /// Runs the same commit sequence as the overview page but returns to the overview rather
        /// than the list; the raft write comes first, so a throwing write leaves the working file
        /// in place.
        /// </summary>
        private void SaveReleaseTemplate()
        {
            RaftItems.WriteItem(this.TemplateId, this.WorkingTemplate.ToJson());
            DeleteWorkingFile(this.TemplateId.ToString());
            this.Context.Response.Redirect(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId));
        }
    }
}
