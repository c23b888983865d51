/*
 * Looks up a server by the id in the query string and chooses one modal screen from its scanned
 * operating system and Docker fields. The screen is one of: a not-scanned error, a success notice,
 * a Windows choice between two nested pages, a note for a local agent on a non-Windows server, or
 * Linux install commands. The two nested pages are reached through their BuildUrl links in the
 * Windows pick list and receive the same ServerId, though they render only fixed instructions.
 * Every screen ends with a close button; the two early-return branches add their own, so the
 * shared one at the end serves only the three operating-system branches.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers;

/// <summary>
/// Onboards the user through the Docker installation process.
/// </summary>
[ModalPage(
    MinimumHeight = 500,
    MinimumWidth = 700)]
[CanonicalUrl("/administration/environments/servers/install-docker")]
[SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
internal sealed class InstallDockerPage : BuildMasterSimplePage
{
    /// <summary>
    /// Bound from the query string before CreateChildControls runs; an id with no matching server
    /// ends in the 404 below.
    /// </summary>
    [QueryStringArgument]
    public int ServerId { get; set; }

    /// <summary>
    /// Builds this page's URL with the server id as its only query argument, so BuildUrl(7) yields
    /// a link that binds ServerId to 7.
    /// </summary>
    public static string BuildUrl(int serverId) => HttpArgumentProvider.BuildUrl<InstallDockerPage>(Arg(nameof(ServerId), serverId));

    protected override void CreateChildControls()
    {
        // Fetches server data for the id; only the first row of Servers is used.
        var serverData = BuildMaster.Data.DB.Servers_GetServer(this.ServerId);

        // An empty result becomes an HTTP 404 that names the id, so every later step can assume a
        // server exists.
        var server = serverData.Servers.FirstOrDefault()
            ?? throw new HttpException(404, $"Server (id={this.ServerId}) not found.");

        // Holds the scan results; the branches below read only OperatingSystem, DockerVersion and
        // WslDockerVersion.
        var info = server.ServerInformation;

        // An empty operating system is treated as never scanned. Without scan data neither the
        // Docker check nor the Windows test can be relied on, so only an error and a close button
        // are shown.
        if (string.IsNullOrEmpty(info.OperatingSystem))
        {
            AhControls.Add(
                this.MainContent,
                InfoBox.Error(new P($"{server.Server_Name} has not been scanned.")),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            // Returning here skips the shared close button at the end, which this branch has
            // already added.
            return;
        }

        // A native Docker version or one found inside WSL both count as installed, so a Windows
        // server with only WSL Docker also gets the success screen. This check runs before any
        // operating-system branching, so a server that already has Docker never sees install
        // steps.
        if (!string.IsNullOrEmpty(info.DockerVersion) || !string.IsNullOrEmpty(info.WslDockerVersion))
        {
            AhControls.Add(
                this.MainContent,
                InfoBox.Success(
                    new H2("Docker Successfully Installed!"),
                    new P("BuildMaster can now detect docker on this server, and you'll be able to build and run containers on it.")
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );

            // Returns for the same reason as the not-scanned branch: its own close button is
            // already in place.
            return;
        }

        // Case-insensitive substring match, so "Microsoft Windows Server" and "windows" both
        // count; any other non-empty value falls into the non-Windows branches.
        var isWindows = info.OperatingSystem.Contains("Windows", StringComparison.OrdinalIgnoreCase);
        // Tests the server's stored agent configuration against LocalAgent. Per the page text, a
        // local agent means the server is the one BuildMaster itself runs on, which changes the
        // wording below.
        var isLocalAgent = Persistence.IsExactType<LocalAgent>(server.Agent_Configuration);

        // Windows is tested first, so a local Windows server still gets both install options;
        // isLocalAgent there changes only the title and the reboot paragraph.
        if (isWindows)
        {
            // The reboot warning paragraph is always built but is visible only for a local agent.
            AhControls.Add(
                this.MainContent,
                new CuteInfoBox(
                    isLocalAgent
                        ? "Let's Install Docker on this Server"
                        : "Let's Install Docker on Windows!",
                    new SimplePageControl(
                        new P("BuildMaster is currently running on a Windows server. You can install a Docker engine on the same server, but it will involve rebooting the server at least once before BuildMaster can use it.")
                        {
                            Visible = isLocalAgent
                        },
                        new P("Docker on Windows comes in two flavors, depending on the types of containers you want to work with. In general if you plan to work with Linux-based containers, we recommend using a Linux-based server instead.")
                    ),
                    "install-docker.svg"
                ),
                new PickList2([
                    new PickListItem2(
                        InstallDockerForWindowsPage.BuildUrl(this.ServerId),
                        "Install Docker for Windows",
                        "This will allow you build and run Windows-based containers on this server. However, you won't be able to build or run Linux-based containers."),
                    new PickListItem2(
                        InstallDockerOnWslPage.BuildUrl(this.ServerId),
                        "Install Docker on WSL (Unstable)",
                        "This will allow you to build and run Linux-based containers on this server, but it's more complex  and Microsoft does not support it in production environments.")
                ])
            );
        }
        else if (isLocalAgent)
        {
            // A non-Windows local agent gets no install commands. The text says BuildMaster runs
            // inside a container, so the user is pointed to adding the Docker host as an SSH
            // server instead.
            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Connect to the Container Host!",
                    "BuildMaster is currently running within a Linux-based container on a Docker host. You can connect to this host by navigating to Servers > Add Server, then selecting SSH.",
                    "install-docker.svg"
                )
            );
        }
        else
        {
            // A remote non-Windows server is shown the convenience-script commands. The raw string
            // literal strips the indentation up to its closing quotes, so the pre block renders
            // both commands flush left.
            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Install Docker on Linux!",
                    new SimplePageControl(
                        new P("Installing Docker on Linux is relatively easy, especially if you use ", new A("https://get.docker.com/", "Docker's convenience script") { Target = "_blank" }, ". You simply run this command to automatically install Docker:"),
                        new Element("pre", """
                            curl -fsSL https://get.docker.com -o get-docker.sh
                            sudo sh get-docker.sh
                            """),
                        new P(),
                        new P("Otherwise, just follow Docker's ", new A("https://docs.docker.com/engine/install/", "Official Installation Documentation") { Target = "_blank" }, " for the commands you'll need to run.")
                    ),
                    "install-docker.svg"
                )
            );
        }

        // The shared close button, reached only by the three operating-system branches above.
        this.MainContent.Add(
            new ActionButtonContainer(
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Nested page opened from the first pick-list item. It requires the same secured task as the
    /// outer page, so the link cannot expose it to users without that permission.
    /// </summary>
    [ModalPage]
    [PageTitle("Install Docker for Windows")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    [CanonicalUrl("/administration/environments/servers/install-docker-windows")]
    public sealed class InstallDockerForWindowsPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Carried in the URL from the outer page but not read when this page renders.
        /// </summary>
        [QueryStringArgument]
        public int ServerId { get; set; }

        /// <summary>
        /// Called by the outer page's pick list with its own ServerId.
        /// </summary>
        public static string BuildUrl(int serverId) => HttpArgumentProvider.BuildUrl<InstallDockerForWindowsPage>(Arg(nameof(ServerId), serverId));

        protected override void CreateChildControls()
        {
            // Static content only. In the pre block the trailing backticks are PowerShell line
            // continuations, so the download is a single command followed by running the saved
            // script.
            AhControls.Add(
                this.MainContent,
                new CuteInfoBox(
                    "Let's Install Docker for Windows",
                    new SimplePageControl(
                        new P("To build or run Windows containers on this server, you'll need enable certain Windows features and install a supported container runtime. You can use ", new A("https://raw.githubusercontent.com/microsoft/Windows-Containers/Main/helpful_tools/Install-DockerCE/install-docker-ce.ps1", "Microsoft's quick installation script"), " to install Moby, their recommended solution:"),
                        new Element("pre", """
                            Invoke-WebRequest`
                              -UseBasicParsing`
                              'https://raw.githubusercontent.com' +`
                                '/microsoft/Windows-Containers/Main/helpful_tools' +`
                                '/Install-DockerCE/install-docker-ce.ps1'`
                              -o install-docker-ce.ps1

                            .\install-docker-ce.ps1
                            """),
                        new P(),
                        new P("However, there are other supported runtimes such as Mirantis and Containerd. See ", new A("https://learn.microsoft.com/en-us/virtualization/windowscontainers/quick-start/set-up-environment#windows-server-1", "Microsoft’s documentation") { Target = "_blank" }, " to learn more.")
                    ),
                    "install-docker.svg"
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }

    /// <summary>
    /// Nested page opened from the second pick-list item, which the outer page labels unstable.
    /// </summary>
    [ModalPage]
    [PageTitle("Install Docker on WSL")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Infrastructure_ManageInfrastructure)]
    [CanonicalUrl("/administration/environments/servers/install-docker-wsl")]
    public sealed class InstallDockerOnWslPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Passed along like the Windows page's id and likewise unused in rendering.
        /// </summary>
        [QueryStringArgument]
        public int ServerId { get; set; }

        public static string BuildUrl(int serverId) => HttpArgumentProvider.BuildUrl<InstallDockerOnWslPage>(Arg(nameof(ServerId), serverId));

        protected override void CreateChildControls()
        {
            // Gives guidance text and links only, with no commands, and adds its own close button
            // like the other screens.
            AhControls.Add(
                this.MainContent,
                new CuteInfoBox(
                    "Let's Install Docker on WSL",
                    new SimplePageControl(
                        new P("To build or run Linux containers on this server, you'll need to enable certain Windows features, install WSL2, install Ubuntu, and then finally install Docker. The installation is bit complex and it may not work on your hardware. In addition, Microsoft does not support ", new A("https://learn.microsoft.com/en-us/windows/wsl/about", "Windows Subsystem for Linux"), " for production scenarios."),
                        new P("We plan to write our own tutorial for Installing Docker on WSL, but in the meantime we recommend following the steps in this blog: ", new A("https://www.paulsblog.dev/how-to-install-docker-without-docker-desktop-on-windows/", "How To Install Docker Without Docker Desktop On Windows") { Target = "_blank" }),
                        new P("Note that Docker Compose and Portainer are not required for building or running containers using BuildMaster.")
                    ),
                    "install-docker.svg"
                ),
                new ActionButtonContainer(
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
