/*
 * Shows a modal form for creating an event listener of a given type or editing a stored one, and
 * saves it through a single create-or-update call. On creation, the listener is instantiated from
 * the EventListenerType query argument. On edit, it is deserialized from the stored configuration
 * XML, and its filters, active flag and email addresses come from the same query result. A
 * type-specific editor binds to the listener for display and, on save, writes into a fresh
 * instance that is serialized back. ValidatePrivileges only requires a signed-in user; the
 * stricter configuration check runs in CreateChildControls once the listener type is known.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.EventListeners
{
    [ModalPage(Height = 600, Width = 800)]
    [PageTitle("Event Listeners")]
    [CanonicalUrl("/event/listeners/edit")]
    internal sealed class CreateOrEditEventListenerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Identifies the stored listener on edit; URLs built from a type leave it out, so it
        /// reaches the save call as null.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? EventListenerId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type EventListenerType { get; set; }
        public static string BuildUrl(int eventListenerId) => HttpArgumentProvider.BuildUrl<CreateOrEditEventListenerPage>(
            Arg(nameof(EventListenerId), eventListenerId)
        );
        public static string BuildUrl(Type eventListenerType) => HttpArgumentProvider.BuildUrl<CreateOrEditEventListenerPage>(
            Arg(nameof(EventListenerType), eventListenerType)
        );

        protected override void CreateChildControls()
        {
            // A present type means create mode, regardless of whether an id was also supplied.
            this.Title = this.EventListenerType != null ? "Create Event Listener" : "Edit Event Listener";

            EventListenerBase listener;
            var chkActive = new AhCheckboxInput { LabelText = "Event listener is active" };
            var txtEmailAddresses = new AhTextArea { Placeholder = WebUserContext.UserInfo.EmailAddress };
            // Tags lists every application name as a suggestion, and AllowTagCreation false
            // restricts the filter to those names.
            var txtApplications = new TagTextBox { Placeholder = "all applications", Tags = ApplicationCache.GetApplications().Select(a => a.Application_Name), AllowTagCreation = false };
            var groups = DB.ApplicationGroups_GetApplicationGroups();
            var txtApplicationGroups = new TagTextBox { Placeholder = "all application groups", Tags = groups.Select(a => a.ApplicationGroup_Name), AllowTagCreation = false };
            // Stages have no fixed list, so new stage names may be typed freely.
            var txtStages = new TagTextBox { Placeholder = "all stages", AllowTagCreation = true };

            if (this.EventListenerType != null)
            {
                // The type comes from the query string, so it is checked against EventListenerBase
                // before Activator creates it.
                if (!typeof(EventListenerBase).IsAssignableFrom(this.EventListenerType))
                    throw new ArgumentException($"{this.EventListenerType.Name} is not an event listener.", nameof(this.EventListenerType));
                listener = (EventListenerBase)Activator.CreateInstance(this.EventListenerType);
            }
            else
            {
                var data = DB.EventListeners_GetEventListener(this.EventListenerId);
                // First requires at least one row for the id and throws when the query returns
                // none.
                var row = data.EventListeners.First();

                listener = Persistence.DeserializeFromPersistedObjectXml<EventListenerBase>(row.EventListener_Configuration, true);
                chkActive.Checked = row.Active_Indicator;
                // Stored addresses are trimmed and blanks dropped, then shown one per line; a null
                // list shows an empty box.
                if (listener is EmailEventListenerBase email)
                    txtEmailAddresses.Value = string.Join(
                        Environment.NewLine,
                        email.EmailAddresses?.Select(s => s.Trim()).Where(s => !string.IsNullOrWhiteSpace(s)) ?? []
                    );
                // Stored filters hold ids, which are turned back into the names the tag boxes work
                // with; groups are matched against the list loaded above.
                txtApplications.SelectedTags.AddRange(data.EventListenerApplications.Select(a => ApplicationCache.GetApplication(a.Application_Id).Application_Name));
                txtApplicationGroups.SelectedTags.AddRange(data.EventListenerApplicationGroups.Select(g => groups.First(g2 => g2.ApplicationGroup_Id == g.ApplicationGroup_Id).ApplicationGroup_Name));
                txtStages.SelectedTags.AddRange(data.EventListenerStages.Select(s => s.PipelineStage_Name));
            }

            // Only users allowed to configure the product get an editable three-row address box;
            // others keep the text area's defaults.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.Admin_ConfigureBuildMaster))
            {
                txtEmailAddresses.Rows = 3;
                txtEmailAddresses.ReadOnly = false;
            }

            var editor = EventListenerEditor.GetEditor(listener.GetType());
            editor.BindToInstance(listener);

            // A listener type without EventListenerPropertiesAttribute counts as needing
            // configuration rights, because the null result falls back to true.
            if (listener.GetType().GetCustomAttribute<EventListenerPropertiesAttribute>()?.RequiresManageAllPrivileges ?? true)
            {
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.Admin_ConfigureBuildMaster);
            }

            this.MainContent.Add(
                new SimpleHtml.P(listener.GetType().GetCustomAttribute<DescriptionAttribute>().Description),
                new SlimFormField("Applications filter:", txtApplications),
                new SlimFormField("Application groups filter:", txtApplicationGroups),
                new SlimFormField("Pipeline stages filter:", txtStages),
                new SlimFormField("Email addresses:", txtEmailAddresses) { HelpText = "Enter one email per line.", Visible = listener is EmailEventListenerBase },
                editor.EditorControl,
                new SlimFormField("Active:", chkActive),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Save Event Listener",
                        () =>
                        {
                            // Saving builds a new instance of the same type and lets the editor
                            // fill it, rather than changing the deserialized listener.
                            var newListener = (EventListenerBase)Activator.CreateInstance(listener.GetType());
                            editor.WriteToInstance(newListener);
                            if (newListener is EmailEventListenerBase email)
                            {
                                // The pattern splits at each newline and leaves any carriage
                                // return before it on the previous piece. For "a@x\r\nb@y" it
                                // yields "a@x\r" and "b@y", and Trim then removes the "\r".
                                email.EmailAddresses = Regex.Split(txtEmailAddresses.Value, "\\n\\r?")
                                    .Select(s => s.Trim())
                                    .Where(s => !string.IsNullOrWhiteSpace(s))
                                    .ToArray();
                                // When no address remains, the current user's address is stored so
                                // a saved email listener has at least one recipient.
                                if ((email.EmailAddresses?.Length ?? 0) <= 0)
                                    email.EmailAddresses = [WebUserContext.UserInfo.EmailAddress];
                            }

                            // Application and group names are converted back to ids and
                            // comma-joined. Stage names are free text, so they are joined with
                            // "|||" and that same delimiter is passed along for splitting them
                            // again.
                            DB.EventListeners_CreateOrUpdateEventListener(
                                listener.GetType().GetCustomAttribute<DescriptionAttribute>().Description,
                                Persistence.SerializeToPersistedObjectXml(newListener),
                                WebUserContext.UserInfo.Name, chkActive.Checked,
                                string.Join(",", newListener.GetEventTypes()),
                                string.Join(
                                    ",",
                                    txtApplications.SelectedTags.Select(a => ApplicationCache.GetApplication(a).Application_Id)),
                                string.Join(
                                    ",",
                                    txtApplicationGroups.SelectedTags.Select(g => groups.First(g2 => g2.ApplicationGroup_Name == g).ApplicationGroup_Id)),
                               string.Join("|||", txtStages.SelectedTags),
                                "|||",
                                this.EventListenerId);

                            // Closing the modal is the last step, after the row has been written.
                            this.CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Blocks missing and anonymous users; rights for the specific listener type are
            // checked later while the controls are built.
            if (WebUserContext.UserInfo == null || WebUserContext.UserInfo == UserDirectory.AnonymousUser)
            {
                throw new SecurityException("You must be logged in to view this page.");
            }
        }
    }
}
