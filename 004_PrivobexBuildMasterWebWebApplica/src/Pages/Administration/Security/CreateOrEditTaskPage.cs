/*
 * Renders a modal admin page that creates or edits a security role, shown to users as a "task",
 * with a name, a description and a set of checked task attributes. When RoleId is set, the role's
 * name, description and current task ids are loaded to prefill the controls. The nested
 * GroupedTaskCheckBoxList builds one checkbox per known task, grouped under headings. Control IDs
 * and the built-in task names are passed to the client script's CreateOrEditTaskPage.Init. On a
 * valid postback, the save button writes the role, invalidates the user context cache and closes
 * the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using ButtonLinks = Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
    [PageTitle("Create Custom Task")]
    [ModalPage(MinimumWidth = 850, MinimumHeight = 600)]
    [CanonicalUrl("/administration/security/privileges/roles/edit")]
    internal sealed class CreateOrEditTaskPage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public int? RoleId { get; set; }

        /// <summary>
        /// A null roleId gives create mode, because CreateChildControls treats a null RoleId as a
        /// new task.
        /// </summary>
        public static string BuildUrl(int? roleId = null) => HttpArgumentProvider.BuildUrl<CreateOrEditTaskPage>(Arg(nameof(RoleId), roleId));

        protected override void CreateChildControls()
        {
            // IsIdRequired makes sure the input has an ID, which is then passed to the client
            // script in the JSON below.
            var txtRoleName = new AhTextInput()
            {
                Required = true,
                MaxLength = 50,
                IsIdRequired = true
            };
            var txtRoleDesc = new AhTextArea();
            // The list queries every task in its constructor, so the checkboxes already exist when
            // SelectTasks runs below.
            var ctlTasks = new GroupedTaskCheckBoxList();

            if (this.RoleId != null)
            {
                // Single throws unless exactly one role comes back for the id.
                var role = DB.Security_GetRoles(RoleId).Single();
                txtRoleName.Value = role.Role_Name;
                txtRoleDesc.Value = role.Role_Description;

                ctlTasks.SelectTasks(
                    from t in DB.Security_GetRoleTasks(this.RoleId)
                    select t.Task_Id
                );
            }

            // In edit mode the title uses the loaded name, so a role named "Deploy" gives "Edit
            // Deploy Task".
            this.Title = this.RoleId != null ? "Edit " + txtRoleName.Value + " Task" : "Create New Task";

            // These names are only handed to the client script; the server code does nothing else
            // with them.
            var builtIns = new[] { "Administer", "Coordinate Releases", "Manage Application", "View Application", "Deploy to Environment" };
            // IsIdRequired here and on the three FYI boxes below makes sure each box has an ID to
            // include in the Init JSON.
            var ctlBuiltInInfobox = new InfoBox(InfoBoxType.Information, new B(), " is a built-in task. You can modify it, but note that future updates may change your ",
                "description or add additional attributes as features are added; so, as always, make sure to read the ",
                "upgrade notes before upgrading.")
            {
                IsIdRequired = true
            };
            var ctlNotAppScopable = new InfoBox(InfoBoxType.Information, "FYI: this task cannot be applied to a specific application because one of the checked attributes is not applicable at the application level.")
            {
                IsIdRequired = true
            };
            var ctlNotEnvScopable = new InfoBox(InfoBoxType.Information, "FYI: this task cannot be applied to a specific environment because one of the checked attributes is not applicable at the environment level.")
            {
                IsIdRequired = true
            };
            var ctlNotFeedScopable = new InfoBox(InfoBoxType.Information, "FYI: this task cannot be applied to a specific feed because one of the checked attributes is not applicable at the feed level.")
            {
                IsIdRequired = true
            };

            // Writes "CreateOrEditTaskPage.Init({...});" into a jQuery document-ready handler,
            // with the IDs and names serialized as JSON.
            this.HeadContent.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    w.Write("CreateOrEditTaskPage.Init(");
                    JavaScript.WriteJson(
                        w,
                        new
                        {
                            RoleNameId = txtRoleName.ID,
                            InfoBoxId = ctlBuiltInInfobox.ID,
                            BuiltIns = builtIns,
                            NotAppScopableId = ctlNotAppScopable.ID,
                            NotEnvScopableId = ctlNotEnvScopable.ID,
                            NotFeedScopableId = ctlNotFeedScopable.ID,
                        }
                    );
                    w.Write(");");
                })
            );

            this.MainContent.Add(
                ctlBuiltInInfobox,
                new SlimFormField("Name:", txtRoleName),
                new SlimFormField("Description:", txtRoleDesc),
                ctlTasks,
                ctlNotFeedScopable,
                ctlNotEnvScopable,
                ctlNotAppScopable,
                new ActionButtonContainer(
                    new ButtonLinks.PostBackButtonLink(
                        this.RoleId != null ? "Save Task" : "Create Task",
                        () =>
                        {
                            // If validation fails, such as an empty name or one over 50
                            // characters, nothing is saved and the modal stays open.
                            if (!this.IsValid)
                                return;

                            // Passes RoleId, which is null in create mode, together with the
                            // checked task ids as one comma-separated string.
                            DB.Security_CreateOrUpdateRole(
                                this.RoleId,
                                txtRoleName.Value,
                                txtRoleDesc.Value,
                                ctlTasks.SelectedItemsCsv
                            );
                            // Runs only after the database call returns; an invalid form exits
                            // earlier and leaves the cache untouched.
                            UserContext.InvalidateCache();
                            this.CloseModalWindow(true);
                        }
                    ),
                    new ButtonLinks.CloseModalButtonLink()
                )
            );
        }
        protected override void AddSideBySideResources()
        {
            // Both resources are included before the base resources are added.
            this.IncludeClientResource(new StylesheetResource("~/pages/administration/security/createoredittaskpage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("~/pages/administration/security/createoredittaskpage.cs.js"));
            base.AddSideBySideResources();
        }

        /// <summary>
        /// Renders a list of checkboxes divided into headings by functional grouping.
        /// </summary>
        private sealed class GroupedTaskCheckBoxList : Div
        {
            /// <summary>
            /// Pairs a task row with a display heading and name built from its
            /// BuildMasterSecuredTask enum name.
            /// </summary>
            private struct TaskInfo
            {
                private Tasks task;
                public string Heading;
                public string Name;

                public TaskInfo(Tasks task, string taskName)
                {
                    this.task = task;
                    // The split uses a count of 2, so only the first underscore separates the
                    // parts: "Admin_ManageSecurity" becomes heading "Administration" and name
                    // "Manage Security". The name must contain an underscore for index 1 to exist.
                    var nameParts = taskName.Split(new[] { '_' }, 2);
                    this.Heading = FormatHeading(nameParts[0]);
                    this.Name = FormatPascalCaseWithReplacements(nameParts[1]);
                }

                public int Id => this.task.Task_Id;

                /// <summary>
                /// These three properties exclude each other; a task with neither indicator set
                /// makes all three false.
                /// </summary>
                public bool AppOnlyScopable => 
                    this.task.Application_Scopeable_Indicator && !this.task.Environment_Scopeable_Indicator;

                public bool EnvOnlyScopable =>
                    this.task.Environment_Scopeable_Indicator && !this.task.Application_Scopeable_Indicator;

                public bool AppEnvScopable =>
                    this.task.Application_Scopeable_Indicator && this.task.Environment_Scopeable_Indicator;

                private static string FormatHeading(string value)
                {
                    return FormatPascalCaseWithReplacements(value.Replace("Admin", "Administration"));
                }
                private static string FormatPascalCaseWithReplacements(string value)
                {
                    // The regex puts a space before each capital letter that is not at a word
                    // start, so "ReExecute" becomes "Re Execute" and then "Re-Execute".
                    // "BuildMaster" and "ProGet" are rejoined after the split, and " Or " is
                    // lowercased.
                    return Regex.Replace(value, @"(\B[A-Z])", c => " " + c.Value)
                        .Replace("Re ", "Re-")
                        .Replace("Build Master", "BuildMaster")
                        .Replace("Pro Get", "ProGet")
                        .Replace(" Or ", " or ");
                }
            }

            /// <summary>
            /// Dictionary from the control representing a checked state back to the information about the task.
            /// </summary>
            private Dictionary<AhCheckboxInput, TaskInfo> taskCheckBoxes = new();

            /// <summary>
            /// Joins the ids of checked boxes in dictionary enumeration order, for example "3,7".
            /// It returns an empty string when nothing is checked.
            /// </summary>
            public string SelectedItemsCsv => string.Join(",",
                from p in taskCheckBoxes
                where p.Key.Checked
                select p.Value.Id.ToString()
            );

            public void SelectTasks(IEnumerable<int> taskIds)
            {
                // Ids that match no checkbox are ignored, and boxes that are already checked are
                // never cleared.
                foreach (var taskCheckBox in taskCheckBoxes)
                    foreach (var id in taskIds)
                        if (taskCheckBox.Value.Id == id)
                            taskCheckBox.Key.Checked = true;
            }

            public GroupedTaskCheckBoxList()
            {
                this.Class = "role-task-container BuildMaster";

                // Tasks whose id has no BuildMasterSecuredTask name are dropped. Sorting by the
                // full enum name keeps tasks with the same prefix next to each other.
                var infos = from t in DB.Security_GetTasks()
                            let taskName = Enum.GetName(typeof(BuildMasterSecuredTask), t.Task_Id)?.ToString()
                            where taskName != null
                            orderby taskName
                            select new TaskInfo(t, taskName);

                // currentDiv is null until the first task is seen, and the first task always opens
                // a section because its heading differs from the null currentHeader.
                string currentHeader = null;
                Div currentDiv = null;
                foreach (var info in infos)
                {
                    // A new section with an H2 starts whenever the heading differs from the
                    // previous task's heading.
                    if (currentHeader != info.Heading)
                    {
                        currentDiv = new Div { Class = "task-list" };
                        currentDiv.Controls.Add(new H2(info.Heading));
                        this.Controls.Add(currentDiv);
                    }
                    currentHeader = info.Heading;

                    var ctl = new AhCheckboxInput
                    {
                        LabelText = info.Name
                    };

                    // Because the three conditions exclude each other, each checkbox gets at most
                    // one scope data attribute and label class.
                    if (info.AppOnlyScopable)
                    {
                        ctl.Attributes.Add("data-application-scopable", "true");
                        ctl.LabelAttributes.Add("class", "application-scopable");
                    }
                    if (info.EnvOnlyScopable)
                    {
                        ctl.Attributes.Add("data-environment-scopable", "true");
                        ctl.LabelAttributes.Add("class", "environment-scopable");
                    }
                    if (info.AppEnvScopable)
                    {
                        ctl.Attributes.Add("data-application-environment-scopable", "true");
                        ctl.LabelAttributes.Add("class", "application-environment-scopable");
                    }
                    // Keyed by the checkbox control, so SelectedItemsCsv and SelectTasks can map a
                    // checked state back to a task id.
                    this.taskCheckBoxes.Add(ctl, info);
                    currentDiv.Controls.Add(ctl);
                }
            }
        }
    }
}
