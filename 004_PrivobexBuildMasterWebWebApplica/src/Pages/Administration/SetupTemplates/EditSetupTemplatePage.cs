/*
 * Builds the modal form for one setup template and, on postback, writes it back inside a single
 * database transaction. The template record is looked up from the optional id, and the form's
 * initial values, title and visible fields come from whether a record was found and whether
 * duplicate mode is on. The save handler parses the JSON contents, stores them as persisted XML,
 * and in duplicate mode can also hide the original template and repoint matching applications to
 * the new name. Errors are caught and shown in an error box, and the modal closes only after a
 * successful commit.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.SetupTemplates;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.IO;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.SetupTemplates
{
    /// <summary>
    /// Modal page that creates, edits or duplicates a setup template; the mode comes from the two
    /// optional query arguments, and only users allowed the Admin_ManageSecurity task can open it.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/administration/setup-templates/edit")]
    [PageTitle("Create Setup Template")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    internal sealed class EditSetupTemplatePage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? SetupTemplateId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public bool ReplaceWithNew { get; set; }

        protected override void CreateChildControls()
        {
            SetupTemplate template = null;
            // A null SetupTemplateId never equals an id, so data stays null and the page runs in
            // create mode.
            var data = DB.SetupTemplates_GetSetupTemplates().FirstOrDefault(t => t.SetupTemplate_Id == this.SetupTemplateId);
            if (data != null)
            {
                // TryCreate may yield null, and the Contents box then starts empty instead of
                // failing the page.
                template = SetupTemplate.TryCreate(data);
                this.Title = "Edit Setup Template";
            }
            else
            {
                // Duplicate mode reads the original record's name and configuration, so it is
                // turned off when no record was found.
                this.ReplaceWithNew = false;
            }

            var ctlError = new InfoBox("There were errors saving the setup template:") { BoxType = InfoBoxType.Error, Visible = false };

            var txtName = new AhTextInput
            {
                Required = false,
                MaxLength = 50,
                Value = data?.SetupTemplate_Name
            };

            var chkHidden = new AhCheckboxInput
            {
                LabelText = "Hide from lists",
                Checked = data != null && !(bool)data.Active_Indicator
            };

            var txtContent = new AhTextArea
            {
                Required = false,
                Rows = 10,
                Width = CssUnit.Percentage(100),
                Value = template?.ToJson()
            };

            var chkReplace = new AhCheckboxInput
            {
                LabelText = "Hide \"" + data?.SetupTemplate_Name + "\" and update all active applications to use this template"
            };

            // The label picks "Save" or "Create New" from the id alone, and duplicate mode later
            // replaces it with "Duplicate".
            var btnSave = new PostBackButtonLink(
                this.SetupTemplateId != null ? "Save" : "Create New",
                () =>
                {
                    try
                    {
                        using (var context = new DB.Context())
                        {
                            // The template write and any application updates commit together; an
                            // exception skips CommitTransaction and goes straight to the catch
                            // block.
                            context.BeginTransaction();

                            // Invalid JSON makes CreateFromJson throw, which reaches the catch
                            // block. Passing a null id in duplicate mode creates a new record
                            // instead of overwriting the one being copied.
                            context.SetupTemplates_CreateOrUpdateSetupTemplate(
                                setupTemplateName: txtName.Value.Trim(),
                                configuration: Persistence.SerializeToPersistedObjectXml(SetupTemplate.CreateFromJson(txtContent.Value)),
                                active_Indicator: !chkHidden.Checked,
                                existingSetupTemplate_Id: this.ReplaceWithNew ? null : this.SetupTemplateId
                            );

                            if (chkReplace.Checked)
                            {
                                // The original keeps its stored name and configuration and is only
                                // marked inactive.
                                context.SetupTemplates_CreateOrUpdateSetupTemplate(
                                    setupTemplateName: data.SetupTemplate_Name,
                                    configuration: data.SetupTemplate_Configuration,
                                    active_Indicator: false,
                                    existingSetupTemplate_Id: data.SetupTemplate_Id
                                );

                                // Applications are matched by template name ignoring case. For
                                // example, an application set to "privobex.basic" is moved when
                                // "Privobex.Basic" is replaced. An application whose configuration
                                // cannot be read gives a null cfg and is skipped.
                                foreach (var app in ApplicationCache.GetApplications(false).ToList())
                                {
                                    var cfg = ApplicationConfiguration.TryCreate(app);
                                    if (string.Equals(cfg?.QuickSettingsTemplateName, data.SetupTemplate_Name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // The same trimmed name that was saved for the new
                                        // template is used here.
                                        cfg.QuickSettingsTemplateName = txtName.Value.Trim();
                                        context.Applications_EditApplication(
                                            app.Application_Id,
                                            app.Application_Name,
                                            app.Application_Description,
                                            app.ApplicationGroup_Id,
                                            null,
                                            app.BuildNumber_Scheme_Name,
                                            Persistence.SerializeToPersistedObjectXml(cfg),
                                            null
                                            );
                                    }
                                }
                            }

                            context.CommitTransaction();
                        }

                        // This is reached only when every call above succeeded.
                        this.CloseModalWindow();
                    }
                    catch (Exception ex)
                    {
                        // The exception text becomes a paragraph in the error box, which is
                        // created hidden.
                        ctlError.Controls.Add(new P(ex.Message));
                        ctlError.Visible = true;
                    }
                }
            );

            // These presets run after the save handler is defined but before the postback is
            // handled, so the handler sees the duplicate-mode name and checkbox defaults.
            if (this.ReplaceWithNew)
            {
                this.Title = "Duplicate Setup Template";
                // For example, "Privobex.Basic" is offered as "Copy-Privobex.Basic".
                txtName.Value = "Copy-" + data.SetupTemplate_Name;
                chkHidden.Checked = false;
                chkReplace.Checked = true;
                btnSave.InnerText = "Duplicate";
            }

            this.MainContent.Add(
                new ContentContainer(
                    ctlError,

                    new InfoBox(
                        InfoBoxType.Warning,
                        new B("This is a built-in template. "),
                        "Your edits may get reverted when you upgrade BuildMaster, so you should ",
                        new A(BuildUrl(this.SetupTemplateId, ReplaceWithNew: true), "duplicate this template"),
                        " with a custom template."
                    )
                    {
                        // Templates whose names start with "Privobex." count as built-in, and the
                        // warning points to the duplicate flow instead.
                        Visible = !this.ReplaceWithNew && data != null && data.SetupTemplate_Name.StartsWith("Privobex.", StringComparison.OrdinalIgnoreCase)
                    },

                    new SlimFormField("Name:", txtName) { Visible = this.SetupTemplateId == null || this.ReplaceWithNew },
                    new SlimFormField("Name:", data?.SetupTemplate_Name) { Visible = this.SetupTemplateId != null && !this.ReplaceWithNew },

                    new SlimFormField("Contents:", txtContent),

                    new SlimFormField(
                        "Options",
                        new Div(chkHidden),
                        new Div(chkReplace) { Visible = data != null && this.ReplaceWithNew }
                    ),

                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(BuildUrl(this.SetupTemplateId, ReplaceWithNew: true), "Duplicate...") { Class = "button" })
                        {
                            // Duplication is offered only while editing an id that was passed in.
                            // It links back to this page with ReplaceWithNew set.
                            Visible = !this.ReplaceWithNew && this.SetupTemplateId != null
                        },
                        btnSave,
                        new CloseModalButtonLink()
                    )
                )
            );
        }

        /// <summary>
        /// The parameter names match the query-string properties so that the values bind back to
        /// them.
        /// </summary>
        public static string BuildUrl(int? SetupTemplateId = null, bool? ReplaceWithNew = null)
        {
            return HttpArgumentProvider.BuildUrl<EditSetupTemplatePage>(
                Arg("SetupTemplateId", SetupTemplateId),
                Arg("ReplaceWithNew", ReplaceWithNew)
            );
        }
    }
}
