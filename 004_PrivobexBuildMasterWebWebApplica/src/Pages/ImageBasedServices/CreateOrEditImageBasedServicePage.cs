/*
 * Builds a modal form for adding or editing an image-based service, looked up by the optional
 * `Name` query argument. When the lookup fails the title switches to the "Add" wording and the
 * inputs start empty. The Save postback sends the entered values to the database call and then
 * closes the modal. Two local functions convert capabilities between the stored comma-separated
 * values and the display tags shown in the tag box.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensions.Credentials;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ImageBasedServices;

[ModalPage]
[CanonicalUrl("/administration/ibs/edit")]
[PageTitle("Edit Image Based Service")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class CreateOrEditImageBasedServicePage : BuildMasterSimplePage
{
    /// <summary>
    /// Optional, so a URL without a name opens the form in add mode.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string Name { get; set; }

    public static string BuildUrl(string defaultName = null)
    {
        return HttpArgumentProvider.BuildUrl<CreateOrEditImageBasedServicePage>(
            Arg(nameof(Name), defaultName)
        );
    }

    protected override void CreateChildControls()
    {
        var ibs = default(BuildMaster.Docker.ImageBasedService);
        // The outcome of the lookup decides the page title; the rest of the method reads `ibs`
        // through `?.` so that it also works in add mode.
        if (!BuildMaster.Docker.ImageBasedService.TryGetImageBasedService(this.Name, out ibs))
        {
            // this will be a new service, so let's update the Title.
            this.Title = "Add Custom Image-based Service";
        }

        var txtName = new AhTextInput
        {
            Value = ibs?.Name,
            MaxLength = 100,
            Required = true,
            ReadOnly = ibs != null && (ibs.OverridesBuiltIn || !ibs.Id.HasValue)
        };

        var txtRepoName = new AhTextInput
        {
            Value = ibs?.RepositoryName,
            MaxLength = 200,
            Required = true
        };

        // Only these four capabilities can be chosen; with tag creation off, the box cannot hold
        // any other value.
        var ttbCaps = new TagTextBox2(new[] { ".NET", "Maven", "PyPI", "NodeJS" }, capabilitySelectedOptions())
        {
            AllowTagCreation = false
        };

        var txtTagFilter = new AhTextInput()
        {
            Value = ibs?.TagFilter,
            MaxLength = 200,
            Placeholder = "e.g. 3.9.*-*-8"
        };

        // "filter" is preselected exactly when a tag filter is stored, and "latest" is preselected
        // otherwise.
        var ddlTag = new Select(
            new Option("most recent version (latest)", "latest", string.IsNullOrEmpty(txtTagFilter.Value)),
            new Option("specify tag filter", "filter", !string.IsNullOrEmpty(txtTagFilter.Value))
        );
       
        var ddlCredentials = new Select(
            new Option("(anonymous)", ""),
            DB.Credentials_GetCredentials()
                .Where(cred => cred.SecureCredentials is UsernamePasswordCredentials || cred.SecureCredentials is ProGetServiceCredentials)
                .Select(cred => new Option(cred.QualifiedName, cred.QualifiedName, cred.QualifiedName == ibs?.CredentialName))
        );

        var ActionsContainer = default(LeftAlignedButtonContainer);

        // A delete link appears only when the loaded service has an `Id`. Its label depends on
        // `OverridesBuiltIn`.
        if (ibs?.Id != null)
        {
            ActionsContainer = new LeftAlignedButtonContainer(
                new ButtonLink(DeleteImageBasedServicePage.BuildUrl(ibs.Name), ibs.OverridesBuiltIn ? "Restore to Default..." : "Delete Custom...") { Color = ButtonColor.Red, Hollow = true }
            );
        }

        this.MainContent.Add(
            new SlimFormField("Name:", txtName),
            new SlimFormField("Repository name:", txtRepoName),
            new SlimFormField("Capabilities:", ttbCaps),
            new SlimFormField("Tag:", new Div(ddlTag), 
                new Hideable(new Div(txtTagFilter)) { Hideable.ShowIf(ddlTag, "filter") }
            )
            {
                HelpText = "Specify a tag name or use the '*' as a wild-card"
            },
            new SlimFormField("Credential name:", ddlCredentials),
            new ActionButtonContainer(
                ActionsContainer,
                new PostBackButtonLink("Save", () =>
                {
                    DB.ImageBasedServices_CreateOrUpdateImageBasedService(
                        name: txtName.Value,
                        capabilities: captilitySelectedValue(),
                        repositoryName: txtRepoName.Value,
                        tagFilter: ddlTag.SelectedValue == "filter" ? txtTagFilter.Value : null,
                        credentialName: ddlCredentials.SelectedValue,
                        id: ibs?.Id
                    );
                    this.CloseModalWindow();
                }),
                new CloseModalButtonLink()
            )
        );

        // Splits the stored list on commas, trims each entry, drops empty ones and removes
        // case-insensitive duplicates before mapping to display names; for example " a, A ,,b"
        // becomes "a","b" before mapping.
        string[] capabilitySelectedOptions() =>
            (ibs?.capabilities ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                .Select(BuildMaster.Docker.ImageBasedService.GetCapabilityDisplay)
                .ToArray();

        // Reads `ttbCaps` when Save is handled. It maps each selected tag back to its stored value
        // and joins them with commas, treating null `SelectedTags` as no selection.
        string captilitySelectedValue() => AH.NullIf(string.Join(',', ttbCaps.SelectedTags?.Select(BuildMaster.Docker.ImageBasedService.GetCapabilityValue) ?? Array.Empty<string>()).Trim(), string.Empty);
    }
}
