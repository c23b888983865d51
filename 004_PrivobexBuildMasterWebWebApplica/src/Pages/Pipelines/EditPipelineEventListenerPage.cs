/*
 * Hosts a modal page for adding or editing one event listener on the working pipeline, plus a
 * nested CreateNew page that walks the user through choosing an event and then a listener type.
 * CreateNew first lists events, each linking back to itself with Event set; it then lists listener
 * types, each linking to the edit page with Event, Type and Stage. The edit page either builds a
 * new listener from those arguments or loads the one at Index, and lays out shared fields (stages,
 * server) above a type-specific form. The private Editor class picks that form at runtime by the
 * listener's concrete type and returns a writer that copies form values back when Save is pressed.
 */
using System.ComponentModel;
using System.Reflection;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Pipelines.Events;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Users;
using Privobex.Extensibility.IssueTrackers;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines;

/// <summary>
/// Two modes share this page: with Index it edits an existing listener in place, and without Index
/// it needs both Event and Type to build a new one; all four query arguments are optional so either
/// mode can be linked.
/// </summary>
[ModalPage]
[CanonicalUrl("/pipelines/event-listener/edit")]
[SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
internal sealed class EditPipelineEventListenerPage : PipelineEditorPage
{
    [QueryStringArgument(IsOptional = true)]
    public PipelineEvent? Event { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public string? Stage { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? Index { get; set; }

    /// <summary>
    /// With no index this returns the CreateNew URL instead, so callers start a new listener at the
    /// event picker; for example, index 2 yields an edit URL carrying PipelineId and Index=2, while
    /// a null index with stage "Prod" yields a CreateNew URL with that stage.
    /// </summary>
    public static string BuildUrl(RaftItemId pipelineId, int? index = null, string? stage = null)
    {
        return index == null
            ? CreateNew.BuildUrl(pipelineId, stage)
            : Arg("PipelineId", pipelineId).WithArg("Index", index)
            .BuildUrl<EditPipelineEventListenerPage>();
    }
    /// <summary>
    /// Used by CreateNew's type list to hand the chosen event, listener type and stage to the
    /// create mode of this page.
    /// </summary>
    private static string BuildUrl(RaftItemId pipelineId, PipelineEvent? @event, Type? type, string? stage)
    {
        return Arg("PipelineId", pipelineId).WithArg("Event", @event).WithArg("Type", type).WithArg("Stage", stage)
            .BuildUrl<EditPipelineEventListenerPage>();
    }

    protected override void CreateChildControls()
    {
        // Without a working pipeline there is nothing to attach to or edit, so the modal closes
        // and asks its parent to refresh.
        if (WorkingPipeline == null)
        {
            this.CloseModalWindow(refreshParent: true);
            return;
        }

        PipelineEventListener instance;
        if (Index == null)
        {
            // Create mode cannot proceed without both the listener type to instantiate and the
            // event it listens for.
            if (Type == null || Event == null)
                throw new ArgumentException(nameof(Index));

            // Activator.CreateInstance needs a public parameterless constructor on Type, and the
            // cast fails if Type is not a PipelineEventListener.
            instance = (PipelineEventListener)Activator.CreateInstance(Type)!;
            instance.Event = Event.Value;
            Title = "Create Event Listener";
        }
        else
        {
            // An index at or past the end of the list (for example Index 3 with three listeners)
            // means the listener is gone, so the modal closes instead of throwing.
            if (WorkingPipeline.EventListeners.Count <= Index)
            {
                this.CloseModalWindow(refreshParent: true);
                return;
            }

            instance = WorkingPipeline.EventListeners[Index.Value];
            // Type and Event are filled from the loaded listener so the rest of the method treats
            // both modes alike.
            Type = instance.GetType();
            Event = instance.Event;
            Title = "Edit Event Listener";
        }

        // The application id is passed so editors that look up modules or issue trackers can
        // search the pipeline's own application.
        var editor = Editor.Create(instance, PipelineId.ApplicationId);

        // Offers every stage name of the pipeline as a tag, starts from the listener's saved
        // stages (an empty list when none are stored), and allows tags beyond the pipeline's stage
        // names.
        var ddlPipelineStageNames = new TagTextBox2(
            from s in WorkingPipeline.Stages select s.Name,
            instance.PipelineStageNames ?? [])
        {
            AllowTagCreation = true,
            Placeholder = "run in all stages"
        };
        // A stage passed from the caller is preselected, so opening this page from a stage scopes
        // the new listener to that stage.
        if (Stage != null)
            ddlPipelineStageNames.SelectedTags.Add(Stage);

        var txtServerName = new AhTextInput
        {
            Placeholder = "this server (i.e. localhost)",
            Value = instance.RunOnServer
        };

        var btnSubmit = new PostBackButtonLink(
            "Save",
            () =>
            {
                // The lambda writes back onto the same instance that seeded the controls; shared
                // properties are set first, then the editor's writer sets the type-specific ones.
                instance.RunOnServer = AH.NullIf(txtServerName.Value, string.Empty);
                // No selected tags leaves an empty list, which the placeholder presents as running
                // in all stages.
                instance.PipelineStageNames = ddlPipelineStageNames.SelectedTags.ToList();
                editor.WriteToInstance(instance);

                // A new listener is appended; an edited one is stored back at its original slot,
                // keeping the order of the list.
                if (Index == null)
                    WorkingPipeline.EventListeners.Add(instance);
                else
                    WorkingPipeline.EventListeners[Index.Value] = instance;

                SaveWorkingPipelineAndClose();
            });

        // The stage field is shown only for the three per-stage events, and the server field only
        // when the listener is, or derives from, RunStatementEventListener.
        MainContent.Add(
            new SlimFormField("Event:", Describe(instance.Event)),
            new SlimFormField("Action:", Describe(instance.GetType())),

            new SlimFormField("Stage:", ddlPipelineStageNames)
            {
                Visible = instance.Event is PipelineEvent.BeforeStageDeploy or PipelineEvent.StageDeploySuccess or PipelineEvent.StageDeployFailure
            },
            editor.EditorControl,
            new SlimFormField("Run on server:", txtServerName)
            {
                Category = "Advanced",
                Visible = instance is RunStatementEventListener
            },
            new ActionButtonContainer(btnSubmit, new CloseModalButtonLink())
        );
    }

    /// <summary>
    /// Falls back to the type's own name when it carries no DisplayNameAttribute.
    /// </summary>
    private static string Describe(Type type) => type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? type.Name;
    /// <summary>
    /// Any event not listed here is shown as "None".
    /// </summary>
    private static string Describe(PipelineEvent @event) => @event switch
    {
        PipelineEvent.BeforeStageDeploy => "Before Stage Deployment",
        PipelineEvent.StageDeploySuccess => "Stage Deployment Successful",
        PipelineEvent.StageDeployFailure => "Stage Deployment Failed",
        PipelineEvent.PipelineRejected => "Build Rejected from Pipeline",
        PipelineEvent.PipelineComplete => "Build Completed Pipeline",
        _ => "None",
    };

    /// <summary>
    /// Stepwise picker: without Event it offers events, and with Event it offers listener types
    /// whose links carry Event, Type and Stage into the edit page's create mode.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/pipelines/event-listener/new")]
    [PageTitle("Create Pipeline Event Listener")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Pipelines_ManagePipeline)]
    public sealed class CreateNew : PipelineEditorPage
    {
        [QueryStringArgument(IsOptional = true)]
        public PipelineEvent? Event { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? Stage { get; set; }

        /// <summary>
        /// The public entry omits the event so the user lands on the event picker first.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string? stage = null) => BuildUrl(pipelineId, null, stage);
        private static string BuildUrl(RaftItemId pipelineId, PipelineEvent? @event, string? stage = null)
        {
            return Arg("PipelineId", pipelineId).WithArg("Event", @event).WithArg("Stage", stage)
                .BuildUrl<EditPipelineEventListenerPage.CreateNew>();
        }

        protected override void CreateChildControls()
        {
            // The first step shows the three stage events on the left and the two pipeline-wide
            // events on the right.
            if (!Event.HasValue)
            {
                this.Title = "Create Pre/Post Deployment Step";
                this.MainContent.Add(
                    new TwoColumnContainer(
                        new PickList2([
                            fnc(PipelineEvent.BeforeStageDeploy, "Immediately before running deployment scripts on a stage. This is commonly used for setting variables."),
                            fnc(PipelineEvent.StageDeployFailure, "When there are errors deploying to a stage. This is commonly used for notifications."),
                            fnc(PipelineEvent.StageDeploySuccess, "When there was a successful deployment to a stage. This is common for notifications."),
                        ]),
                        new PickList2([
                            fnc(PipelineEvent.PipelineRejected, "A rejected build will not complete the pipeline; this event is commonly used for tearing-down temporary environments/resources."),
                            fnc(PipelineEvent.PipelineComplete,"After a build has successfully been deployed to the final stage of the pipeline. This is commonly used to set statuses and create new releases."),
                        ])
                        {
                            Visible = string.IsNullOrWhiteSpace(Stage) // only show these options for entire pipeline, not for stages
                        }
                    )
                );
            }
            else
            {
                // Second step: lists every non-abstract subclass of PipelineEventListener in the
                // same assembly that has no UndisclosedAttribute and passes isList, labelled by
                // DisplayName or type name with the optional Description.
                this.MainContent.Add(InfoBox.Info($"Select the action to perform on {Describe(Event.Value)}. Next, you'll select the options."));
                this.MainContent.Add(
                    new PickList2(
                        from typ in typeof(PipelineEventListener).Assembly.GetTypes()
                        where typ.IsSubclassOf(typeof(PipelineEventListener)) && !typ.IsAbstract && typ.GetCustomAttribute<UndisclosedAttribute>() == null
                        where this.isList(typ)
                        let nam = typ.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? typ.Name
                        let desc = typ.GetCustomAttribute<DescriptionAttribute>()?.Description
                        select new PickListItem2(
                            EditPipelineEventListenerPage.BuildUrl(PipelineId, Event, typ, Stage),
                            nam,
                            desc
                        )
                    )
                );
            }

            // Both steps end with a close button so the modal can be left without choosing.
            this.MainContent.Add(new ActionButtonContainer(new CloseModalButtonLink()));

            // Builds one event choice with a glyph and heading colour per event; its link reopens
            // CreateNew with that event while keeping the current Stage.
            PickListItem2 fnc(PipelineEvent e, string d)
            {
                var (emoji, color) = e switch
                {
                    PipelineEvent.StageDeploySuccess => ("✔︎", "#28a745"),
                    PipelineEvent.StageDeployFailure => ("⛔︎", "#cb2431"),
                    PipelineEvent.BeforeStageDeploy => ("⏳\uFE0E\uFE0E", "#48729d"),
                    PipelineEvent.PipelineRejected => ("🚫︎", ""),
                    PipelineEvent.PipelineComplete => ("🏁︎", ""),
                    _ => ("?", ""),
                };

                return new PickListItem2(
                    BuildUrl(PipelineId, e, Stage),
                    new H3(new Span(emoji) { Style = "font-family: \"Segoe UI Symbol\";" }, " " + Describe(e)) { Style = $"color:{color};font-weight:normal;" },
                    d
                );
            }
        }
        /// <summary>
        /// Restricts the three release-related listener types to the PipelineComplete event and
        /// allows every other type for any event; for example, with StageDeploySuccess the
        /// CreateReleaseEventListener type is left out of the list.
        /// </summary>
        private bool isList(Type t)
        {
            if (t == typeof(CancelReleasesEventListener))
                return this.Event! == PipelineEvent.PipelineComplete;

            if (t == typeof(CreateReleaseEventListener))
                return this.Event! == PipelineEvent.PipelineComplete;

            if (t == typeof(DeployReleaseEventListener))
                return this.Event! == PipelineEvent.PipelineComplete;

            return true;
        }
    }

    /// <summary>
    /// Pairs the type-specific form with an optional writer that copies its values back; both are
    /// built together so the writer closes over the same controls the form shows.
    /// </summary>
    private sealed class Editor
    {
        private readonly Action<PipelineEventListener>? writer;

        public SimplePageControl EditorControl { get; }

        /// <summary>
        /// With no writer this does nothing, leaving the instance unchanged.
        /// </summary>
        public void WriteToInstance(PipelineEventListener instance) => this.writer?.Invoke(instance);

        private Editor(SimplePageControl editor, Action<PipelineEventListener>? writer)
        {
            this.EditorControl = editor;
            this.writer = writer;
        }

        /// <summary>
        /// Casting to dynamic makes overload resolution happen at runtime on the listener's
        /// concrete type, so the most specific CreateInternal below is chosen; types without their
        /// own overload reach the PipelineEventListener fallback.
        /// </summary>
        public static Editor Create(PipelineEventListener instance, ApplicationId applicationIdInContext) => CreateInternal((dynamic)instance, applicationIdInContext);

        private static Editor CreateInternal(SetVariableEventListener instance, ApplicationId _)
        {
            var txtVariableName = new AhTextInput
            {
                Value = instance.Name,
                Required = true
            };
            var txtVariableValue = new AhTextInput
            {
                Value = instance.Value,
                Required = true
            };
            var chkBuildVariable = new AhCheckboxInput("Create as Build Variable")
            {
                Checked = instance.BuildVariable
            };

            // Name and Value are required; the checkbox sets the BuildVariable option.
            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Name:", txtVariableName),
                    new SlimFormField("Value:", txtVariableValue),
                    new SlimFormField("Options:", chkBuildVariable)
                ),
                writer: cast((SetVariableEventListener vari) =>
                {
                    vari.Name = txtVariableName.Value;
                    vari.Value = txtVariableValue.Value;
                    vari.BuildVariable = chkBuildVariable.Checked;
                })
            );
        }
        private static Editor CreateInternal(SendEmailEventListener instance, ApplicationId _)
        {
            var txtTo = new AhTextInput
            {
                Value = instance.To,
                Required = true
            };
            var txtSubject = new AhTextInput
            {
                Value = instance.Subject,
                Required = true
            };
            var txtBody = new AhTextArea
            {
                Value = instance.Body,
                Rows = 5,
                Required = true
            };
            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("To:", txtTo),
                    new SlimFormField("Subject:", txtSubject),
                    new SlimFormField("Body:", txtBody)
                ),
                writer: cast((SendEmailEventListener send) =>
                {
                    send.To = txtTo.Value;
                    send.Subject = txtSubject.Value;
                    send.Body = txtBody.Value;
                })
            );
        }

        /// <summary>
        /// Shows a code editor in powershell mode that follows the user's dark-mode setting; the
        /// script is read from its Text on save.
        /// </summary>
        private static Editor CreateInternal(PsExecEventListener instance, ApplicationId _)
        {
            var txtPowerShell = new SimpleCodeEditor
            {
                ID = "txtPowerShell",
                Mode = "powershell",
                Width = 400,
                Height = 400,
                ShowLineNumbers = true,
                Text = instance?.PsScript,
                DarkMode = UserConfig.DarkMode
            };

            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Script:", txtPowerShell)
                ),
                writer: cast((PsExecEventListener sexec) =>
                {
                    sexec.PsScript = txtPowerShell.Text;
                })
            );
        }

        /// <summary>
        /// The script text area is required, so saving with an empty script is blocked by the form.
        /// </summary>
        private static Editor CreateInternal(OsExecEventListener instance, ApplicationId _)
        {
            var txtOtterScript = new AhTextArea
            {
                ID = "txtOtterScript",
                Rows = 10,
                Value = instance?.OtterScript,
                Required = true
            };

            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Script:", txtOtterScript)
                ),
                writer: cast((OsExecEventListener osexec) =>
                {
                    osexec.OtterScript = txtOtterScript.Value;
                })
            );
        }

        /// <summary>
        /// Collects modules from the pipeline's application and, for non-global applications, from
        /// the global scope as well; the list feeds both the module option's visibility and the
        /// autocomplete.
        /// </summary>
        private static Editor CreateInternal(CallScriptEventListener instance, ApplicationId modulesAppId)
        {
            var modules = RaftItems.GetItems(modulesAppId, RaftItemType.Module).ToList();
            if (modulesAppId.IsNotGlobal)
                modules.AddRange(RaftItems.GetItems(ApplicationId.Global, RaftItemType.Module));

            // Each script language contributes an option whose value is its call-operation alias,
            // and the module option appears only when at least one module exists; the listener's
            // saved OperationName selects the matching option.
            var ddlScriptType = new Select(
                from l in ExtensionsManager.GetScriptLanguages()
                let alias = Scripting.GetCallOperationAlias(l)
                select new Option($"{l.LanguageName} ({alias})", alias),
                new Option("OtterScript Module", "Invoke-Module") { Visible = modules.Count > 0 }
            )
            {
                SelectedValue = instance.OperationName
            };

            var txtScriptName = new AhTextInput
            {
                Value = instance.ScriptName,
                Required = true
            };
            // Autocomplete suggestions come from getScriptNamesAsync, filtered by the text typed
            // so far.
            txtScriptName.GetAutoCompleteValues = (input, context) => getScriptNamesAsync(input).ToAsyncEnumerable();

            var txtParams = new AhTextArea
            {
                Placeholder = "Arg1=Value1\nArg2=$MyValue2",
                Rows = 3,
                Value = instance.ScriptParams
            };

            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Script Type:", ddlScriptType),
                    new SlimFormField("Script:", txtScriptName),
                    new SlimFormField("Script parameters:", txtParams) { Category = "Advanced", HelpText = (LiteralHtml)"Enter input arguments one per line (separated by =), or use an OtterScript map (e.g. %(MyKey: MyVal))" }
                ),
                writer: cast((CallScriptEventListener call) =>
                {
                    call.OperationName = ddlScriptType.SelectedValue;
                    call.ScriptName = txtScriptName.Value;
                    // Parameters are optional, so a blank text area is allowed here.
                    call.ScriptParams = AH.NullIf(txtParams.Value, string.Empty);
                })
            );

            // Loads script and OtterScript items for the pipeline's application and, when it is
            // not global, the global ones, then adds the modules found earlier; the page is
            // reached through the text box because this local function runs outside the page
            // instance.
            async Task<IEnumerable<string>> getScriptNamesAsync(string? input)
            {
                var pipelineId = ((EditPipelineEventListenerPage)txtScriptName.Page).PipelineId;
                var items = (await RaftItems.GetItemsAsync(pipelineId.ApplicationId, RaftItemType.Script, RaftItemType.OtterScript)).ToList();
                if (pipelineId.ApplicationId.IsNotGlobal)
                    items.AddRange(await RaftItems.GetItemsAsync(ApplicationId.Global, RaftItemType.Script, RaftItemType.OtterScript));

                items.AddRange(modules);

                // Blank input matches every item, otherwise names are matched case-insensitively
                // by substring; because the query is deferred, the selected script type is read as
                // results are enumerated, and returned ids are made relative to the pipeline's
                // application.
                return from item in items
                       where string.IsNullOrWhiteSpace(input) || item.ItemName?.Contains(input, StringComparison.OrdinalIgnoreCase) == true
                       let selectedType = ddlScriptType.SelectedValue
                       let itemType = item.RaftItemId.ItemType
                       let itemOperation = Scripting.GetLanguageInfo(item.RaftItemId) is { } language ? Scripting.GetCallOperationAlias(language) : null
                       where itemType switch
                       {
                           // Items must fit the selected operation: OtterScript items only for
                           // "OSCall", modules only for "Invoke-Module", and script items only
                           // when their language's alias equals the selection; for example, with
                           // "Invoke-Module" selected a script named "deploy" is dropped while a
                           // module "deploy-utils" is kept; other item types never match.
                           RaftItemType.OtterScript => selectedType.Equals("OSCall", StringComparison.OrdinalIgnoreCase),
                           RaftItemType.Module => selectedType.Equals("Invoke-Module", StringComparison.OrdinalIgnoreCase),
                           RaftItemType.Script => selectedType.Equals(itemOperation, StringComparison.OrdinalIgnoreCase),
                           _ => false,
                       }
                       select item.RaftItemId.ToAppRelativeId(pipelineId.ApplicationId);
            }
        }

        private static Editor CreateInternal(DeployReleaseEventListener instance, ApplicationId _)
        {
            // The first option, Deployed, is the default; Rejected is selected only when the
            // listener already rejects.
            var ddlStatus = new Select(
                new Option("Deployed", "deploy"),
                new Option("Rejected", "reject")
            );

            if (instance.Reject)
                ddlStatus.SelectedValue = "reject";

            var txtComments = new AhTextInput
            {
                Placeholder = "Optional",
                Value = instance.Comments,
            };

            // The comments field is shown only while Rejected is selected.
            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Set status:", ddlStatus),
                    new Hideable(
                        new SlimFormField("Reject comments:", txtComments)
                    ) { Hideable.ShowIf(ddlStatus, "reject") }
                ),
                writer: cast((DeployReleaseEventListener vari) =>
                {
                    vari.Reject = ddlStatus.SelectedValue == "reject";
                    // Comments are kept, trimmed, only when rejecting; switching to Deployed
                    // clears any earlier comments.
                    vari.Comments = vari.Reject ? AH.NullIf(txtComments.Value?.Trim(), "") : null;
                })
            );
        }

        private static Editor CreateInternal(GitTagEventListener instance, ApplicationId _)
        {
            var txtTag = new AhTextInput
            {
                Placeholder = "$ReleaseNumber",
                Value = instance.Tag,
            };

            // The tag format is optional, and its placeholder suggests a variable-based format.
            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Tag format:", txtTag)
                ),
                writer: cast((GitTagEventListener tag) =>
                {
                    // The trimmed tag text is stored on the listener.
                    tag.Tag = AH.NullIf(txtTag.Value?.Trim(), "");
                })
            );
        }

        private static Editor CreateInternal(ArchiveProGetReleaseEventListener instance, ApplicationId _)
        {
            // The saved Promote flag chooses the initial option, so a listener with Promote false
            // opens on Archive.
            var ddlAction = new Select(
                new Option("Promote Build (recommended on Post Step on Stage Deployment Successful)", "promote"),
                new Option("Archive Build (recommended on Build Reject)", "archive")
            )
            {
                SelectedValue = instance.Promote ? "promote" : "archive"
            };

            var txtBuildStage = new AhTextInput
            {
                Value = instance.BuildStage,
                Placeholder = "$PipelineStageName"
            };

            // The build stage field is shown only while Promote is selected, though its trimmed
            // value is written in either case.
            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Action:", ddlAction),
                    new Hideable(
                        new SlimFormField("Build Stage:", txtBuildStage)
                    ) { Hideable.ShowIf(ddlAction, "promote") }
                ),
                writer: cast((ArchiveProGetReleaseEventListener tag) =>
                {
                    tag.Promote = ddlAction.SelectedValue == "promote";
                    tag.BuildStage = AH.NullIf(txtBuildStage.Value?.Trim(), "");
                })
            );
        }

        private static Editor CreateInternal(CloseVersionEventListener instance, ApplicationId applicationIdInContext)
        {
            // Only the count of the application's issue-tracker project resources is used: with
            // two or more the field is required and asks the user to pick, while zero or one
            // leaves it optional with the default-tracker placeholder.
            var resources = DB.SecureResources_GetSecureResources(applicationIdInContext).Where(r => r.ResourceType_Code == "I").Where(r => r.Resource is IssueTrackerProject).Select(r => r.SecureResource_Name).ToList();
            var txtResource = new AhTextInput
            {
                Value = instance.ResourceName,
                Placeholder = resources.Count > 1 ? "select issue tracker" : "use default issue tracker",
                Required = resources.Count > 1
            };

            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Issue tracker:", txtResource)
                ),
                writer: cast((CloseVersionEventListener evt) =>
                {
                    evt.ResourceName = txtResource.Value;
                })
            );
        }
        private static Editor CreateInternal(TransitionIssuesEventListener instance, ApplicationId applicationIdInContext)
        {
            // Same issue-tracker count rule as the close-version editor; among the status fields
            // only the target status is required.
            var resources = DB.SecureResources_GetSecureResources(applicationIdInContext).Where(r => r.ResourceType_Code == "I").Where(r => r.Resource is IssueTrackerProject).Select(r => r.SecureResource_Name).ToList();
            var txtResource = new AhTextInput
            {
                Value = instance.ResourceName,
                Placeholder = resources.Count > 1 ? "select issue tracker" : "use default issue tracker",
                Required = resources.Count > 1
            };

            var txtFromStatus = new AhTextInput
            {
                Value = instance.FromStatus,
                Placeholder = "e.g. Awaiting Deployment"
            };
            var txtToStatus = new AhTextInput
            {
                Value = instance.ToStatus,
                Placeholder = "e.g. Awaiting testing",
                Required = true
            };

            var txtComment = new AhTextInput
            {
                Value = instance.Comment,
                Placeholder = "e.g. updated by BuildMaster"
            };
            return new Editor(
                editor: new SimplePageControl(
                    new SlimFormField("Issue tracker:", txtResource),
                    new SlimFormField("From status:", txtFromStatus),
                    new SlimFormField("To status:", txtToStatus),
                    new SlimFormField("Comment:", txtComment)
                ),
                writer: cast((TransitionIssuesEventListener evt) =>
                {
                    // Values are copied exactly as typed, including empty strings for the optional
                    // fields.
                    evt.ResourceName = txtResource.Value;
                    evt.FromStatus = txtFromStatus.Value;
                    evt.ToStatus = txtToStatus.Value;
                    evt.Comment = txtComment.Value;
                })
            );
        }

        /// <summary>
        /// Fallback for listener types without a dedicated form: an empty control and a writer that
        /// changes nothing.
        /// </summary>
        private static Editor CreateInternal(PipelineEventListener _, ApplicationId __) => new(
            new SimplePageControl(),
            i => { });

        /// <summary>
        /// Adapts a typed writer to the base listener type by casting at call time; a listener of
        /// another type would raise an InvalidCastException, which cannot happen because each
        /// writer is paired with the overload chosen for that type.
        /// </summary>
        private static Action<PipelineEventListener> cast<TEventListener>(Action<TEventListener> del) where TEventListener : PipelineEventListener
            => el => del((TEventListener)el);
    }
}
