/*
 * Turns IIS deployment settings entered in a form into a fixed sequence of actions, and reads such
 * a sequence back into the form. GetStatements always starts by stopping the app pool and
 * deploying an artifact. It may then add app-pool, site, application or virtual-directory actions
 * and a config-file action, and it always ends by starting the app pool. BindToStatements walks a
 * statement span in that same order, fills the controls, and returns false as soon as a statement
 * is missing or out of place, so the two methods must change together. Site bindings are edited
 * client-side with Knockout and travel as JSON through a hidden input, which ParseSiteBindings
 * reads and BindToStatements writes with Json.NET.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.ExecutionEngine;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using static Privobex.AH;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

// The DisplayName and Description attributes hold the text that identifies this template; they do
// not change how it generates or parses statements.
[DisplayName("Deploy IIS Site")]
[Description("Deploys a build artifact to a server as an IIS web site.")]
#pragma warning disable BPC0401
internal sealed class DeployIISEditor : ScriptTemplateEditor
{
    /// <summary>
    /// Both the app pool name and the deploy path are marked Required because every generated
    /// sequence uses them: the pool is stopped and started, and the artifact is deployed to the
    /// path.
    /// </summary>
    private readonly AhTextInput txtAppPoolName = new AhTextInput() { Required = true };
    private readonly AhTextInput txtDeployToPath = new AhTextInput() { Required = true };
    /// <summary>
    /// The option values "", "site", "app" and "dir" are compared literally in GetStatements, in
    /// the Hideable.ShowIf directives and in BindToStatements, so renaming one means changing all
    /// of those places.
    /// </summary>
    private readonly Select ddlIisOptions = new Select(
        new Option("Don't change IIS configuration", ""),
        new Option("Create/Update Site Settings", "site"),
        new Option("Create/Update Application", "app"),
        new Option("Create/Update Virtual Directory", "dir")
    );
    private readonly AhCheckboxInput chkEnsureAppPool = new AhCheckboxInput("Create/Update Application Pool");
    /// <summary>
    /// The value "bm" selects Deploy-ConfigFile and "xf" selects DotNet::Transform-Config; the
    /// empty value emits neither action.
    /// </summary>
    private readonly Select ddlConfigFile = new Select(
        new Option("None (don't deploy config file)", ""),
        new Option("Deploy BuildMaster Configuration file", "bm"),
        new Option("Use .NET Configuration Transform", "xf")
    );
    private readonly AhCheckboxInput chkTransferAll = new AhCheckboxInput("Transfer all files even if newer files exist");
    private readonly AhTextInput txtArtifactName = new AhTextInput() { Placeholder = "Default" };
    /// <summary>
    /// Starts with no options; InitializeAsync fills it from the application's configuration files,
    /// and bindDdl can add a name that is missing from the list.
    /// </summary>
    private readonly Select ddlBmConfigFile = new Select();
    private readonly AhTextInput txtBmConfigInstance = new() { Placeholder = "$PipelineStageName" };
    private readonly AhTextInput txtBmConfigDeployPath = new AhTextInput() { Placeholder = "root of deployment path" };
    private readonly AhTextInput txtXfConfigFile = new AhTextInput();
    private readonly AhTextInput txtXfTransformFile = new AhTextInput();
    private readonly AhTextInput txtXfTargetFile = new AhTextInput() { Placeholder = "Overwrite base config file" };
    private readonly Select ddlXfConfigFileType = new Select(new Option("Auto"), new Option("XML"), new Option("JSON"));
    /// <summary>
    /// This is a Select2 with option creation turned on, so a user can type a runtime version that
    /// is not listed; that is also why BindToStatements uses the Select2 overload of bindDdl, which
    /// sets the value without adding an option.
    /// </summary>
    private readonly Select2 ddlClrVersion = new Select2(new Option("No Managed Code", ""), new Option(".Net Framework v4.0", "v4.0"), new Option(".Net Framework v2.0", "v2.0"), new Option(".Net Framework v1.1", "v1.1")) { AllowOptionCreation = true };
    private readonly Select ddlEnable32Bit = new Select(new Option("Not set", ""), new Option("True", "True"), new Option("False", "False"));
    private readonly Select ddlManagedPipeline = new Select(new Option("Not set", ""), new Option("Integrated", "Integrated"), new Option("Classic", "Classic"));
    private readonly Select ddlIdentity = new Select(
        new Option("Not set", ""),
        new Option("LocalService", "LocalService"),
        new Option("LocalSystem", "LocalSystem"),
        new Option("NetworkSystem", "NetworkSystem"),
        new Option("ApplicationPoolIdentity", "ApplicationPoolIdentity"),
        new Option("Custom Account", "SpecificUser")
    );
    /// <summary>
    /// The only option has an empty value; GetStatements never reads this control, so the username
    /// and password fields supply the custom identity.
    /// </summary>
    private readonly Select ddlCredentials = new Select(new Option("Enter username/password", ""));
    private readonly AhTextInput txtUsername = new AhTextInput();
    private readonly AhTextInput txtPassword = new AhTextInput();
    private readonly AhTextInput txtSiteName = new AhTextInput();
    
    /// <summary>
    /// Holds the JSON array of site bindings that the client script keeps in sync; the fixed ID is
    /// passed to DeployIISEditor.Init so the script can find it.
    /// </summary>
    private readonly AhHiddenInput hdnBindingConfig = new AhHiddenInput() { ID = "hdn-iis-binding" };
    /// <summary>
    /// Built in the constructor because it combines the bindings table, the add button and the
    /// Knockout template that the client script needs.
    /// </summary>
    private readonly Div divBindingUi;
    
    private readonly AhTextInput txtAppSite = new AhTextInput();
    private readonly AhTextInput txtAppAlias = new AhTextInput();

    private readonly AhTextInput txtVdirSite = new AhTextInput();
    private readonly AhTextInput txtVdirAlias = new AhTextInput();

    /// <summary>
    /// Builds the binding editor markup once per instance; its data-bind names (BindingProtocol,
    /// BindingPort and so on) match the IisSiteBinding properties, so the JSON exchanged through
    /// the hidden input lines up with the server-side class.
    /// </summary>
    public DeployIISEditor()
    {
        // Certificate fields appear only when BindingProtocol is 'https', and the friendly-name or
        // thumbprint field appears depending on SslType, so at most one lookup value is normally
        // entered.
        var bindingEditorTemplate = new Element("script",
            new Div(
                new SlimFormField("Protocol:", IisKoHelpers.DataBind(new Select(new Option("HTTP", "http"), new Option("HTTPS", "https")), "value: BindingProtocol")),
                new SlimFormField("IP Address:", IisKoHelpers.DataBind(new AhTextInput() { Placeholder = "*" }, "value: BindingAddress")),
                new SlimFormField("HostName:", IisKoHelpers.DataBind(new AhTextInput(), "value: BindingHostName")),
                new SlimFormField("Port:", IisKoHelpers.DataBind(new AhTextInput() { Placeholder = "80" }, "value: BindingPort")),
                IisKoHelpers.DataBind(
                    new Div(
                        new SlimFormField("Lookup Certificate By:", IisKoHelpers.DataBind(new Select(new Option("Friendly Name", "friendly"), new Option("Thumbprint", "thumbprint")), "value: SslType")),
                        IisKoHelpers.DataBind(new SlimFormField("Friendly Name:", IisKoHelpers.DataBind(new AhTextInput(), "value: BindingSslCertificateName")), "visible: SslType() == 'friendly'"),
                        IisKoHelpers.DataBind(new SlimFormField("Thumbprint:", IisKoHelpers.DataBind(new AhTextInput(), "value: BindingSslCertificateHash")), "visible: SslType() == 'thumbprint'"),
                        new SlimFormField("Certificate Store Location:", IisKoHelpers.DataBind(new Select(new Option("Not Set", ""), new Option("LocalMachine", "LocalMachine"), new Option("CurrentUser", "CurrentUser")), "value: BindingSslStoreLocation")),
                        new SlimFormField("Certificate Store:", IisKoHelpers.DataBind(new AhTextInput() { Placeholder = "my" }, "value: BindingSslCertificateStore")),
                        new SlimFormField("Options:", IisKoHelpers.DataBind(new AhCheckboxInput("Require SNI (Strong Name Indication)"), "checked: BindingRequireServerNameIndication"))
                    ),
                    "visible: BindingProtocol() == 'https'"
                )
            )
        )
        { ID = "binding-editor-template" };
        // Setting type text/html keeps the browser from running the script element, so its
        // contents can serve as an inert template with the ID binding-editor-template.
        bindingEditorTemplate.Attributes.Add("type", "text/html");

        // The add button calls DeployIISEditor.addBinding on the client; the div ID is later
        // handed to DeployIISEditor.Init together with the hidden input ID.
        this.divBindingUi = new Div(
            getBindingsTable(),
            new FlexActionButtonContainer(IisKoHelpers.DataBind(new Element("button", "Add New Binding"), "click: DeployIISEditor.addBinding")),
            bindingEditorTemplate
        )
        { ID = "div-iis-bindings" };
    }

    public override SimplePageControl CreateDescriptionControl()
    {
        return InfoBox.Info(
            new P("This script template will stop the specified application pool, deploy artifacts, a configuration file, and then start the application pool. You can also configure IIS to create or update an application pool, site, etc. "),
            new P(new I("Note: you can select the server(s) this script uses in your pipeline, or at deploy time."))
        );
    }

    /// <summary>
    /// Builds a creatable Select2 with one empty option.
    /// </summary>
    private static Select2 new_ddl() => new Select2(new Option()) { AllowOptionCreation = true };
    /// <summary>
    /// Builds a creatable Select2 with a blank option plus an option labelled fakeBlank whose value
    /// is the sentinel __ahempty; GetStatements turns that sentinel into null when it arrives as
    /// the Runtime value.
    /// </summary>
    private static Select2 new_ddl(string fakeBlank) => new Select2(new Option("", ""), new Option(fakeBlank, "__ahempty")) { AllowOptionCreation = true };

    public override string DefaultScriptName => "Deploy";

    /// <summary>
    /// The Knockout data-bind attributes in the binding editor and table depend on jQuery, Knockout
    /// and the Knockout mapping plugin, plus the template's own side-by-side script, which provides
    /// DeployIISEditor.Init and the binding handlers.
    /// </summary>
    public override IEnumerable<Privobex.Web.ClientResources.ClientResource> GetClientResources()
    {
        yield return Privobex.Web.ClientResources.PrivobexLibWebCR.jquery;
        yield return Privobex.Web.ClientResources.PrivobexLibWebCR.knockout;
        yield return Privobex.Web.ClientResources.PrivobexLibWebCR.knockout_mapping;
        yield return this.GetSideBySideJavaScriptResource();
    }
    /// <summary>
    /// Loads the current application's configuration files and adds one option per file, using the
    /// file name as both label and value, or the file path when the name is null.
    /// </summary>
    protected override async Task InitializeAsync(EditorContext context)
    {
        var bmConfigs = await DB.ConfigurationFiles_GetConfigurationFilesAsync(applicationId: context.ApplicationId);
        this.ddlBmConfigFile.Items.AddRange(
            from cf in bmConfigs.ConfigurationFiles_Extended
            select new Option(cf.ConfigurationFile_Name ?? cf.FilePath_Text, cf.ConfigurationFile_Name ?? cf.FilePath_Text)
        );
        // Hides the dropdown when the application has no configuration files; CreateEditorControl
        // reads the same item count to decide between the warning box and the instance and path
        // fields.
        this.ddlBmConfigFile.Visible = bmConfigs.ConfigurationFiles_Extended.Count > 0;
    }
    /// <summary>
    /// Arranges the controls into categories; each category tab and each inner Hideable uses the
    /// same ShowIf conditions, so a section appears only for the matching dropdown value or
    /// checkbox state.
    /// </summary>
    public override SimplePageControl CreateEditorControl()
    {
        
        // The hidden binding input comes first and belongs to no category, so its value is posted
        // back whichever section is visible.
        return new SimplePageControl(
          this.hdnBindingConfig,
          this.Category("General", null,
            new SlimFormField("App pool name:", this.txtAppPoolName),
            new SlimFormField("Deploy to path:", this.txtDeployToPath),
            new SlimFormField("IIS Options:",
                ddlIisOptions,
                new Hideable(new Div(chkEnsureAppPool)) { Hideable.ShowIf(this.ddlIisOptions, "site"), Hideable.ShowIf(this.ddlIisOptions, "app") }
            ),
            new SlimFormField("Configuration file:", this.ddlConfigFile)
          ),
          this.Category("Deploy Artifacts Options", null,
            new SlimFormField("Artifact Name:", this.txtArtifactName),
            new SlimFormField("Transfer All Files:", this.chkTransferAll)
            {
                HelpText = new LiteralHtml("By default, files will only be transferred if the last modified date or file size has changed. If set to true, all files will be transferred regardless if they have been modified.<br /><br />This value should generally be unchecked, except when it would take more time to compare the files than simply transferring and overwriting them all (i.e. the artifact contains thousands of small files).")
            }
          ),
          this.Category("Config File Options", [Hideable.ShowIf(this.ddlConfigFile, "bm"), Hideable.ShowIf(this.ddlConfigFile, "xf")],
            new Hideable(
                new Div(
                  new SlimFormField("Config file:", this.ddlBmConfigFile,
                    // if no config files were found, show a message
                    new InfoBox(InfoBoxType.Warning, "A configuration file must be created for this application before this feature can be used. See our ", PrivobexDocsLink.ConfigurationFiles("Configuration Files"), " documentation for more information.")
                    {
                        Visible = this.ddlBmConfigFile.Items.Count <= 0
                    }
                  ),
                  new SlimFormField("Instance name:", this.txtBmConfigInstance)
                    {
                        Visible = this.ddlBmConfigFile.Items.Count > 0
                    },
                  new SlimFormField("Relative path:", this.txtBmConfigDeployPath)
                    {
                        Visible = this.ddlBmConfigFile.Items.Count > 0
                    }
                ) 
            ) { Hideable.ShowIf(this.ddlConfigFile, "bm") },
            new Hideable(new Div(
              new SlimFormField("Base config file:", this.txtXfConfigFile),
              new SlimFormField("Transform config file:", this.txtXfTransformFile),
              new SlimFormField("Config type:", this.ddlXfConfigFileType),
              new SlimFormField("Output target file:", this.txtXfTargetFile)
              {
                HelpText = new LiteralHtml("By default the transformed config file will overwrite the base config file.  You can specify a different path and file name to save the transformed config to.")
              }
            )) { Hideable.ShowIf(this.ddlConfigFile, "xf") }),
            this.Category("App Pool Options", [Hideable.ShowIfChecked(chkEnsureAppPool)],
            new Hideable(new Div(
              new SlimFormField(".NET CLR version:", this.ddlClrVersion),
              new SlimFormField("Enable 32-bit applications:", this.ddlEnable32Bit),
              new SlimFormField("Managed pipeline mode:", this.ddlManagedPipeline),
              new SlimFormField("Identity:", this.ddlIdentity),
              new Hideable(new Div(
                    new SlimFormField("Username:", this.txtUsername),
                    new SlimFormField("Password:", this.txtPassword)
                ))
                { Hideable.ShowIf(this.ddlIdentity, "SpecificUser") }
            )) { Hideable.ShowIfChecked(chkEnsureAppPool) }),
            this.Category("Site Options", [Hideable.ShowIf(this.ddlIisOptions, "site")], 
            new Hideable(new Div(
                new SlimFormField("Site name:", this.txtSiteName),
                new SlimFormField("URL Bindings:", this.divBindingUi,
                    new JavascriptBlock($"DeployIISEditor.Init('{this.divBindingUi.ID}', '{this.hdnBindingConfig.ID}');")
                )
            )) { Hideable.ShowIf(this.ddlIisOptions, "site") }),
            this.Category("Application Options", [Hideable.ShowIf(this.ddlIisOptions, "app")],
            new Hideable(new Div(
                new SlimFormField("Site name:", this.txtAppSite),
                new SlimFormField("Alias:", this.txtAppAlias)
            )) { Hideable.ShowIf(this.ddlIisOptions, "app") }),
            this.Category("Virtual Directory Options", [Hideable.ShowIf(this.ddlIisOptions, "dir")],
            new Hideable(new Div(
                new SlimFormField("Site name:", this.txtVdirSite),
                new SlimFormField("Alias:", this.txtVdirAlias)
            )) { Hideable.ShowIf(this.ddlIisOptions, "dir") })
        );
    }

    /// <summary>
    /// The order of the yields is a contract: BindToStatements expects exactly this order and
    /// rejects anything else.
    /// </summary>
    public override IEnumerable<ActionStatement> GetStatements()
    {
        // The pool is stopped first and started again by the last statement, so files and IIS
        // settings change while it is down.
        yield return Action("IIS::Stop-AppPool",
          ("Name", this.txtAppPoolName.Value)
        );
        // Maps the checkbox to "True", or to null when it is unchecked, because NullIf turns
        // "False" into null; an empty artifact name is passed through as it is.
        yield return Action("Deploy-Artifact",
          ("Name", this.txtArtifactName.Value),
          ("To", this.txtDeployToPath.Value),
          ("TransferAll", AH.NullIf(chkTransferAll.Checked ? "True" : "False", "False"))
        );

        // Only the site and app branches can emit Ensure-AppPool, so checking the app-pool box has
        // no effect with "dir" or with no IIS option selected.
        if (this.ddlIisOptions.SelectedValue == "site")
        {
            if (this.chkEnsureAppPool.Checked)
            {
                // UserName and Password are sent only for the SpecificUser identity; for every
                // other identity they become empty strings, so credentials typed earlier and then
                // hidden are not emitted.
                yield return Action("IIS::Ensure-AppPool",
                  ("Name", this.txtAppPoolName.Value),
                  ("Runtime", AH.NullIf(this.ddlClrVersion.SelectedValue, "__ahempty")),
                  ("Pipeline", this.ddlManagedPipeline.SelectedValue),
                  ("Enable32BitAppOnWin64", this.ddlEnable32Bit?.SelectedValue),
                  ("IdentityType", this.ddlIdentity.SelectedValue),
                  ("UserName", this.ddlIdentity.SelectedValue == "SpecificUser" ? this.txtUsername.Value : string.Empty),
                  ("Password", this.ddlIdentity.SelectedValue == "SpecificUser" ? this.txtPassword.Value : string.Empty)
                );
            }

            // Reads the current bindings from the hidden input's JSON; an empty or blank input
            // yields an empty list.
            var bindings = this.ParseSiteBindings();
            // The first binding is folded into Ensure-Site; when the list is empty, defaultBinding
            // is null and every Binding argument below becomes null through the null-conditional
            // access.
            var defaultBinding = bindings.FirstOrDefault();
            // SSL arguments are nulled only when the protocol is exactly "http"; "https" and a
            // null protocol pass them through, for example a default binding with protocol https,
            // port 443 and thumbprint set emits BindingPort "443" and BindingCertificateHash,
            // while port 0 becomes null through NullIf.
            yield return Action("IIS::Ensure-Site",
              ("Name", this.txtSiteName.Value),
              ("AppPool", txtAppPoolName.Value),
              ("Path", txtDeployToPath.Value),
              ("BindingHostName", defaultBinding?.BindingHostName),
              ("BindingPort", AH.NullIf(defaultBinding?.BindingPort.ToString(), "0")),
              ("BindingProtocol", defaultBinding?.BindingProtocol),
              ("BindingAddress", defaultBinding?.BindingAddress),
              ("BindingCertficiate", defaultBinding?.BindingProtocol == "http" ? null : defaultBinding?.BindingSslCertificateName),
              ("BindingCertificateStoreLocation", defaultBinding?.BindingProtocol == "http" ? null : defaultBinding?.BindingSslStoreLocation),
              ("BindingCertificateHash", defaultBinding?.BindingProtocol == "http" ? null : defaultBinding?.BindingSslCertificateHash),
              ("BindingRequireSNI", defaultBinding?.BindingProtocol == "http" ? null : AH.NullIf(defaultBinding?.BindingRequireServerNameIndication.ToString(), "False")),
              ("BindingCertificateStore", defaultBinding?.BindingProtocol == "http" ? null : defaultBinding?.BindingSslCertificateStore)
            );
            // Each binding after the first becomes its own Ensure-SiteBinding on the same site
            // name, with the same port and SSL rules as the default binding; BindToStatements
            // reads these back into the list in the same order.
            if (bindings.Count > 1)
            {
                foreach (var binding in bindings.Skip(1))
                {
                    yield return Action("IIS::Ensure-SiteBinding",
                      ("Site", this.txtSiteName.Value),
                      ("HostName", binding.BindingHostName),
                      ("Port", AH.NullIf(binding.BindingPort.ToString(), "0")),
                      ("Protocol", binding.BindingProtocol),
                      ("Address", binding.BindingAddress),
                      ("Certficiate", binding.BindingProtocol == "http" ? null : binding.BindingSslCertificateName),
                      ("CertificateStoreLocation", binding.BindingProtocol == "http" ? null : binding.BindingSslStoreLocation),
                      ("CertificateHash", binding.BindingProtocol == "http" ? null : binding.BindingSslCertificateHash),
                      ("RequireSNI", binding.BindingProtocol == "http" ? null : AH.NullIf(binding.BindingRequireServerNameIndication.ToString(), "False")),
                      ("CertificateStore", binding.BindingProtocol == "http" ? null : binding.BindingSslCertificateStore)
                    );
                }
            }
        }
        else if (this.ddlIisOptions.SelectedValue == "app")
        {
            if (this.chkEnsureAppPool.Checked)
            {
                yield return Action("IIS::Ensure-AppPool",
                  ("Name", this.txtAppPoolName.Value),
                  ("Runtime", AH.NullIf(this.ddlClrVersion.SelectedValue, "__ahempty")),
                  ("Pipeline", this.ddlManagedPipeline.SelectedValue),
                  ("Enable32BitAppOnWin64", this.ddlEnable32Bit?.SelectedValue),
                  ("IdentityType", this.ddlIdentity.SelectedValue),
                  ("UserName", this.ddlIdentity.SelectedValue == "SpecificUser" ? this.txtUsername.Value : string.Empty),
                  ("Password", this.ddlIdentity.SelectedValue == "SpecificUser" ? this.txtPassword.Value : string.Empty)
                );
            }

            // The application reuses the shared app pool name and deploy path, so only the alias
            // and site come from this section.
            yield return Action("IIS::Ensure-Application",
                        ("Name", this.txtAppAlias.Value),
                        ("Site", this.txtAppSite.Value),
                        ("AppPool", txtAppPoolName.Value),
                        ("PhysicalPath", txtDeployToPath.Value)
            );
        }
        else if (this.ddlIisOptions.SelectedValue == "dir")
        {
            // A virtual directory gets no app pool argument, and the app-pool checkbox is ignored
            // in this branch.
            yield return Action("IIS::Ensure-VirtualDirectory",
                        ("Name", this.txtVdirAlias.Value),
                        ("Site", this.txtVdirSite.Value),
                        ("PhysicalPath", txtDeployToPath.Value)
            );
        }

        // The transform wins when "xf" is selected; the "bm" branch also requires a selected
        // config file, so choosing "bm" with an empty dropdown emits no config action.
        if (this.ddlConfigFile.SelectedValue == "xf")
        {
            yield return Action("DotNet::Transform-Config",
              ("BaseConfig", this.txtXfConfigFile.Value),
              ("TransformConfig", this.txtXfTransformFile.Value),
              ("ConfigType", AH.NullIf(this.ddlXfConfigFileType.SelectedValue, "Auto")),
              ("Target", this.txtXfTargetFile.Value)
            );
        }
        else if (this.ddlConfigFile.SelectedValue == "bm" && !string.IsNullOrWhiteSpace(this.ddlBmConfigFile.SelectedValue))
        {
            // An empty or null instance falls back to the literal variable text
            // $PipelineStageName; the target path is the deploy path combined with the relative
            // path, where a null relative path is replaced by an empty string.
            yield return Action("Deploy-ConfigFile",
              ("ConfigFileName", this.ddlBmConfigFile.SelectedValue),
              ("Instance", AH.NullIf(this.txtBmConfigInstance.Value, String.Empty) ?? "$PipelineStageName"),
              ("To", IO.PathEx.Combine(this.txtDeployToPath.Value, this.txtBmConfigDeployPath.Value ?? string.Empty))
            );
        }
        // Always emitted last, and BindToStatements requires it to be the only statement left.
        yield return Action("IIS::Start-AppPool",
          ("Name", this.txtAppPoolName.Value)
        );
    }
    /// <summary>
    /// Reads a statement sequence in the exact order GetStatements produces it; Stop-AppPool and
    /// Deploy-Artifact are mandatory, the middle actions are optional, and the sequence must end
    /// with exactly one Start-AppPool.
    /// </summary>
    public override bool BindToStatements(ReadOnlySpan<ActionStatement> statements)
    {
        // An empty span cannot match because the first statement must be Stop-AppPool.
        if (statements.IsEmpty) return false;

        // A Name argument that is absent leaves the app pool field unchanged instead of clearing
        // it.
        if (statements[0].ActionName.FullName == "IIS::Stop-AppPool")
        {
            if (statements[0].Arguments.TryGetValue("Name", out string? name))
                txtAppPoolName.Value = name;

            // Advance moves the span past the consumed statement; a false result means nothing
            // follows, and the method rejects the sequence because Start-AppPool is still
            // required.
            if (!Advance(ref statements))
                return false;
        }
        else
        {
            return false;
        }

        // Missing arguments become empty strings through argVal's default.
        if (statements[0].ActionName.FullName == "Deploy-Artifact")
        {
            txtArtifactName.Value = (argVal(statements[0], "Name", ""));
            txtDeployToPath.Value = (argVal(statements[0], "To", ""));
            // Any casing of "True" checks the box; a missing or null argument leaves it unchecked,
            // which mirrors GetStatements emitting null for an unchecked box.
            chkTransferAll.Checked = argVal(statements[0], "TransferAll", "")?.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase) == true;

            if (!Advance(ref statements))
                return false;
        }
        else
        {
            return false;
        }

        // Its presence alone checks the app-pool box; BindToStatements does not require a
        // following Ensure-Site or Ensure-Application here.
        if (statements[0].ActionName.FullName == "IIS::Ensure-AppPool")
        {
            this.chkEnsureAppPool.Checked = true;

            bindDdl(this.ddlClrVersion, statements[0], "Runtime");
            bindDdl(this.ddlManagedPipeline, statements[0], "Pipeline");
            bindDdl(this.ddlEnable32Bit, statements[0], "Enable32BitAppOnWin64");
            bindDdl(this.ddlIdentity, statements[0], "IdentityType");
            this.txtUsername.Value = argVal(statements[0], "UserName", "");
            this.txtPassword.Value = argVal(statements[0], "Password", "");

            if (!Advance(ref statements))
                return false;
        }

        // Selecting "site" here and "app" or "dir" below means that when several of these actions
        // appear, the last one matched sets the dropdown.
        if (statements[0].ActionName.FullName == "IIS::Ensure-Site")
        {
            this.ddlIisOptions.SelectedValue = "site";

            this.txtSiteName.Value = argVal(statements[0], "Name", "");
            var bindings = new List<IisSiteBinding>();

            // Creates a default binding only when at least one of host name, protocol or port is
            // non-blank, which undoes the all-null arguments GetStatements emits for an empty
            // binding list.
            if (!(string.IsNullOrWhiteSpace(argVal(statements[0], "BindingHostName", "")) && string.IsNullOrWhiteSpace(argVal(statements[0], "BindingProtocol", "")) && string.IsNullOrWhiteSpace(argVal(statements[0], "BindingPort", ""))))
            {
                // When the port is missing, argVal returns "", which the ?? "80" does not replace;
                // the ?? 80 afterwards applies when AH.ParseInt yields null. SNI counts as set
                // only for the exact string "True".
                var ib = new IisSiteBinding()
                {
                    BindingProtocol = argVal(statements[0], "BindingProtocol", ""),
                    BindingAddress = argVal(statements[0], "BindingAddress", ""),
                    BindingHostName = argVal(statements[0], "BindingHostName", ""),
                    BindingPort = AH.ParseInt(argVal(statements[0], "BindingPort", "") ?? "80") ?? 80,
                    BindingSslCertificateName = argVal(statements[0], "BindingCertficiate", ""),
                    BindingSslStoreLocation = argVal(statements[0], "BindingCertificateStoreLocation", ""),
                    BindingSslCertificateHash = argVal(statements[0], "BindingCertificateHash", ""),
                    BindingRequireServerNameIndication = argVal(statements[0], "BindingRequireSNI", "") == bool.TrueString,
                    BindingSslCertificateStore = argVal(statements[0], "BindingCertificateStore", "")
                };
                bindings.Add(ib);
            }
            // Ensure-Site cannot be the last statement, so a false result from Advance rejects the
            // sequence.
            if (!Advance(ref statements))
                return false;
            // Collects consecutive Ensure-SiteBinding statements after the default binding,
            // keeping their order so the first binding stays the default on the next generation.
            while (statements[0].ActionName.FullName == "IIS::Ensure-SiteBinding")
            {
                var ib = new IisSiteBinding()
                {
                    BindingProtocol = argVal(statements[0], "Protocol", ""),
                    BindingAddress = argVal(statements[0], "Address", ""),
                    BindingHostName = argVal(statements[0], "HostName", ""),
                    BindingPort = AH.ParseInt(argVal(statements[0], "Port", "") ?? "80") ?? 80,
                    BindingSslCertificateName = argVal(statements[0], "Certficiate", ""),
                    BindingSslStoreLocation = argVal(statements[0], "CertificateStoreLocation", ""),
                    BindingSslCertificateHash = argVal(statements[0], "CertificateHash", ""),
                    BindingRequireServerNameIndication = argVal(statements[0], "RequireSNI", "") == bool.TrueString,
                    BindingSslCertificateStore = argVal(statements[0], "CertificateStore", "")
                };
                bindings.Add(ib);

                if (!Advance(ref statements))
                    return false;
            }

            // Writes the rebuilt list back as JSON so the client script and ParseSiteBindings see
            // the same bindings.
            this.hdnBindingConfig.Value = JsonConvert.SerializeObject(bindings);
        }

        // Only the alias and site are read back; the AppPool and PhysicalPath arguments are not
        // read here because GetStatements fills them from the shared app pool name and deploy
        // path.
        if (statements[0].ActionName.FullName == "IIS::Ensure-Application")
        {
            this.ddlIisOptions.SelectedValue = "app";

            this.txtAppAlias.Value = argVal(statements[0], "Name", "");
            this.txtAppSite.Value = argVal(statements[0], "Site", "");

            if (!Advance(ref statements))
                return false;
        }

        if (statements[0].ActionName.FullName == "IIS::Ensure-VirtualDirectory")
        {
            this.ddlIisOptions.SelectedValue = "dir";

            this.txtVdirAlias.Value = argVal(statements[0], "Name", "");
            this.txtVdirSite.Value = argVal(statements[0], "Site", "");

            if (!Advance(ref statements))
                return false;
        }

        // Checked before Deploy-ConfigFile, matching the order of GetStatements' branches.
        if (statements[0].ActionName.FullName == "DotNet::Transform-Config")
        {
            this.ddlConfigFile.SelectedValue = "xf";

            this.txtXfConfigFile.Value = argVal(statements[0], "BaseConfig", "");
            this.txtXfTransformFile.Value = argVal(statements[0], "TransformConfig", "");
            // A missing ConfigType binds as "Auto", which GetStatements turns back into null; an
            // unknown type is added as a new option by bindDdl.
            bindDdl(this.ddlXfConfigFileType, statements[0], "ConfigType", "Auto");
            this.txtXfTargetFile.Value = argVal(statements[0], "Target", "");

            if (!Advance(ref statements))
                return false;
        }

        // A config file name not found among the loaded options is added by bindDdl, so the saved
        // choice remains selectable.
        if (statements[0].ActionName.FullName == "Deploy-ConfigFile")
        {
            this.ddlConfigFile.SelectedValue = "bm";

            bindDdl(this.ddlBmConfigFile, statements[0], "ConfigFileName");
            // Turns the default $PipelineStageName back into null so the field shows its
            // placeholder instead of the literal text.
            this.txtBmConfigInstance.Value = AH.NullIf(argVal(statements[0], "Instance", ""), "$PipelineStageName");
            // Recovers the relative path by removing every occurrence of the deploy path text from
            // the target, which undoes the combination done in GetStatements.
            this.txtBmConfigDeployPath.Value = argVal(statements[0], "To", "")?.Replace(this.txtDeployToPath.Value ?? string.Empty, string.Empty);

            if (!Advance(ref statements))
                return false;
        }

        // Anything other than a final, lone Start-AppPool, such as an unknown action in the middle
        // or extra statements after it, rejects the whole sequence.
        if (statements[0].ActionName.FullName != "IIS::Start-AppPool" || statements.Length != 1)
            return false;

        return true;
    }

    /// <summary>
    /// Scaffolds hideable categories (tabs) on a controls collection.
    /// </summary>
    private IEnumerable<SimplePageControl> Category(string category, Hideable.HideableDirective[]? hideables, params SimplePageControl[] controls)
    {
        // The tab-level Hideable is yielded before the controls, so it is created only when
        // directives were given; the iterator is lazy, so none of this runs until the caller
        // enumerates it.
        if (hideables != null && hideables.Length > 0)
        {
            var tabHideable = new Privobex.Web.Controls.Hideable(category);

            // Copies each directive onto the tab Hideable so the whole category shows under the
            // same conditions as its inner content.
            Array.ForEach(hideables, (hideable) => tabHideable.Add(hideable));

            yield return tabHideable;
        }

        // Each control is yielded unchanged; only the Category property of SlimFormField
        // descendants is set.
        foreach(var control in controls)
        {
            if(control is SlimFormField)
            {
                ((SlimFormField)control).Category = category;
            } else
            {
                // The ToList call forces the recursive iterator to run so nested SlimFormFields
                // get their category; without it the lazy call would do nothing, and its results
                // are discarded.
                Category(category, null, control.Controls.OfType<SimplePageControl>().ToArray()).ToList();
            }
            yield return control;
        }
    }

    /// <summary>
    /// The JSON in the hidden input is deserialized into these properties, so they must keep names
    /// Json.NET can match to the client's keys; a port of 0 means no port, and GetStatements turns
    /// it into null.
    /// </summary>
    private class IisSiteBinding
    {
        public string BindingProtocol { get; set; }
        public string BindingAddress { get; set; }
        public string BindingHostName { get; set; }
        public int BindingPort { get; set; }
        public string BindingSslCertificateName { get; set; }
        public string BindingSslStoreLocation { get; set; }
        public string BindingSslCertificateHash { get; set; }
        public bool BindingRequireServerNameIndication { get; set; }
        public string BindingSslCertificateStore { get; set; }
        
    }
    /// <summary>
    /// Returns an empty list for a blank input or a JSON null, so callers can use Count and
    /// FirstOrDefault without null checks.
    /// </summary>
    private List<IisSiteBinding> ParseSiteBindings()
    {
        var json = this.hdnBindingConfig.Value;
        if (String.IsNullOrWhiteSpace(json))
            return new List<IisSiteBinding>();
        
        return JsonConvert.DeserializeObject<List<IisSiteBinding>>(json) ?? new List<IisSiteBinding>();
    }

    /// <summary>
    /// Builds a table whose body repeats one row per item in the Knockout bindings array; clicking
    /// the text opens the editor for that binding, and the delete icon calls removeBinding on the
    /// root model.
    /// </summary>
    private static AhTable getBindingsTable()
    {
        var bindingTable = new AhTable(
            new AhTableRow(
              IisKoHelpers.DataBind(
                new A(
                    new Span() { Class = "icon edit", Style = "float: left;" },
                    IisKoHelpers.DataBind(new Span(), "text: BindingDisplay")
                ),
                "click: function(data, event) { DeployIISEditor.editBinding(data, $root) }"
              ),
              IisKoHelpers.DataBind(
                new Span() { Class = "icon delete", Style = "float: right;" },
                "click: $root.removeBinding"
              )
            )
        );

        

        // The foreach binding is placed on the table body, so each repeated row is bound to one
        // binding object.
        bindingTable.Body.Attributes.Add("data-bind", "foreach: bindings");

        return bindingTable;
    }

    /// <summary>
    /// Select2 allows option creation, so the value is set directly; a missing argument sets an
    /// empty value.
    /// </summary>
    private static void bindDdl(Select2 ddl, ActionStatement s, string argName)
    {
        var val = argVal(s, argName, "");
        ddl.SelectedValue = val;
    }
    /// <summary>
    /// Adds an option whose label and value are the argument when no option matches, so values
    /// outside the list still bind: for example a Pipeline of "Custom" becomes a new "Custom"
    /// option and is selected.
    /// </summary>
    private static void bindDdl(Select ddl, ActionStatement s, string argName, string defaultValue = "")
    {
        var val = argVal(s, argName, defaultValue);
        if (!ddl.Items.Any(o => o.Value == val))
        {
            ddl.Items.Add(new Option(val, val));
        }
        ddl.SelectedValue = val;
    }

    /// <summary>
    /// Returns the argument when the key exists, even if its value is null or empty, and the
    /// default only when the key is absent.
    /// </summary>
    private static string argVal(ActionStatement s, string argName, string defaultValue = "")
    {
        return (s.Arguments.TryGetValue(argName, out string? val) ? val : defaultValue);
    }
}
#pragma warning restore BPC0401
