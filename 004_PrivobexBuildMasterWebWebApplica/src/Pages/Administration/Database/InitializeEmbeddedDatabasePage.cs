/*
 * Renders a modal page that either sets up the embedded PostgreSQL database or reports its state.
 * It picks the view from three checks made in order: whether the supervisor is available, whether
 * the embedded database is configured, and whether a PostgreSQL connection string is stored. When
 * nothing is configured, the Initialize button runs a fixed sequence on postback: initialize,
 * start the engine, create the database, record its connection string, then run change scripts.
 * Output from each process step goes into a hidden text area, which is shown only if a step
 * throws. On success the page redirects to ReturnUrl, or closes the modal when ReturnUrl is empty.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Embedded;
using Privobex.BuildMaster.Web.WebApplication.Onboarding;
using Privobex.Licensing;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Npgsql;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Database;

[ModalPage]
[LicenseNotRequired]
[PageTitle("Initialize Embedded Database")]
[CanonicalUrl("/administration/database/initialize-embedded")]
[SecuredTaskRequired(BuildMasterSecuredTask.Admin_ConfigureBuildMaster)]
internal sealed class InitializeEmbeddedDatabasePage : BuildMasterSimplePage
{
    /// <summary>
    /// Optional place to go after a successful action; the retry links pass it back into BuildUrl
    /// so it survives a reload of this page.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Builds this page's URL with ReturnUrl as an optional query-string argument.
    /// </summary>
    public static string BuildUrl(string? returnUrl = null) => HttpArgumentProvider.BuildUrl<InitializeEmbeddedDatabasePage>(
        Arg(nameof(ReturnUrl), returnUrl)
    );

    protected override Task CreateChildControlsAsync()
    {
        // When RestartMan reports no supervisor, only the restart instructions are shown and no
        // database work is attempted.
        if (!RestartMan.IsSupervisorAvailable)
        {
            this.CreateSupervisorUninclusedControls();
            return Task.CompletedTask;
        }

        return this.CreateEmbeddedDatabaseChildControlsAsync();
    }

    private void CreateSupervisorUninclusedControls()
    {
        // The primary button links back to this same page with the same ReturnUrl, so the checks
        // run again after the services have been restarted.
        this.MainContent.Add(
            new CuteInfoBox(
                "Restart Required: BuildMaster's Windows Services ",
                new SimplePageControl(
                    new P("The start-up configuration for the INEDOBMSVC and INEDOBMWEBSVC services has been changed to enable Postgres, but the services have not been restarted. To do this, log in to the BuildMaster server and run the following commands:"),
                    new Pre("net stop INEDOBMWEBSVC\nnet stop INEDOBMSVC\nnet start INEDOBMSVC\nnet start INEDOBMWEBSVC")
                ),
                "stop.svg"
            )
            {
                BoxType = InfoBoxType.Warning
            },
            new ActionButtonContainer(
                new ButtonLink(BuildUrl(this.ReturnUrl), "Initialize PostgreSQL Database »"),
                new CloseModalButtonLink()
            )
        );
    }

    private async Task CreateEmbeddedDatabaseChildControlsAsync()
    {
        // The error box and text area start hidden and are added before any branch content, so the
        // button handlers below only have to turn on Visible when a step fails.
        var ctlErrorInfoBox = new InfoBox(InfoBoxType.Error, "An error occurred initializing the database. Please contact Privobex Support with the following data.")
        {
            Visible = false
        };
        var txtErrorData = new AhTextArea { Rows = 5, Visible = false };
        this.MainContent.Add(
            ctlErrorInfoBox,
            new Div(txtErrorData)
        );

        // Three exclusive branches follow: no embedded database yet, an embedded database without
        // a stored connection string, or a configured one whose status decides the view.
        if (!EmbeddedDatabaseMan.IsConfigured)
        {

            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Initialize the PostgreSQL Backend",
                    new SimplePageControl("Clicking the Initialize button below will launch the embedded database engine process (PostgreSQL), connect to it, and then create an empty database file. Once complete, you'll be able to migrate data."),
                    imageName: "migrate-sql.svg"
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Initialize PostgreSQL »",
                        async () =>
                        {
                            // Each HttpException thrown in this block is caught below, so a failed
                            // step stops the sequence and shows the collected output instead of an
                            // error page.
                            try
                            {
                                var result = await EmbeddedDatabaseMan.InitializeDatabaseAsync();
                                // Output is appended even when the step succeeds; it is only seen
                                // if a later step throws.
                                Append(result.ProcessOutput);

                                if (!result.Succeeded)
                                    throw new HttpException(500, "Could not initialize database.");

                                // The engine is started only after initialization succeeded,
                                // because creating the database and running scripts need a running
                                // server.
                                var startOutput = await EmbeddedDatabaseMan.StartDatabaseAsync();
                                Append(startOutput);

                                if (startOutput.ExitCode != 0)
                                {
                                    throw new HttpException(500, "Could not start PostgreSQL.");
                                }

                                await EmbeddedDatabaseMan.CreateBuildMasterDatabaseAsync(result.ConnectionString);
                                // Reuses the initialization connection string and replaces only
                                // the database name. For example, a string naming the server's
                                // default database becomes one with the same host and credentials
                                // but Database=buildmaster.
                                var builder = new NpgsqlConnectionStringBuilder(result.ConnectionString)
                                {
                                    Database = "buildmaster"
                                };
                                string connectionString = builder.ToString();
                                // The connection is recorded before the change scripts run, so it
                                // stays recorded even when they exit with a non-zero code.
                                SharedConfig.AddPostgreSqlConnection(connectionString);

                                var output = await EmbeddedDatabaseMan.ExecuteChangeScriptsAsync(connectionString);
                                Append(output);

                                if (output.ExitCode != 0)
                                    throw new HttpException(500, "Could not run change scripts.");

                                // A null or empty ReturnUrl closes the modal instead of
                                // redirecting.
                                if (!string.IsNullOrEmpty(this.ReturnUrl))
                                    this.Context.Response.Redirect(this.ReturnUrl);
                                else
                                    this.CloseModalWindow();

                            }
                            catch (Exception ex)
                            {
                                // Exception text is added after any process output already
                                // appended, so the data shows the steps that ran and then the
                                // failure.
                                txtErrorData.Value += $"{Environment.NewLine}{ex}";
                                ctlErrorInfoBox.Visible = true;
                                txtErrorData.Visible = true;
                            }
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
        else if (string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
        {
            // Reached when an embedded database is configured but SharedConfig holds no PostgreSQL
            // connection string; the page only explains this and offers a retry link back to
            // itself.
            this.MainContent.Add(
                InfoBox.Error(
                    new H2("Unable to Connect (Missing PostgresConnectionString)"),
                    new P("There appears to be an embedded database already configured in BuildMaster's data directory:"),
                    new P(new Element("code", EmbeddedDatabaseMan.DataDirectory)),
                    new P("However, the BuildMaster configuration file is missing the ", new Element("code", "PostgresConnectionString"), " element, which means that BuildMaster cannot connect to this database. This may have happened during a failed migration or because the configuration was edited manually."),
                    new P("If you know what the password for the database is, you can edit the configuration file. Otherwise, you'll need to log-in to the server, delete the contents of this directory, and restart the INEDOBMSVC service.")
                ),
                new ActionButtonContainer(
                    new ButtonLink(BuildUrl(this.ReturnUrl), "Try again »"),
                    new CloseModalButtonLink()
                )
            );
        }
        else
        {
            // Only the Running and Stopped statuses add controls; any other status leaves just the
            // hidden error box.
            switch (await EmbeddedDatabaseMan.GetDatabaseStatusAsync())
            {
                case EmbeddedDatabaseStatus.Running:
                    this.MainContent.Add(
                        InfoBox.Success("Embedded database is online."),
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );
                    break;

                case EmbeddedDatabaseStatus.Stopped:
                    this.MainContent.Add(
                        InfoBox.Warning("Embedded database is stopped."),
                        new ActionButtonContainer(
                            new PostBackButtonLink(
                                "Start Database",
                                async () =>
                                {
                                    try
                                    {
                                        // Only the start step runs here, since the database and
                                        // its connection string already exist; a non-zero exit
                                        // code becomes an exception so the catch can show the
                                        // output.
                                        var startOutput = await EmbeddedDatabaseMan.StartDatabaseAsync();
                                        Append(startOutput);

                                        if (startOutput.ExitCode != 0)
                                        {
                                            throw new HttpException(500, "Could not start PostgreSQL.");
                                        }

                                        if (!string.IsNullOrEmpty(this.ReturnUrl))
                                            this.Context.Response.Redirect(this.ReturnUrl);
                                        else
                                            this.CloseModalWindow();

                                    }
                                    catch (Exception ex)
                                    {
                                        txtErrorData.Value += $"{Environment.NewLine}{ex}";
                                        ctlErrorInfoBox.Visible = true;
                                        txtErrorData.Visible = true;
                                    }
                                }
                            )
                        )
                    );
                    break;
            }
        }

        // Local function that writes into txtErrorData. For exit code 1 with lines "a" and "b", it
        // adds a newline, "Exit code: 1", a newline, then "a", a newline and "b".
        void Append(ProcessOutput output)
        {
            string headers = $"Exit code: {output.ExitCode}{Environment.NewLine}";
            txtErrorData.Value += Environment.NewLine + headers + string.Join(Environment.NewLine, output.Lines.Select(l => l.Text));
        }
    }
}
