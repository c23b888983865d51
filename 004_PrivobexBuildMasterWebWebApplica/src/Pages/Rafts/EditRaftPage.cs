/*
 * Builds a modal form that creates a raft or edits an existing one. With a valid RaftId, the
 * stored row is loaded and its repository object rebuilt, which also sets RaftType; otherwise
 * RaftType from the query string picks the repository class to create. A type-specific editor is
 * bound to that object. Save writes the editor's values into a fresh instance and stores the name,
 * environment and serialized configuration in one create-or-update call. The loaded repository
 * object is disposed once the controls are built.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Rafts;

[CanonicalUrl("/administration/rafts/edit")]
[PageTitle("Create or Edit Raft")]
[ModalPage]
[SecuredTaskRequired(BuildMasterSecuredTask.Rafts_ManageRafts)]
internal sealed class EditRaftPage : BuildMasterSimplePage
{
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }

    [Privobex.Web.HttpArgs.QualifiedTypeQueryStringArgumentAttribute(IsOptional = true)]
    public Type? RaftType { get; set; }

    /// <summary>
    /// Two URL forms: by id for editing an existing raft, and by repository type for creating a new
    /// one.
    /// </summary>
    public static string BuildUrl(RaftId raftId)
    {
        return HttpArgumentProvider.BuildUrl<EditRaftPage>(
            Arg(nameof(RaftId), raftId)
        );
    }
    public static string BuildUrl(Type raftType)
    {
        return HttpArgumentProvider.BuildUrl<EditRaftPage>(
            Arg(nameof(RaftType), raftType)
        );
    }

    protected override void CreateChildControls()
    {
        Privobex.BuildMaster.Data.Tables.Rafts? raft = null;

        RaftRepository2? ri = null;

        try
        {
            if (this.RaftId.Valid)
            {
                raft = Data.DB.Rafts_GetRaft(this.RaftId);
                // A row with no stored configuration is a database raft and is rebuilt from its
                // id; otherwise the repository is deserialized from its persisted XML. Save
                // mirrors this by storing a null configuration for database rafts.
                ri = (raft.Raft_Configuration is null) 
                    ? new DatabaseRaftRepository2(this.RaftId.Id) 
                    : Persistence.DeserializeFromPersistedObjectXml<RaftRepository2>(raft.Raft_Configuration, true);
                // The loaded object's actual type overrides any RaftType from the query string, so
                // the editor matches the stored raft.
                this.RaftType = ri.GetType();
            }

            if (this.RaftType == null)
                throw new InvalidOperationException("RaftType not specified.");

            if (ri != null)
                this.Title = "Edit " + ri.RaftName + " Raft";

            // The pattern allows 1 to 50 characters starting with a letter, so "my-raft" passes
            // and "1raft" fails. Server validation rejects a name already used by another raft,
            // compared case-insensitively and skipping this raft's own row, and otherwise applies
            // the common raft-name rules.
            var txtName = new AhTextInput
            {
                Required = true, 
                Value = raft?.Raft_Name,
                Pattern = "[A-Za-z][-_A-Za-z0-9]{0,49}",
                ServerValidate = (val) => Data.DB.Rafts_GetRafts().Any(r => string.Equals(r.Raft_Name, val, StringComparison.OrdinalIgnoreCase) && r.Raft_Id != this.RaftId) ? new Privobex.Web.ValidationResults(false, "Another raft with that name exists.") : CommonNameValidator.Raft(val)
            };
            // The first option has no value and stands for no environment restriction; an
            // environment is preselected when its id matches the loaded raft's.
            var lstEnvironments = new SelectList(
                new[] { new SelectListItem("not environment restricted") }.Concat(
                    from e in Data.DB.Environments_GetEnvironments()
                    select new SelectListItem(e.Environment_Name, e.Environment_Id.ToString(), e.Environment_Id == raft?.Environment_Id)
                )
            );
            var editor = RaftRepository2Editor.GetEditor(this.RaftType, raft?.Environment_Id);
            // When creating a raft, the editor is bound to a new default instance of RaftType.
            editor.BindToInstance(ri ?? Activator.CreateInstance(this.RaftType));

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // ri is disposed when this method returns, so Save creates a new instance of
                    // RaftType and fills it from the editor instead of reusing the loaded one.
                    using (var riw = (RaftRepository2)Activator.CreateInstance(this.RaftType)!)
                    {
                        editor.WriteToInstance(riw);
                        int? raftId = this.RaftId;
                        Data.DB.Rafts_CreateOrUpdateRaft(
                            txtName.Value,
                            AH.ParseInt(lstEnvironments.SelectedValue),
                            (riw is DatabaseRaftRepository2) ? null : Persistence.SerializeToPersistedObjectXml(riw),
                            raftId
                        );
                    }
                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add(
                new InfoBox("This is the ", new B("Default"), " raft. You can rename it, but doing so will mean that you have to ", "explicitly refer to plans and assets by the raft name (e.g. ", new Element("code", "raft-name::my-asset"), " instead of ", new Element("code", "my-asset"), ").")
                {
                    BoxType = InfoBoxType.Warning,
                    Visible = RaftRepository2.DefaultName.Equals(raft?.Raft_Name, StringComparison.OrdinalIgnoreCase)
                },
                new SlimFormField("Name:", txtName),
                editor.EditorControl,
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
        finally
        {
            // Any exception from disposing the repository is swallowed, so it cannot replace an
            // exception thrown while building the page.
            try
            {
                ri?.Dispose();
            }
            catch
            {
            }
        }
    }
}
