/*
 * Provides a modal editor for an existing post-deployment event listener at EventIndex on a
 * pipeline stage. The extension editor is chosen by the listener's runtime type and bound to it.
 * Email listeners also get an address box, which is read-only unless the user may configure the
 * whole system. On save, a fresh instance of the same type receives the editor's values and any
 * addresses. That instance replaces the original in the stage's list, and the pipeline is saved.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    [ModalPage(MinimumWidth = 650, MinimumHeight = 450)]
    [CanonicalUrl("/pipelines/stage-step/event/listeners/edit")]
    internal sealed class EditPrePostEventListenerPage : PipelineEditorPage
    {
        [QueryStringArgument]
        public string Stage { get; set; }
        /// <summary>
        /// Required and non-nullable, so the page always edits an existing listener and never adds
        /// one.
        /// </summary>
        [QueryStringArgument]
        public int EventIndex { get; set; }

        public static string BuildUrl(RaftItemId pipelineId, string stageName, int eventIndex)
        {
            return HttpArgumentProvider.BuildUrl<EditPrePostEventListenerPage>(
                Arg("PipelineId", pipelineId),
                Arg(nameof(Stage), stageName),
                Arg(nameof(EventIndex), eventIndex)
            );
        }

        protected override void CreateChildControls()
        {
            var chkActive = new AhCheckboxInput{ LabelText = "Event listener is active" };
            // By default the current user's email address appears only as placeholder text, and
            // the box stays read-only.
            var txtEmailAddresses = new AhTextArea
            {
                Placeholder = WebUserContext.UserInfo.EmailAddress,
                ReadOnly = true
            };

            this.Title = "Edit Post Event Listener Steps";

            var stage = this.WorkingPipeline.Stages.TryGetStage(this.Stage);

            var listener = GetEventListener(stage, this.EventIndex);
            if (listener is EmailEventListenerBase l)
            {
                // Addresses are shown one per line; a null array shows as an empty box.
                txtEmailAddresses.Value = string.Join(Environment.NewLine, l.EmailAddresses ?? new string[0]);
            }

            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
            {
                // Allow editing in case someone's highly screwed up...
                txtEmailAddresses.Rows = 3;
                txtEmailAddresses.ReadOnly = false;
            }

            var editor = EventListenerEditor.GetEditor(listener.GetType());
            editor.BindToInstance(listener);

            this.MainContent.Add(
                new P(listener.GetType().GetCustomAttribute<DescriptionAttribute>().Description),
                new SlimFormField("Email addresses:", txtEmailAddresses)
                {
                    HelpText = "Enter one email per line.",
                    Visible = listener is EmailEventListenerBase
                },
                editor.EditorControl,
                new ActionButtonContainer(
                    new PostBackButtonLink("Save Event Listener", ()=>
                    {
                        // A new object is filled rather than the bound one, so the stored listener
                        // is untouched until its list slot is replaced below; the type needs a
                        // public parameterless constructor.
                        var changedInstance = (EventListenerBase)Activator.CreateInstance(listener.GetType());
                        editor.WriteToInstance(changedInstance);

                        if (changedInstance is EmailEventListenerBase email)
                        {
                            // Carriage returns are removed first so both CRLF and LF input split
                            // cleanly, and blank lines are dropped: "a@x\r\n\r\nb@x" becomes
                            // ["a@x", "b@x"].
                            email.EmailAddresses = txtEmailAddresses.Value.Replace("\r", string.Empty).Split(new[]{'\n'}, StringSplitOptions.RemoveEmptyEntries);
                        }

                        stage.PostDeploymentEventListeners[this.EventIndex] = changedInstance;

                        this.SaveWorkingPipelineAndClose();

                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Returns null only for a null index, which cannot occur here because EventIndex is a
        /// plain int, so the list lookup always runs.
        /// </summary>
        private static EventListenerBase GetEventListener(PipelineStage stage, int? index = null)
        {
            if (index == null)
                return null;

            var el = stage.PostDeploymentEventListeners[index.Value];
            return el;
        }
    }
}
