/*
 * Builds the connection section of the server form: a control that reads a server's stored agent
 * configuration, tries it as a TCP, SSH and PowerShell agent, and pre-fills the inputs from
 * whichever attempt succeeds. A client-side script shows only the inputs for the chosen server
 * type by toggling the CSS classes "windows", "ssh", "ps" and "non-ps" and the "remote" container.
 * On save, the Agent property reads the same inputs back and builds a new agent object of the
 * selected type, which the enclosing page serializes and stores. The server name input is shared
 * with the page, so an empty hostname falls back to the server name.
 */
using System;
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Local;
using Privobex.BuildMaster.Extensibility.Agents.Ssh;
using Privobex.BuildMaster.Web.WebApplication.Pages.Credentials;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Extensibility.Agents.PowerShell;
using Environment = System.Environment;
using Privobex.Extensions.Credentials;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Infrastructure.Servers
{
    partial class CreateOrEditServerPage
    {
        /// <summary>
        /// All inputs are created and laid out in the constructor, so Agent reflects whatever
        /// values those inputs hold when it is read.
        /// </summary>
        private sealed class FauxAgentEditor : Div
        {
            /// <summary>
            /// Used when the Windows agent port yields no integer, and written by the client script
            /// as that port box's placeholder.
            /// </summary>
            public const int PrivobexDefaultPort = 46336;
            private AhTextInput txtServerName;
            private AhTextInput txtHost;
            private AhTextInput txtPort;
            private AhCheckboxInput chkRequireSsl;
            private AhTextInput txtEncryptionKey;
            private AhTextInput txtSshTempPath;
            private SelectList ddlEncryptionType;
            private SelectList ddlAgentType;
            private SelectList ddlSshCredentials;
            private SelectList ddlPsCredentials;
            private AhTextInput txtWsManUrl;
            private AhTextInput txtPsTempPath;
            private AhTextInput txtInstanceId;

            /// <summary>
            /// For a new server, server is null, so the type dropdown keeps its default and the
            /// fields start from null stored values.
            /// </summary>
            public FauxAgentEditor(Privobex.BuildMaster.Data.Tables.Servers server, AhTextInput txtServerName)
            {
                this.txtServerName = txtServerName;

                // The same configuration text is tried against all three agent types; the
                // selection below checks the TCP result first, then SSH, then PowerShell.
                var tcpAgent = TryGetTcpAgent(server?.Agent_Configuration);
                var ssh = TryGetSshAgent(server?.Agent_Configuration);
                var ps = TryGetPowerShellAgent(server?.Agent_Configuration);
                // The hostname prefers the TCP agent's host, then the SSH agent's host; PowerShell
                // has no hostname here and uses the server name instead.
                this.txtHost = new AhTextInput
                {
                    Value = tcpAgent?.HostName ?? ssh?.AgentHostName,
                    Placeholder = "Copy from server name"
                };
                // When neither agent parsed, the nullable port's ToString yields an empty string,
                // so the box starts blank.
                this.txtPort = new AhTextInput
                {
                    IsIdRequired = true,
                    Value = (tcpAgent?.Port ?? ssh?.Port).ToString(),
                    Type = ValidationType.Number
                };

                this.txtInstanceId = new AhTextInput
                {
                    Value = tcpAgent?.InstanceId
                };

                // These option values are the keys that the client script, the Agent getter and
                // the PowerShell temp path validator all compare against.
                this.ddlAgentType = new SelectList(
                    new SelectListItem("Windows (Agent-based)", "windows"),
                    new SelectListItem("Local Server (i.e. " + Environment.MachineName + ")", "local"),
                    new SelectListItem("Linux/SSH (Agentless)", "ssh"),
                    new SelectListItem("PowerShell (Agentless)", "ps")
                );

                if (server != null)
                {
                    // A stored configuration that matches none of the three agent types is shown
                    // as a local server.
                    if (tcpAgent != null)
                        this.ddlAgentType.SelectedValue = "windows";
                    else if (ssh != null)
                        this.ddlAgentType.SelectedValue = "ssh";
                    else if (ps != null)
                        this.ddlAgentType.SelectedValue = "ps";
                    else
                        this.ddlAgentType.SelectedValue = "local";
                }

                this.txtSshTempPath = new AhTextInput
                {
                    Value = ssh?.AgentTempPath,
                    Placeholder = "/tmp/buildmaster",
                };

                // AES is preselected when a stored key exists and SSL when SslRequired is set;
                // otherwise the list is left on "None".
                this.ddlEncryptionType = new SelectList(
                    new SelectListItem("None", "enc-none"),
                    new SelectListItem("AES", "enc-aes", tcpAgent?.EncryptionKey != null),
                    new SelectListItem("SSL", "enc-ssl", tcpAgent?.SslRequired ?? false)
                );

                // The checkbox only counts when the encryption type is SSL; the Agent getter
                // ignores it otherwise.
                this.chkRequireSsl = new AhCheckboxInput
                {
                    LabelText = "Only connect using SSL",
                    Checked = tcpAgent?.SslRequired ?? false
                };
                // The key is shown formatted from the stored bytes, or from an empty array when
                // there are none. The validator parses it only when AES is selected, so a
                // malformed key passes for other types, and any parse exception becomes a failed
                // validation that carries the exception message.
                this.txtEncryptionKey = new AhTextInput
                {
                    Value = AgentEndpoint.FormatEncryptionKey(tcpAgent?.EncryptionKey ?? new byte[0]),
                    ServerValidate = v =>
                    {
                        try
                        {
                            if (this.ddlEncryptionType.SelectedValue == "enc-aes")
                                AgentEndpoint.ParseEncryptionKey(v);
                        }
                        catch (Exception ex)
                        {
                            return new ValidationResults(false, "Could not parse encryption key. The key must be exactly 32 hexidecimal characters. Error was: " + ex.Message);
                        }
                        return new ValidationResults(true);
                    }
                };
                // The credential list is loaded once and feeds both credential dropdowns.
                var credentials = DB.Credentials_GetCredentials();
                // SSH candidates are credentials whose legacy type name is UsernamePassword or
                // PrivateKey, or whose resolved credential type is one of those two classes. They
                // are sorted by name.
                var sshCreds = credentials
                    .Select(c => new { c, cred = SDK.GetCredentialById(c.Credential_Id) })
                    .Where(a => a.c.LegacyResourceCredentialType_Name == "UsernamePassword" || a.c.LegacyResourceCredentialType_Name == "PrivateKey" || a.cred.InstanceType == typeof(UsernamePasswordCredentials) || a.cred.InstanceType == typeof(PrivateKeyCredentials))
                    .OrderBy(a => a.c.Credential_Name);

                // Each item's value is the credential id as text. It is preselected when its name
                // equals the stored SSH credential name, and its group label is the legacy type
                // name, or else the credential class name.
                this.ddlSshCredentials = new SelectList(
                    from a in sshCreds
                    select new SelectListItem(a.c.Credential_Name, a.c.Credential_Id.ToString(), ssh?.CredentialName == a.c.Credential_Name, a.cred.LegacyResourceCredentialTypeName ?? a.cred.InstanceType.Name)
                );

                // PowerShell offers only credentials whose legacy type name is UsernamePassword.
                this.ddlPsCredentials = new SelectList(
                    from c in credentials
                    where c.LegacyResourceCredentialType_Name == "UsernamePassword"
                    orderby c.Credential_Name
                    select new SelectListItem(c.Credential_Name, c.Credential_Id.ToString(), ps?.CredentialName == c.Credential_Name, "Username & Password")
                );
                // This entry is put first with an empty value and is selected whenever the stored
                // PowerShell configuration has no credential name, which includes every server
                // that is not a PowerShell server.
                this.ddlPsCredentials.Items.Insert(0, new SelectListItem("Integrated authentication", "", ps?.CredentialName == null));
                
                // Validation fails only when PowerShell is selected and the path is empty; other
                // server types leave this field unchecked.
                this.txtPsTempPath = new AhTextInput()
                {
                    Value = ps?.TempPath,
                    ServerValidate = v => this.ddlAgentType.SelectedValue != "ps" || !string.IsNullOrEmpty(v) ? new ValidationResults(true) : new ValidationResults(false, "A temp path is required for the PowerShell agent."),
                };

                // The placeholder shows the default WSMan URL form on port 5985, using the stored
                // server name or a literal "{server-name}" token.
                this.txtWsManUrl = new AhTextInput()
                {
                    Placeholder = "http://" + (ps?.ServerName ?? "{server-name}") + ":5985/wsman",
                    Value = ps?.WSManUrl
                };

                // The layout is the type dropdown with its install note and toggle script,
                // followed by the "remote" div that holds every type-specific field, each tagged
                // with a class the script shows or hides. The Instance ID field is rendered only
                // when a stored value exists.
                this.Controls.Add(
                    new SlimFormField(
                        "Server type:",
                        ddlAgentType,
                        new Div(
                            new InfoBlock(
                                "See ",
                                new A("http://vendor.example/support/documentation/buildmaster/installation/agent-installation-guide?utm_source=BuildMaster&utm_medium=product&utm_content=servers&utm_campaign=buildmaster5", "Windows Agent installation instructions") { Target = "_blank", Style = "text-decoration: underline;" }
                            )
                            {
                                BlockType = InfoBlockType.Information,
                                Solid = false
                            })
                            { Class = "windows" },
                        new RenderJQueryDocReadyDelegator(w =>
                        {
                            // On change, the script first hides every type-specific group, then
                            // shows the groups for the chosen value. For example, "ssh" shows
                            // #remote, .ssh and .non-ps (hostname and port) and sets the port
                            // placeholder to 22. "ps" shows .ps and hides .non-ps. "local" leaves
                            // #remote hidden.
                            w.Write("$('#" + this.ddlAgentType.ID + "').change(function(){");
                            w.Write("$('#remote').hide();");
                            w.Write("$('.windows').hide();");
                            w.Write("$('.ssh').hide();");
                            w.Write("$('.ps').hide();");
                            w.Write("$('.non-ps').show();");
                            w.Write("var value = $(this).val();");
                            w.Write("if(value != 'local') {");
                            w.Write("$('#remote').show();");
                            w.Write("if(value == 'windows') {");
                            w.Write("$('.windows').show();");
                            // Showing .windows reveals both the AES and SSL fields, since they
                            // carry that class, so the encryption dropdown's change handler runs
                            // again to hide the one not selected.
                            w.Write("$('#" + this.ddlEncryptionType.ID + "').change();");
                            w.Write($"$('#{this.txtPort.ID}').attr('placeholder', '{PrivobexDefaultPort}');");
                            w.Write("} else if (value == 'ps') {");
                            w.Write("$('.ps').show();");
                            w.Write("$('.non-ps').hide();");
                            w.Write("} else {");
                            w.Write("$('.ssh').show();");
                            w.Write("$('#" + this.txtPort.ID + "').attr('placeholder', '22');");
                            w.Write("}");
                            w.Write("}");
                            w.Write("});");
                            // Fired once on load so the initial visibility matches the preselected
                            // type.
                            w.Write("$('#" + this.ddlAgentType.ID + "').change();");
                        })
                    ),
                    new Div(
                        new SlimFormField(
                            "Hostname:",
                            this.txtHost
                        )
                        {
                            Classes = { "non-ps" }
                        },
                        new SlimFormField(
                            "Port:",
                            this.txtPort
                        )
                        {
                            Classes = { "non-ps" }
                        },
                        new SlimFormField(
                            "WSMan endpoint URL:",
                            this.txtWsManUrl
                        )
                        {
                            HelpText = new LiteralHtml("The custom URL used to connect to the WS-MAN service on the remote host, including protocol, hostname, and port, e.g. \"http://host:5985/wsman\"." + "<br/><br/>" + "If left empty, the server name will be used as the host name."),
                            Classes = { "ps" }
                        },
                        new SlimFormField(
                            "Encryption type:",
                            this.ddlEncryptionType,
                            new RenderJQueryDocReadyDelegator(w =>
                            {
                                // The encryption fields' IDs equal the option values, so the
                                // selected value is used directly as the ID of the field to show.
                                // The trailing change() applies this on load.
                                w.Write("$('#" + this.ddlEncryptionType.ID + "').change(function(){ $('#enc-none,#enc-aes,#enc-ssl').hide(); var value = $('#" + this.ddlEncryptionType.ID + "').val(); $('#' + value).show(); }).change();");
                            })
                        )
                        {
                            Classes = { "windows" }
                        },
                        new SlimFormField(
                            "Force SSL:",
                            this.chkRequireSsl
                        )
                        {
                            ID = "enc-ssl",
                            Classes = { "windows" },
                            HelpText = "If this option is checked, the server must be configured to use SSL in the agent service's configuration, otherwise there will be a connection error when attempting to connect to the agent. If unchecked, connections may still use SSL if the server is configured for it."
                        },
                        new SlimFormField(
                            "AES encryption key:",
                            this.txtEncryptionKey
                        )
                        {
                            ID = "enc-aes",
                            Classes = { "windows" },
                            HelpText = "The encryption key must be exactly 32 hexidecimal characters and match the value stored in the agent service's configuration file."
                        },
                        new SlimFormField(
                            "Credentials:",
                            new Div(this.ddlSshCredentials) { Style = "width: 80%; display: inline-block;" },
                            " ",
                            new A(SelectSecureCredentialsTypePage.BuildUrlForSshhhhh(CreateOrEditServerPage.BuildUrl(server?.Server_Id)), "create...")
                        )
                        {
                            Classes = { "ssh" }
                        },
                        new SlimFormField(
                            "Temp path:",
                            this.txtSshTempPath
                        )
                        {
                            Classes = { "ssh" }
                        },
                        new SlimFormField(
                            "Credentials:",
                            new Div(this.ddlPsCredentials) { Style = "width: 80%; display: inline-block;" },
                            " ",
                            new A(EditSecureCredentialsPage.BuildUrl(typeof(UsernamePasswordCredentials), ApplicationId.Global), "create...")
                        )
                        {
                            Classes = { "ps" }
                        },
                        new SlimFormField("Temp path:", this.txtPsTempPath) { Classes = { "ps" }, HelpText = "The root path on the remote server where temp files for executions, extensions, and other agent operations will be stored." },
                        new SlimFormField(
                            "Instance ID:",
                            this.txtInstanceId
                        )
                        {
                            Classes = { "windows" },
                            Visible = !string.IsNullOrEmpty(this.txtInstanceId.Value)
                        }
                    )
                    {
                        // This ID is what the type script shows or hides as a whole, for example
                        // hiding every remote field for a local server.
                        ID = "remote",
                    }
                );
            }

            /// <summary>
            /// Builds a fresh agent from the current input values on each read. It can throw, for
            /// example on an empty PowerShell temp path or on an AES key that fails to parse; the
            /// page's save callback catches these and shows the message.
            /// </summary>
            public BuildMasterAgent Agent
            {
                get
                {
                    if (this.ddlAgentType.SelectedValue == "windows")
                    {
                        // An empty hostname falls back to the server name, and when the port does
                        // not parse to a number the default agent port is used. SSL is required
                        // only when SSL is selected and the box is checked. A whitespace-only
                        // instance ID becomes null.
                        return new TcpAgent
                        {
                            HostName = AH.CoalesceString(this.txtHost.Value, this.txtServerName.Value),
                            Port = AH.ParseInt(this.txtPort.Value) ?? PrivobexDefaultPort,
                            EncryptionKey = this.ddlEncryptionType.SelectedValue == "enc-aes" ? AgentEndpoint.ParseEncryptionKey(this.txtEncryptionKey.Value) : null,
                            SslRequired = this.ddlEncryptionType.SelectedValue == "enc-ssl" && this.chkRequireSsl.Checked,
                            InstanceId = AH.NullIf(this.txtInstanceId.Value?.Trim(), string.Empty)
                        };
                    }
                    else if (this.ddlAgentType.SelectedValue == "ssh")
                    {
                        // The credential is looked up by the id parsed from the dropdown, and its
                        // name and legacy type name are stored rather than its id. When no
                        // credential is found, both stay null.
                        var cred = DB.Credentials_GetCredential(AH.ParseInt(this.ddlSshCredentials.SelectedValue));

                        return new SshAgent
                        {
                            AgentHostName = AH.CoalesceString(this.txtHost.Value, this.txtServerName.Value),
                            Port = AH.ParseInt(this.txtPort.Value) ?? 22,
                            CredentialName = cred?.Credential_Name,
                            CredentialTypeName = cred?.LegacyResourceCredentialType_Name,
                            AgentTempPath = AH.NullIf(this.txtSshTempPath.Value, string.Empty)
                        };
                    }
                    else if (this.ddlAgentType.SelectedValue == "ps")
                    {
                        // The "Integrated authentication" entry has an empty value, and that value
                        // reaches this lookup.
                        var cred = DB.Credentials_GetCredential(AH.ParseInt(this.ddlPsCredentials.SelectedValue));

                        // This repeats the validator's check, so an empty path never produces a
                        // PowerShell agent.
                        if (string.IsNullOrEmpty(this.txtPsTempPath.Value))
                            throw new InvalidOperationException("PowerShell temp path is required.");

                        // The PowerShell agent stores the page's server name as its target, and it
                        // stores the WSMan URL as typed, even when that is empty.
                        return new PowerShellAgent
                        {
                            CredentialName = cred?.Credential_Name,
                            ServerName = this.txtServerName.Value,
                            WSManUrl = this.txtWsManUrl.Value,
                            TempPath = this.txtPsTempPath.Value
                        };
                    }
                    else
                    {
                        // Any other selected value, including "local", yields a local agent.
                        return new LocalAgent();
                    }
                }
            }
            /// <summary>
            /// The out value is returned whether or not deserialization succeeded; the constructor
            /// treats a non-null result as a match.
            /// </summary>
            private static TcpAgent TryGetTcpAgent(string config)
            {
                Persistence.TryDeserializeFromPersistedObjectXml<TcpAgent>(config, out var a, false);
                return a;
            }
            private static SshAgent TryGetSshAgent(string config)
            {
                Persistence.TryDeserializeFromPersistedObjectXml<SshAgent>(config, out var a, false);
                return a;
            }
            private static PowerShellAgent TryGetPowerShellAgent(string config)
            {
                Persistence.TryDeserializeFromPersistedObjectXml<PowerShellAgent>(config, out var a, false);
                return a;
            }
        }
    }
}
