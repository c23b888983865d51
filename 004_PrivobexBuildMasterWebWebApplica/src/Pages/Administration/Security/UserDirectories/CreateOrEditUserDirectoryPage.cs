/*
 * Renders a modal form that creates or edits a stored user directory, either by loading an
 * existing record by id or by starting from a directory type given in the query string. It binds
 * an extension editor to the directory type, collects a unique name and, on Save, writes the
 * editor's values into a directory instance. It then serializes that instance to XML, stores it
 * with the name, clears the web security cache, and redirects to ReturnUrl or closes the modal. It
 * also defines test handlers that run a principal search or a user and group lookup against the
 * unsaved settings and write the results into a hidden results container. The handlers share the
 * captured directory and editor variables that CreateChildControls sets up.
 */
using System.ComponentModel;
using System.Reflection;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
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

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories;

[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ManageSecurity)]
[ModalPage(MinimumWidth = 700, MinimumHeight = 600)]
[PageTitle("Configure User Directory")]
[CanonicalUrl("/administration/security/directories/edit")]
internal sealed class CreateOrEditUserDirectoryPage : BuildMasterSimplePage
{
    /// <summary>
    /// Produces the edit URL, which passes only the id; the directory type is then recovered from
    /// the stored record.
    /// </summary>
    public static string BuildUrl(int id) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("UserDirectoryId", id));
    /// <summary>
    /// Produces the create URL, which passes only the directory type, so UserDirectoryId stays null
    /// and Save inserts a new record.
    /// </summary>
    public static string BuildUrl(Type type) => HttpArgumentProvider.BuildUrl<CreateOrEditUserDirectoryPage>(Arg("Type", type));

    /// <summary>
    /// Needed only when creating; when an id is present it is overwritten with the runtime type of
    /// the deserialized directory.
    /// </summary>
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? Type { get; set; }
    [QueryStringArgument(IsOptional = true)]
    public int? UserDirectoryId { get; set; }
    [QueryStringArgument(IsOptional = true)]

    public string? ReturnUrl { get; set; }

    protected override void CreateChildControls()
    {
        UserDirectory? directory;
        ExtensionEditor editor;
        Privobex.BuildMaster.Data.Tables.UserDirectories? dbDirectory;
        // An id selects edit mode; otherwise Type must be supplied.
        if (this.UserDirectoryId != null)
        {
            dbDirectory = DB.UserDirectories_GetDirectories().FirstOrDefault(u => u.UserDirectory_Id == this.UserDirectoryId);
            try
            {
                // If deserialization throws, an error box and a close button are shown and the
                // method returns before any editor or buttons are built.
                directory = Factory.CreateUserDirectory(dbDirectory);
            }
            catch (Exception ex)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        [
                            new P("There was an error deserializing this user directory. This is likely because its containing extension is not loaded, or it is misconfigured. ", "User directories and the default Admin account can be reset by running: BuildMaster.Service.exe resetadminpassword"),
                            new P("The underlying error was: ", ex.Message)
                        ]
                    ),
                    new ActionButtonContainer(new CloseModalButtonLink())
                );
                this.LogError(ex);
                return;
            }
            // The stored instance decides the type, so the editor matches what was saved even if
            // the URL also carried a Type.
            this.Type = directory.GetType();
            editor = UserDirectoryEditor.GetEditor(this.Type);
            // Loads the saved settings into the editor fields.
            editor.BindToInstance(directory);
        }
        else
        {
            if (this.Type == null)
                throw new ArgumentNullException(nameof(this.UserDirectoryId));

            dbDirectory = null;
            // A null directory is created lazily by the Test and Save handlers with Activator, so
            // the type needs a parameterless constructor.
            directory = null;
            editor = UserDirectoryEditor.GetEditor(this.Type);
        }

        this.Title = "Edit " + this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;

        var txtName = new AhTextInput()
        {
            Value = dbDirectory?.UserDirectory_Name,
            Placeholder = this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = name =>
            {
                // A blank name is checked as the display name, or the type name, because Save
                // stores the placeholder in that case and the placeholder uses the same fallback.
                name = AH.CoalesceString(name, this.Type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? this.Type.Name);
                // Names are compared trimmed and case-insensitively, so an existing " Corp "
                // blocks "corp". Excluding the current id lets an edited directory keep its own
                // name. For a new directory the id is null, so every stored row is compared.
                if (DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Id != this.UserDirectoryId && string.Equals(d.UserDirectory_Name.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase)).Any())
                    return new ValidationResults(false, "Another directory is using that name.");

                return new ValidationResults(true);
            }
        };
        // Stays hidden until a test handler adds output and reveals it.
        var divSearchResults = new Div()
        {
            Visible = false,
            ID = "ctlSearchResultsContainer"
        };

        var txtTestSearch = new AhTextInput()
        {
            Style = "width: 80%",
            Placeholder = "A search string such as \"admi\""
        };
        var testButtonPrincipal = new PostBackButtonLink("Test", async () =>
        {
            var log = new StringBuilder();
            try
            {
                // The directory variable is captured and shared by all three handlers, so
                // whichever runs first creates the instance and later ones in the same request
                // reuse it. The current editor values are written in before each use.
                directory ??= (UserDirectory)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(directory);
                // Collects messages that the directory logs during the search so they can be shown
                // after it.
                directory.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                // Reads the whole asynchronous result stream into a list so it can be counted and
                // listed.
                var results = await directory.FindPrincipalsAsync(txtTestSearch.Value).ToListAsync();
                if (results.Count == 0)
                {
                    divSearchResults.Controls.Add(
                        InfoBox.Warning(
                            new P("No users or groups found for ", new Element("code", txtTestSearch.Value))
                        )
                    );
                }
                else
                {
                    divSearchResults.Controls.Add(
                        InfoBox.Success(
                            new P("The following principals were found for", new Element("code", txtTestSearch.Value), ":"),
                            new Ul(
                                results.Select(r => new Li(
                                    r is IUserDirectoryGroup ? "[G] " : "",
                                    r.Name,
                                    " (" + (r.Name ?? r.DisplayName) + ")"
                                ))
                            )
                        )
                    );
                }
            }
            catch (Exception ex)
            {
                divSearchResults.Controls.Add(InfoBox.Error(new P("Error: " + ex.Message)));
            }
            // Sits outside the try block, so log lines are shown even when the search failed.
            if (log.Length > 0)
                divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });

            divSearchResults.Visible = true;
        });


        var txtTestUser = new AhTextInput()
        {
            Style = "width: 80%",
            Placeholder = "Full user name, such as \"Administrator\""
        };
        var txtTestUserGroup = new AhTextInput()
        {
            Style = "width: 80%",
            Placeholder = "(Optional) Full group name, such as \"Administrators\""
        };

        var testButtonUser = new PostBackButtonLink("Test", async () =>
        {
            var log = new StringBuilder();
            try
            {
                // Same lazy creation and editor write as the search test, so both tests run
                // against the unsaved form values.
                directory = directory ?? (UserDirectory)Activator.CreateInstance(this.Type);
                editor.WriteToInstance(directory);
                directory.MessageLogged += (s, e) => log.AppendLine($"[{e.Level}] {e.Message}");

                var user = await directory.TryGetUserAsync(txtTestUser.Value);
                if (user == null)
                {
                    divSearchResults.Controls.Add(
                        InfoBox.Warning(
                            new P("User ", new Element("code", txtTestUser.Value), " not found.")
                        )
                    );
                    // The membership check is skipped when the user is not found; this early
                    // return also skips the log output, so the container is revealed here.
                    divSearchResults.Visible = true;
                    return;
                }
                else
                {
                    divSearchResults.Controls.Add(
                        InfoBox.Success(
                            new P("User ", new Element("code", txtTestUser.Value), " found: "),
                            new Ul(
                                new Li("Name: ", user.Name ?? ""),
                                new Li("EmailAddress: ", user.EmailAddress ?? ""),
                                new Li("DisplayName: ", user.DisplayName ?? "")
                            )
                        )
                    );

                    // The membership check runs only when a group name was entered and the user
                    // exists.
                    if (!string.IsNullOrEmpty(txtTestUserGroup.Value))
                    {
                        if (user.IsMemberOfGroup(txtTestUserGroup.Value))
                        {
                            divSearchResults.Controls.Add(
                                InfoBox.Success(
                                    new P("Member of ", new Element("code", txtTestUserGroup.Value))
                                )
                            );
                        }
                        else
                        {
                            divSearchResults.Controls.Add(
                                InfoBox.Warning(
                                    new P("Is not member of ", new Element("code", txtTestUserGroup.Value))
                                )
                            );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                divSearchResults.Controls.Add(InfoBox.Error(new P("Error: " + ex.Message)));
            }
            if (log.Length > 0)
                divSearchResults.Controls.Add(new Element("textarea", log.ToString()) { Style = "width:500px; height:50px;" });

            divSearchResults.Visible = true;
        });


        var saveButton = new PostBackButtonLink("Save", () =>
        {
            directory = directory ?? (UserDirectory)Activator.CreateInstance(this.Type);
            editor.WriteToInstance(directory);

            // Whitespace-only input trims to "", which becomes null. The placeholder is then used,
            // for example the type's display name when the name box is left blank.
            var name = AH.NullIf(txtName.Value?.Trim(), "");
            name ??= txtName.Placeholder.Trim();

            // Saves the instance that the editor just populated, not the copy loaded from the
            // database.
            string config = Persistence.SerializeToPersistedObjectXml(directory);
            // A null UserDirectoryId makes this an insert; an id updates that record.
            int id = DB.UserDirectories_CreateOrUpdateDirectory(name, config, null, this.UserDirectoryId).Value;

            // Drops cached security data after the save.
            WebSecurity.ClearCache();


            // A supplied ReturnUrl takes precedence over closing the modal.
            if (this.ReturnUrl != null)
            {
                this.Context.Response.Redirect(this.ReturnUrl);
                return;
            }

            this.CloseModalWindow(true);
        });


        // The "Type" row shows the placeholder text, which is the type's display name or its class
        // name.
        this.MainContent.Add(
            new SlimFormField("Type:", txtName.Placeholder),
            new SlimFormField("Directory name:", txtName),
            editor.EditorControl
        );

        this.MainContent.Add(
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(SelectNewUserDirectoryTypePage.BuildUrl(), "Other Types")
                    {
                        Visible = this.UserDirectoryId == null,
                        Color = ButtonColor.Blue,
                        Solid = true
                    }),
                saveButton,
                new CloseModalButtonLink()
            )
        );
    }
}
