/*
 * Modal page for attaching a container image to a build by hand. CreateChildControls loads the
 * build, closes the modal when the user may not manage builds for its application, and returns 404
 * when the build does not exist. It offers only the application's Docker repository connections
 * backed by ProGet; with none it shows an error linking to secure resources, otherwise it builds a
 * form for tag name and image digest. The submit handler looks up the chosen connection again,
 * creates the container record for the build and closes the modal, or shows the exception message
 * inline.
 */
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Data;
using Privobex.Extensions.SecureResources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.WebApplication.Pages.Builds;

[ModalPage, CanonicalUrl("/builds/add-container"), PageTitle("Attach Container")]
internal sealed class AddContainerPage : BuildMasterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// The build id travels as a query string argument and is bound to BuildId below.
    /// </summary>
    public static string BuildUrl(int buildId) => BuildUrlBase<AddContainerPage>(Arg("BuildId", buildId));

    [QueryStringArgument]
    public int BuildId { get; set; }

    protected override void CreateChildControls()
    {
        var build = new BuildModel(buildId: this.BuildId);

        // Runs before the existence check, so a missing build passes a null application id, and a
        // user denied the task gets a closed modal instead of a 404.
        if (!UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ManageBuild, applicationId: build.Build?.Application_Id))
        {
            this.CloseModalWindow();
            return;
        }

        if (build.Build is null)
            throw new HttpException(404, $"Build (id={this.BuildId}) not found.");

        // Filtering to ProGet repositories here is what lets the submit handler cast the
        // repository without a type check.
        var ctlSource = new Privobex.Web.Controls.SimpleHtml.Select(
            from o in DockerRepositoryConnection.GetConnections(build.Build.Application_Id)
            where o.DockerRepository is ProGetDockerRepository
            select new Option(o.Repository, o.ConnectionName)
        );

        // With no usable connection, only the error is shown and no form or submit button is
        // added.
        if (ctlSource.Items.Count == 0)
        {
            this.MainContent.Add(InfoBox.Error("To attach a container to a build, you must first create a container ", new A(ListSecureResourcesPage.BuildUrl(build.Build.Application_Id), "secure resource") { Target = "_top" }, ". See our ", PrivobexDocsLink.ContainerAndPackageSources("Container & Package Sources Documentation"), " to learn more "));
            return;
        }

        var txtTagName = new AhTextInput() { Required = true };
        var txtImageDigest = new AhTextInput() { Required = true };

        // Hidden until a submit fails, then it holds the exception message.
        var ctlError = new InfoBox() { BoxType = InfoBoxType.Error, Visible = false };

        var btnSubmit = new PostBackButtonLink()
        {
            InnerText = "Attach Container",
            ClickAsync = async () =>
            {
                try
                {
                    // The connection is resolved again from the posted selection instead of from
                    // the list built for display.
                    var repository = DockerRepositoryConnection.FromSecureResourceName(build.Build.Application_Id, ctlSource.SelectedValue);
                    var dockerRepo = (ProGetDockerRepository)repository.DockerRepository;

                    // The selected connection name is also passed along with the repository name,
                    // tag, build id and digest.
                    await Containers_CreateContainerAsync(
                        dockerRepo.RepositoryName,
                        ctlSource.SelectedValue,
                        txtTagName.Value,
                        this.BuildId,
                        imageDigest: txtImageDigest.Value
                    );
                    // Reached only when creation succeeds; on failure the modal stays open for
                    // correction.
                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    // The exception's message is appended as a paragraph and the box is made
                    // visible.
                    ctlError.Controls.Add(new P("There was an error attaching the container: " + ex.Message));
                    ctlError.Visible = true;
                }
            }
        };

        // The error box comes first so a failure message appears above the form.
        this.MainContent.Add(
            ctlError,
            InfoBox.Info("Containers should be attached to builds during a deployment execution, but you can manually attach if needed. ", "See our ", PrivobexDocsLink.ContainerAndPackageSources("Container & Package Sources Documentation"), " to learn more "),
            new SlimFormField("Docker Repository:", ctlSource),
            new SlimFormField("Tag name:", txtTagName),
            new SlimFormField("Image digest (SHA):", txtImageDigest),
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(
                    new ButtonLink(SelectArtifactPage.BuildUrl(this.BuildId), "Attach Package/Artifact")
                    {
                        Color = ButtonColor.Blue,
                        Hollow = true
                    }
                ),
                btnSubmit,
               new CloseModalButtonLink()
            )
        );

    }

    /// <summary>
    /// Does nothing; the task check for this page is the one in CreateChildControls.
    /// </summary>
    void IPrivilegesValidator.ValidatePrivileges()
    {
    }

}
