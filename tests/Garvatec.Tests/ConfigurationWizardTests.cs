/*
 * Checks ConfigurationRequest and ConfigurationSequencer against a per-instance temporary folder
 * that holds an empty Sample.exe. Each test builds a new request on the same target path after
 * every Execute, so that request has to read back what the earlier one wrote: its AgentConfigured
 * flag and Configuration values. The results of Add, Edit and Remove are checked on disk: the
 * application's .config file is read through LoadConfig, and the MSBuild project through
 * LoadProject with a namespace-bound XPath prefix. The sequencer test sets CurrentPageIndex and
 * the packager flags before each MoveNext or MovePrevious to drive the page order.
 */
using System;
using System.IO;
using System.Xml;
using Garvatec.Windows.UI;
using Garvatec.Windows.UI.Internal;
using Xunit;

namespace Garvatec.Tests
{
    public sealed class ConfigurationWizardTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form (32 hex digits, no hyphens) gives every instance of the class its
        /// own folder, and xUnit creates one instance per test.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "garvatec-app-" + Guid.NewGuid().ToString("N"));
        private readonly string m_Application;

        public ConfigurationWizardTests()
        {
            Directory.CreateDirectory(m_Folder);
            m_Application = Path.Combine(m_Folder, "Sample.exe");
            // An empty file is enough to give the request an existing target; the agent files are
            // expected in m_Folder beside it.
            File.WriteAllText(m_Application, string.Empty);
        }

        public void Dispose()
        {
            // The recursive delete also removes the agent files, config files and projects that
            // Execute wrote into the folder.
            Directory.Delete(m_Folder, true);
        }

        [Fact]
        public void Request_adds_edits_and_removes_the_agent_of_an_application()
        {
            ConfigurationRequest add = new ConfigurationRequest { TargetFileNamePath = m_Application };
            // Before Add, a fresh file has no agent, so AgentConfigured starts out false.
            Assert.False(add.AgentConfigured);
            add.Operation = ConfigurationOperation.Add;
            add.Configuration.Packager.AllowEmail = true;
            add.Configuration.Packager.DestinationEmailAddress = "support@example.com";
            add.Configuration.Server.Server = "sessions.example.com";
            add.Execute();

            Assert.True(File.Exists(Path.Combine(m_Folder, "Garvatec.Agent.dll")));
            Assert.True(File.Exists(Path.Combine(m_Folder, "Garvatec.Packager.exe")));

            // This new request on the same path reports the flag and the settings, which shows
            // that Add's results are read back rather than kept only in the first object.
            ConfigurationRequest edit = new ConfigurationRequest { TargetFileNamePath = m_Application };
            Assert.True(edit.AgentConfigured);
            Assert.Equal("support@example.com", edit.Configuration.Packager.DestinationEmailAddress);
            Assert.Equal("sessions.example.com", edit.Configuration.Server.Server);
            edit.Operation = ConfigurationOperation.Edit;
            edit.Configuration.Email.Server = "smtp.example.com";
            edit.Execute();

            XmlDocument config = LoadConfig();
            Assert.Equal("smtp.example.com", config.SelectSingleNode("/configuration/garvatec/email/@server").Value);
            // A count of exactly one checks that Edit does not add a second garvatec section group
            // beside the one Add wrote.
            Assert.Equal(1, config.SelectNodes("/configuration/configSections/sectionGroup[@name='garvatec']").Count);
            Assert.NotNull(config.SelectSingleNode("/configuration/system.diagnostics/trace/listeners/add[@type='Garvatec.Agent.LogListener, Garvatec.Agent']"));

            ConfigurationRequest remove = new ConfigurationRequest { TargetFileNamePath = m_Application };
            remove.Operation = ConfigurationOperation.Remove;
            remove.Execute();

            config = LoadConfig();
            Assert.Null(config.SelectSingleNode("/configuration/garvatec"));
            Assert.Null(config.SelectSingleNode("/configuration/configSections/sectionGroup[@name='garvatec']"));
            Assert.Null(config.SelectSingleNode("/configuration/system.diagnostics/trace/listeners/add"));
            Assert.False(File.Exists(Path.Combine(m_Folder, "Garvatec.Agent.dll")));
            // A fresh request is used again, so the false result reflects the state after Remove
            // and not the fields of the request that did the removing.
            Assert.False(new ConfigurationRequest { TargetFileNamePath = m_Application }.AgentConfigured);
        }

        [Fact]
        public void Request_adds_the_agent_to_a_project_without_references_and_removes_it_and_its_packager_again()
        {
            string projectFile = Path.Combine(m_Folder, "Sample.csproj");
            File.WriteAllText(projectFile,
                "<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">" +
                "<PropertyGroup><TargetFrameworkVersion>v4.0</TargetFrameworkVersion></PropertyGroup>" +
                "<ItemGroup><Compile Include=\"Program.cs\" /></ItemGroup></Project>");
            // The vs prefix is bound in LoadProject to the MSBuild namespace. The project's
            // elements live in that default namespace, so unprefixed XPath would match none of
            // them.
            const string packagerLinks = "/vs:Project/vs:ItemGroup/vs:Content[vs:Link='Garvatec.Packager.NET40.exe']";

            new ConfigurationRequest { TargetFileNamePath = projectFile, Operation = ConfigurationOperation.Add }.Execute();

            XmlNamespaceManager ns;
            XmlDocument project = LoadProject(projectFile, out ns);
            Assert.NotNull(project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[starts-with(@Include, 'Garvatec.Agent,')]", ns));
            Assert.Equal(1, project.SelectNodes(packagerLinks, ns).Count);

            new ConfigurationRequest { TargetFileNamePath = projectFile, Operation = ConfigurationOperation.Edit }.Execute();
            // Edit after Add must leave a single packager link, not a duplicate.
            Assert.Equal(1, LoadProject(projectFile, out ns).SelectNodes(packagerLinks, ns).Count);

            new ConfigurationRequest { TargetFileNamePath = projectFile, Operation = ConfigurationOperation.Remove }.Execute();
            project = LoadProject(projectFile, out ns);
            Assert.Equal(0, project.SelectNodes(packagerLinks, ns).Count);
            Assert.Null(project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[starts-with(@Include, 'Garvatec.Agent,')]", ns));
        }

        [Fact]
        public void Request_retargeted_from_a_project_to_an_application_copies_the_agent_beside_it()
        {
            string projectFile = Path.Combine(m_Folder, "Sample.csproj");
            File.WriteAllText(projectFile, "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup /></Project>");
            // The request is created on the project and then retargeted, so Execute must act on
            // the latest TargetFileNamePath and copy the agent beside the application.
            ConfigurationRequest request = new ConfigurationRequest { TargetFileNamePath = projectFile };

            request.TargetFileNamePath = m_Application;
            request.Operation = ConfigurationOperation.Add;
            request.Execute();

            Assert.True(File.Exists(Path.Combine(m_Folder, "Garvatec.Agent.dll")));
        }

        [Fact]
        public void Sequencer_skips_the_pages_that_the_packager_settings_rule_out()
        {
            ConfigurationRequest request = new ConfigurationRequest { TargetFileNamePath = m_Application, Operation = ConfigurationOperation.Add };
            WizardEngine engine = new WizardEngine();
            engine.Pages.AddRange(new IUIWizardInputPage[]
            {
                new UIConfigurationApplicationPage(), new UIConfigurationPublisherPage(), new UIConfigurationPackagerPage(),
                new UIConfigurationServerPage(), new UIConfigurationAutoSendPage(), new UIConfigurationEmailPage()
            });
            engine.FinishedPage = new UIConfigurationFinishPage();
            ConfigurationSequencer sequencer = new ConfigurationSequencer();
            sequencer.Initialize(engine, request);
            // These indexes follow the order the pages were added: application 0, publisher 1,
            // packager 2, server 3, auto-send 4, email 5.
            const int packagerPage = 2, serverPage = 3, emailPage = 5;

            request.Configuration.Packager.AllowServer = true;
            engine.CurrentPageIndex = packagerPage;
            Assert.Same(engine.Pages[serverPage], sequencer.MoveNext());

            request.Configuration.Packager.AllowServer = false;
            request.Configuration.Packager.AllowEmail = true;
            // CurrentPageIndex is still 2. With server off and email on, MoveNext skips the server
            // page (3) and the auto-send page (4) and returns the email page (5).
            Assert.Same(engine.Pages[emailPage], sequencer.MoveNext());
            engine.CurrentPageIndex = emailPage;
            // Going back from the email page skips the same ruled-out pages and returns to the
            // packager page.
            Assert.Same(engine.Pages[packagerPage], sequencer.MovePrevious());

            request.Configuration.Packager.AllowEmail = false;
            engine.CurrentPageIndex = packagerPage;
            // With neither server nor email allowed, no page after the packager applies, so
            // MoveNext returns the finished page.
            Assert.Same(engine.FinishedPage, sequencer.MoveNext());

            request.Operation = ConfigurationOperation.Remove;
            engine.CurrentPageIndex = 0;
            // For Remove, MoveNext from the first page goes straight to the finished page, and
            // MovePrevious from index 0 gives null.
            Assert.Same(engine.FinishedPage, sequencer.MoveNext());
            Assert.Null(sequencer.MovePrevious());
        }

        private static XmlDocument LoadProject(string projectFile, out XmlNamespaceManager ns)
        {
            XmlDocument project = new XmlDocument();
            project.Load(projectFile);
            ns = new XmlNamespaceManager(project.NameTable);
            ns.AddNamespace("vs", "http://schemas.microsoft.com/developer/msbuild/2003");
            return project;
        }

        private XmlDocument LoadConfig()
        {
            XmlDocument config = new XmlDocument();
            // The config path is the executable path with ".config" appended, for example
            // Sample.exe.config in m_Folder.
            config.Load(m_Application + ".config");
            return config;
        }
    }
}
