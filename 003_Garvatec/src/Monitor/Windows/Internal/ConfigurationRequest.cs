using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.IO;

namespace Garvatec.Monitor.Windows.Internal
{
    /// <summary>
    /// Encapsulates all detail of a request to configure the agent for a specific application, including file 
    /// locations, configuration files, project files, and current/new configurations.
    /// </summary>
    internal class ConfigurationRequest
    {
        /// <summary>
        /// Relative to the directory of the running executable; checked only when a file is not
        /// found directly beside it.
        /// </summary>
        private const string RedistDirectory = "..\\SDK\\Redist";

        private const string AgentAssembly = "Garvatec.Agent.dll";
        private const string PackagerAssembly = "Garvatec.Packager.exe";
        private const string AgentWebAssembly = "Garvatec.Agent.Web.dll";

        //application configuration xpaths:
        private const string XPathConfiguration = "configuration";

        //configuration sections xpaths
        private const string XPathConfigSections = "configSections";
        private const string XPathSectionGroup = "sectionGroup[@name='garvatec']";

        //diagnostics listeners xpaths
        private const string XPathDiagnostics = "system.diagnostics";
        private const string XPathTrace = "trace";
        private const string XPathListeners = "listeners";
        private const string XPathListener = "add[@type='Garvatec.Agent.LogListener, Garvatec.Agent']";

        //website config
        private const string XPathWeb = "system.web";
        private const string XPathHttpModules = "httpModules";
        private const string XPathHealthMonitoring = "healthMonitoring";
        private const string XPathProfiles = "profiles";
        private const string XPathProviders = "providers";
        private const string XPathRules = "rules";
        private const string XPathWebServer = "system.webServer";
        private const string XPathModules = "modules";

        private const string XPathGarvatecProvider = "add[contains(@type, 'Garvatec.Agent.Web.GarvatecEventProvider')]";
        private const string XPathGarvatecProfile = "add[contains(@name,'GarvatecProfile')]";
        private const string XPathGarvatecRule = "add[contains(@provider,'Garvatec')]";
        private const string XPathHttpModule = "add[contains(@type,'Garvatec.Agent.Web.RequestTrackingModule')]";

        //project files
        private const string XPathProjectTypeGuids = "/vs:Project/vs:PropertyGroup/vs:ProjectTypeGuids";

        //common node names
        private const string XPathGarvatec = "garvatec";

        //project types
        private const string VSProjectTypeWebApplication = "{349C5851-65DF-11DA-9384-00065B846F21}";
        private const string VSProjectTypeWebSite = "{E24C65DC-7377-472B-9ABA-BC803B73C61A}";

        //visual studio project file xpaths:
        private const string XPathProjectAppConfig = "/vs:Project/vs:ItemGroup/vs:None[contains(@Include,'app.config')]";
        private const string XPathProjectWebConfig = "/vs:Project/vs:ItemGroup/vs:Content[contains(@Include,'web.config')]";

        private readonly string m_AgentFileNamePath;
        private readonly string m_AgentWebFileNamePath;
        private readonly string m_PackagerFileNamePath;


        private AgentConfiguration m_Configuration;

        private FileInfo m_ConfigFileInfo;
        private XmlDocument m_ConfigDocument;
        private string m_TargetFileNamePath;
        private readonly List<FileInfo> m_ProjectFiles = new List<FileInfo>();

        /// <summary>
        /// Instantiates a new, default configuration request.
        /// </summary>
        public ConfigurationRequest()
        {
            //find the files we need to install the agent in someone's solution.
            m_AgentFileNamePath = FindBestFileLocation(AgentAssembly);
            // All three files are located up front; the constructor throws if any one is missing,
            // so later methods can rely on the three paths being non-empty.
            m_AgentWebFileNamePath = FindBestFileLocation(AgentWebAssembly);
            m_PackagerFileNamePath = FindBestFileLocation(PackagerAssembly);

            //if we're missing one of these we can't configure the agent
            if ((String.IsNullOrEmpty(m_AgentFileNamePath)) || (string.IsNullOrEmpty(m_AgentWebFileNamePath))
                || (string.IsNullOrEmpty(m_PackagerFileNamePath)))
            {
                // Throwing here means no ConfigurationRequest exists at all when the agent files
                // cannot be found.
                throw new FileNotFoundException("Unable to find the Garvatec Agent, Web Agent, or Packager in an expected directory, "
                    + "so it isn't possible to configure applications.");
            }
        }

        /// <summary>
        /// The current, applied configuration.  This does not include any pending changes.
        /// </summary>
        public AgentConfiguration Configuration
        {
            get
            {
                // Null until a target file has been loaded.
                return m_Configuration;
            }
        }

        /// <summary>
        /// The target project or configuration file to update with the Garvatec agent configuration
        /// </summary>
        public string TargetFileNamePath
        {
            get
            {
                return m_TargetFileNamePath;
            }
            set
            {
                // Setting the target reloads everything: the configuration file, project list, web
                // flag and current agent configuration are all recomputed from the new path.
                Load(value);
            }
        }

        /// <summary>
        /// The configuration file we're working with.
        /// </summary>
        public FileInfo ConfigFile
        {
            get
            {
                return m_ConfigFileInfo;
            }
        }

        /// <summary>
        /// A list of Visual Studio Project files related to the target project file.
        /// </summary>
        public List<FileInfo> ProjectFiles
        {
            get
            {
                return m_ProjectFiles;
            }
        }

        /// <summary>
        /// The operation being performed.
        /// </summary>
        public ConfigurationOperation Operation { get; set; }

        /// <summary>
        /// Whether the pending agent changes should modify the Declaration of the values set by the agent, overriding
        /// any values detected from the executable.
        /// </summary>
        public bool OverrideProductValues { get; set; }

        /// <summary>
        /// Whether there was an existing configuration
        /// </summary>
        public bool AgentConfigured { get; private set; }

        /// <summary>
        /// Whether the configuration request is for a web application or not
        /// </summary>
        public bool IsWebApp { get; private set; }

        /// <summary>
        /// Whether the configuration request is for a visual studio project or file
        /// </summary>
        public bool IsProject { get; private set; }

        /// <summary>
        /// Executes the configuration request, making all configuration changes to the target application that 
        /// were configured
        /// </summary>
        public void Execute()
        {
            if (Operation == ConfigurationOperation.Remove)
            {
                // Removal works from the innermost agent settings outward: the garvatec element,
                // the web entries, the trace listener, and only then the section declarations that
                // describe the garvatec element.
                RemoveConfiguration();
                if (IsWebApp)
                {
                    RemoveAgentWeb();
                }
                RemoveTraceListener();
                // The sectionGroup declarations are removed after the garvatec element so the file
                // never holds a garvatec element without the sections that declare it.
                RemoveConfigSections();

                if (IsProject)
                {
                    RemoveProjectFiles();
                }
                else
                {
                    RemoveAgentFiles();
                }
            }
            else if ((Operation == ConfigurationOperation.Add) || (Operation == ConfigurationOperation.Edit))
            {
                // Files and project references come first so that, if copying fails and throws,
                // the configuration file is left unchanged because Save is never reached.
                if (IsProject)
                {
                    AddEditProjectFiles();
                }
                else
                {
                    AddAgentFiles();
                }

                // Section declarations are written before the garvatec settings element is filled
                // in, so the settings always have a matching sectionGroup in the saved file.
                AddEditConfigSections();
                AddEditTraceListener();
                if (IsWebApp)
                {
                    AddEditAgentWeb();
                }

                // The agent settings are written last, after all the supporting elements exist.
                AddEditConfiguration();
            }

            // Save runs for every operation, including one that is neither Add, Edit nor Remove,
            // so the loaded document is always written back once a target has been loaded.
            Save();
        }

        /// <summary>
        /// Locates the full name path of a file based on the location of the executable, locating the file based
        /// on what directories are present.
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private string FindBestFileLocation(string fileName)
        {
            string fileNamePath = null;

            //if packaged, try to locate the file near our executable.
            string executableDirectory = Path.GetDirectoryName(Application.ExecutablePath);

            //look for the file in the same directory
            string currentFileName = Path.Combine(executableDirectory, fileName);

            // A copy beside the executable takes priority over the one in the redist directory.
            if (File.Exists(currentFileName))
            {
                fileNamePath = currentFileName;
            }
            else
            {
                //try the related redist directory
                currentFileName = Path.Combine(executableDirectory, RedistDirectory);
                currentFileName = Path.Combine(currentFileName, fileName);

                if (File.Exists(currentFileName))
                {
                    fileNamePath = currentFileName;
                }
            }

            // Null means the file was found in neither location.
            return fileNamePath;
        }

        /// <summary>
        /// Save all uncommitted changes in the working configuration file
        /// </summary>
        private void Save()
        {
            //only save if there is a document
            if ((m_ConfigDocument != null) && (m_ConfigFileInfo != null))
            {
                //back it up if it already exists
                if (m_ConfigFileInfo.Exists)
                {
                    // The previous file is copied to a .bak beside it before being overwritten,
                    // and any earlier .bak is replaced, so only the state from the last run is
                    // kept.
                    m_ConfigFileInfo.CopyTo(m_ConfigFileInfo.FullName + ".bak", true);
                }

                //save the changes
                using (FileStream writeStream = m_ConfigFileInfo.OpenWrite())
                {
                    m_ConfigDocument.Save(writeStream);
                    // OpenWrite does not truncate the file, so the length is cut to the written
                    // position; without this a shorter document would leave the tail of the old
                    // content behind and the XML would no longer parse.
                    writeStream.SetLength(writeStream.Position);
                }
            }
        }

        /// <summary>
        /// Loads an executable, config, or project file into the request
        /// </summary>
        /// <param name="targetFileNamePath"></param>
        private void Load(string targetFileNamePath)
        {
            //handle being reloaded
            AgentConfigured = false;
            IsProject = false;
            IsWebApp = false;
            // A reload starts from a clean state so nothing from a previous target is carried
            // over.
            m_Configuration = null;
            m_ConfigDocument = null;
            m_ConfigFileInfo = null;
            m_ProjectFiles.Clear();

            m_TargetFileNamePath = targetFileNamePath;

            // GetDirectoryName returns null for a root path, in which case the current directory
            // is used.
            string directoryName = (Path.GetDirectoryName(targetFileNamePath) ?? Directory.GetCurrentDirectory());
            string fileName = Path.GetFileName(targetFileNamePath);
            // The extension is lowered so ".CONFIG" or ".Exe" are treated the same as the
            // lower-case forms.
            string extension = Path.GetExtension(targetFileNamePath).ToLowerInvariant();

            switch (extension)
            {
                case ".config":
                    m_ConfigFileInfo = new FileInfo(Path.Combine(directoryName, fileName));
                    // A config file also pulls in every .vbproj and .csproj in the same directory,
                    // so one config can update several projects.
                    AddProjectFiles(m_ProjectFiles, directoryName);
                    break;
                case ".exe":
                    // For an executable the config file is the executable name plus ".config", for
                    // example app.exe becomes app.exe.config.
                    m_ConfigFileInfo = new FileInfo(Path.Combine(directoryName, fileName + ".config"));
                    break;
                case ".csproj":
                    m_ProjectFiles.Add(new FileInfo(Path.Combine(directoryName, fileName)));
                    break;
                case ".vbproj":
                    m_ProjectFiles.Add(new FileInfo(Path.Combine(directoryName, fileName)));
                    break;
                default:
                    // Any other extension, including no extension, is rejected before any file is
                    // read.
                    throw new ApplicationException("The target file must be a project, Config file, or executable\r\nInvalid path: "
                        + targetFileNamePath);
            }

            // When a project file is involved, the web flag comes from the project type GUIDs
            // rather than from the config file name.
            if (m_ProjectFiles.Count > 0)
            {
                //we're working on a project
                IsProject = true;
                foreach (FileInfo projectFile in m_ProjectFiles)
                {
                    try
                    {
                        XmlDocument projectDocument = new XmlDocument { XmlResolver = null };
                        projectDocument.Load(projectFile.FullName);

                        //what type of project is it?
                        XmlElement projectElement = projectDocument.DocumentElement;
                        if (projectElement != null)
                        {
                            // The project namespace is read from the root xmlns attribute so XPath
                            // queries with the "vs" prefix match the project elements.
                            string vsProjectNamespaceValue = projectElement.Attributes.GetNamedItem("xmlns").Value;

                            XmlNamespaceManager vsProjectNameSpaceMangaer = new XmlNamespaceManager(projectDocument.NameTable);
                            vsProjectNameSpaceMangaer.AddNamespace("vs", vsProjectNamespaceValue);

                            XmlNode projectTypeGuids = projectDocument.SelectSingleNode(XPathProjectTypeGuids, vsProjectNameSpaceMangaer);
                            string projectTypes = projectTypeGuids.InnerText;
                            if (!String.IsNullOrEmpty(projectTypes))
                            {
                                // Upper-casing makes the GUID comparison independent of the case
                                // used in the project file.
                                projectTypes = projectTypes.ToUpperInvariant();
                                //identify if it's a web project using the VS Project types and ProjectTypeGuids values
                                if (projectTypes.Contains(VSProjectTypeWebApplication) || projectTypes.Contains(VSProjectTypeWebSite))
                                {
                                    // Once any related project is a web project, the whole request
                                    // is treated as a web application.
                                    IsWebApp = true;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A project whose type cannot be read is logged and skipped, so it simply
                        // does not mark the request as web.
                        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Unable to determine project types of Visual Studio Project",
                            "While attempting to determine the project types of the visual studio project an exception was thrown:\r\n{0}", ex.Message);
                    }
                }
            }
            else
            {
                //we're working on a binary, so the config file and hence whether it's a web will be determined by 
                //the name of the config file chosen
                if (m_ConfigFileInfo != null)
                {
                    // Without a project, only a configuration file named web.config, in any case,
                    // marks the request as a web application.
                    IsWebApp = m_ConfigFileInfo.Name.Equals("web.config", StringComparison.OrdinalIgnoreCase);
                }
            }

            //if we still don't have a target config file, create it from the project information
            if (m_ConfigFileInfo == null)
            {
                // Only a project can supply a config file name by convention; an executable always
                // has one from the switch above.
                if (IsProject)
                {
                    //Our preferred name by convention, we'll live with whatever though:
                    m_ConfigFileInfo = new FileInfo(Path.Combine(directoryName, IsWebApp ? "web.config" : "app.config"));
                }
                else
                {
                    throw new ApplicationException("Unable to determine the appropriate configuration file for the provided file.\r\n" 
                        + "The target file must be a project, Config file, or executable\r\nInvalid path: " + targetFileNamePath);
                }
            }

            // XmlResolver is cleared so external entities and DTDs referenced by the file are not
            // fetched while loading.
            m_ConfigDocument = new XmlDocument { XmlResolver = null };
            if (m_ConfigFileInfo.Exists)
            {
                //well known. load it up!
                m_ConfigDocument.Load(m_ConfigFileInfo.FullName);

                //determine if it is already configured or not
                XmlNode garvatecNode = m_ConfigDocument.SelectSingleNode("/configuration/garvatec");

                // The agent counts as configured only when a garvatec element sits directly under
                // the configuration root.
                if (garvatecNode != null)
                {
                    m_Configuration = new AgentConfiguration(garvatecNode);
                    AgentConfigured = true;
                }
            }
            else
            {
                //we need to create the requisite pieces to make the config file valid
                XmlDeclaration xmlDeclaration = m_ConfigDocument.CreateXmlDeclaration("1.0", "utf-8", null);
                // A new file gets an XML declaration and an empty configuration root so the later
                // XPath lookups find a root to work under.
                XmlElement rootNode = m_ConfigDocument.CreateElement(XPathConfiguration);
                m_ConfigDocument.InsertBefore(xmlDeclaration, m_ConfigDocument.DocumentElement);
                m_ConfigDocument.AppendChild(rootNode);
            }

            //Populate the Garvatec node as necessary.
            if (m_Configuration == null)
            {
                // When there was no garvatec element, an empty one is created in the document so
                // the configuration object always has a node to read from and save to.
                XmlNode garvatecNode = AddOrGetGarvatecNode();
                m_Configuration = new AgentConfiguration(garvatecNode);
            }

            //If we don't have a product declaration, the agent would override these values so we will also include an 
            //agent application declaration to override any potential values set by the agent itself.  This will enable
            //the user to do this with the configuration tool by clearing the values in the tool and clicking "Apply", 
            //letting the agent manage this configuration again.
            PublisherConfiguration publisherConfiguration = m_Configuration.Publisher;
            // Override is turned off only when all four product values are empty or absent; any
            // single value turns it on.
            if ((String.IsNullOrEmpty(publisherConfiguration.ProductName))
                && (String.IsNullOrEmpty(publisherConfiguration.ApplicationName))
                && (String.IsNullOrEmpty(publisherConfiguration.ApplicationDescription))
                && (publisherConfiguration.ApplicationVersion == null))
            {
                OverrideProductValues = false;
            }
            else
            {
                OverrideProductValues = true;
            }            
        }

        /// <summary>
        /// Populate the project files list based on the target directory name.
        /// </summary>
        /// <param name="projectFiles"></param>
        /// <param name="directoryName"></param>
        private static void AddProjectFiles(List<FileInfo> projectFiles, string directoryName)
        {
            DirectoryInfo targetDirectory = new DirectoryInfo(directoryName);
            // VB projects are added before C# projects, and each is processed in turn later.
            projectFiles.AddRange(targetDirectory.GetFiles("*.vbproj"));
            projectFiles.AddRange(targetDirectory.GetFiles("*.csproj"));
        }

        /// <summary>
        /// Add or Edit the garvatec namespace types declared in the configuration file
        /// </summary>
        private void AddEditConfigSections()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            //get the configuration root node or create it if it doesn't exist
            XmlNode configurationNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
            if (configurationNode == null)
            {
                //it didn't exist at all
                configurationNode = m_ConfigDocument.CreateElement(XPathConfiguration);
                // PrependChild keeps the configuration root ahead of anything else appended later.
                m_ConfigDocument.PrependChild(configurationNode);
            }

            //get the configuration sections node or create it if it doesn't exist
            //get the garvatec section or create it if it doesn't exist
            XmlNode configSectionsNode = configurationNode.SelectSingleNode(XPathConfigSections);
            if (configSectionsNode == null)
            {
                //it didn't exist at all
                configSectionsNode = m_ConfigDocument.CreateElement(XPathConfigSections);
                // configSections is put first under the configuration root, because the .NET
                // configuration system requires it to be the first child when present.
                configurationNode.PrependChild(configSectionsNode);
            }
            else
            {
                //we delete and recreate the Garvatec section group, since sections are the elements that should never 
                //move between versions:
                XmlNode garvatecNode = configSectionsNode.SelectSingleNode(XPathSectionGroup);
                if (garvatecNode != null)
                {
                    // The existing group is dropped so the recreated group holds exactly the
                    // current list of sections and no stale entries.
                    configSectionsNode.RemoveChild(garvatecNode);
                    garvatecNode = null;
                }
            }

            //create the garvatec section now.
            //we assume a blank configuration at this point since we delete the entire group
            XmlNode garvatecConfigNode = m_ConfigDocument.CreateElement("sectionGroup");
            // The group name must match the garvatec element name so the declared sections bind to
            // that element.
            garvatecConfigNode.Attributes.Append(m_ConfigDocument.CreateAttribute("name"));
            garvatecConfigNode.Attributes["name"].Value = XPathGarvatec;
            configSectionsNode.AppendChild(garvatecConfigNode);

            //create each section in the garvatec sectionGroup
            AddConfigSection(garvatecConfigNode, "listener", typeof (Garvatec.Agent.ListenerElement), "Garvatec.Agent");
            AddConfigSection(garvatecConfigNode, "packager", typeof (Garvatec.Agent.PackagerElement), "Garvatec.Agent");
            AddConfigSection(garvatecConfigNode, "publisher", typeof (Garvatec.Agent.PublisherElement), "Garvatec.Agent");
            AddConfigSection(garvatecConfigNode, "sessionFile", typeof(Garvatec.Agent.SessionFileElement), "Garvatec.Agent");
            AddConfigSection(garvatecConfigNode, "viewer", typeof(Garvatec.Agent.ViewerElement), "Garvatec.Agent");
            AddConfigSection(garvatecConfigNode, "email", typeof(Garvatec.Agent.EmailElement), "Garvatec.Agent");

            //properties section is present in ALL programs
            AddConfigSection(garvatecConfigNode, "properties", typeof(NameValueSectionHandler), null);
        }

        /// <summary>
        /// Add a configuration section (a section that stores configuration options) to the program configuration.
        /// </summary>
        /// <param name="parentNode">The configuration section to nest the configuration section type into in the configuration document</param>
        /// <param name="sectionName">The name of the section being defined</param>
        /// <param name="type">The section type being defined</param>
        /// <param name="assemblyName">The assembly containing the type being defined. (If none, specify null)</param>
        private static void AddConfigSection(XmlNode parentNode, string sectionName, Type type, string assemblyName)
        {
            XmlNode sectionNode = parentNode.OwnerDocument.CreateElement("section");
            sectionNode.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("name"));
            sectionNode.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("type"));
            sectionNode.Attributes["name"].Value = sectionName;

            // Without an assembly name only the full type name is written, which the configuration
            // system resolves from the framework assemblies.
            if (String.IsNullOrEmpty(assemblyName))
            {
                //shouldn't be the case, but support it
                sectionNode.Attributes["type"].Value = type.FullName;
            }
            else
            {
                // Produces the "TypeName, Assembly" form, for example
                // "Garvatec.Agent.ListenerElement, Garvatec.Agent".
                sectionNode.Attributes["type"].Value = String.Format(CultureInfo.InvariantCulture, "{0}, {1}", type.FullName, assemblyName);
            }
            parentNode.AppendChild(sectionNode);
        }

        /// <summary>
        /// Add a Namespace Type (a non-configuration or .NET type name and type itself) to the program configuration.
        /// </summary>
        /// <param name="parentNode">The configuration section to nest the namespace type into in the configuration document</param>
        /// <param name="name">The name of the type being defined</param>
        /// <param name="type">The type being defined</param>
        /// <param name="assemblyName">The assembly containing the type being defined. (If none, specify null)</param>
        private static void AddNameType(XmlNode parentNode, string name, Type type, string assemblyName)
        {
            // Same name-and-type formatting as AddConfigSection, but written as an "add" element.
            if (String.IsNullOrEmpty(assemblyName))
            {
                AddNameType(parentNode, name, type.FullName);
            }
            else
            {
                AddNameType(parentNode, name, String.Format(CultureInfo.InvariantCulture, "{0}, {1}", type.FullName, assemblyName));
            }
        }

        /// <summary>
        /// Add a Namespace Type (a non-configuration or .NET type name and type itself) to the program configuration.
        /// </summary>
        /// <param name="parentNode">The configuration section to nest the namespace type into in the configuration document</param>
        /// <param name="name">The name of the type being defined</param>
        /// <param name="fullTypeName">The combined type name and assembly name being defined</param>
        private static void AddNameType(XmlNode parentNode, string name, string fullTypeName)
        {
            // Every entry is appended at the end of the parent, after any entries the application
            // already has.
            XmlNode sectionNode = parentNode.OwnerDocument.CreateElement("add");
            sectionNode.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("name"));
            sectionNode.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("type"));
            sectionNode.Attributes["name"].Value = name;
            sectionNode.Attributes["type"].Value = fullTypeName;
            parentNode.AppendChild(sectionNode);
        }

        /// <summary>
        /// Add or Edit the garvatec settings for Agents running in Web Apps to the open document configuration file
        /// </summary>
        private void AddEditAgentWeb()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            // The \\system.web section is where the ASP.NET information actually goes.
            // More Documentation on SystemWeb: http://msdn2.microsoft.com/en-us/library/c0cz278h.aspx

            //get the configuration root node or create it if it doesn't exist
            XmlNode configurationNode = AddOrGetChildNode(m_ConfigDocument, XPathConfiguration);

            XmlNode systemWebNode = AddOrGetChildNode(configurationNode, XPathWeb);

            //we need to set it up if it doesn't exist
            XmlNode httpModulesNode = AddOrGetChildNode(systemWebNode, XPathHttpModules);

            // The module is matched by a substring of its type, so an existing entry with a
            // different name or version is left in place and not duplicated.
            XmlNode garvatecAddNode = httpModulesNode.SelectSingleNode(XPathHttpModule);
            if (garvatecAddNode == null)
            {
                AddNameType(httpModulesNode, "RequestTrackingModule", "Garvatec.Agent.Web.RequestTrackingModule, Garvatec.Agent.Web");
            }

            //add the health monitoring elements (we don't use Event Email through the AspNetEmailEventProvider currently)
            //A node that enables you to configure health-monitoring settings. T his section determines how ASP.NET monitors health for your application.
            //Monitored types are "processes" and "webEvents".
            XmlNode healthMonitoringNode = systemWebNode.SelectSingleNode(XPathHealthMonitoring);
            // A new healthMonitoring element is enabled with a heartbeat interval of 0; an
            // existing element keeps its own attributes.
            if (healthMonitoringNode == null)
            {
                healthMonitoringNode = systemWebNode.OwnerDocument.CreateElement(XPathHealthMonitoring);
                healthMonitoringNode.Attributes.Append(systemWebNode.OwnerDocument.CreateAttribute("enabled"));
                healthMonitoringNode.Attributes.Append(systemWebNode.OwnerDocument.CreateAttribute("heartbeatInterval"));
                healthMonitoringNode.Attributes["enabled"].Value = "true";
                healthMonitoringNode.Attributes["heartbeatInterval"].Value = "0";

                systemWebNode.AppendChild(healthMonitoringNode);
            }

            //A node that configures a list of settings profiles that can be called by a rule.
            XmlNode profilesNode = AddOrGetChildNode(healthMonitoringNode, XPathProfiles);

            // Profiles, providers and rules are each added only when missing, so running Edit
            // repeatedly does not create duplicates.
            XmlNode garvatecProfileNode = profilesNode.SelectSingleNode(XPathGarvatecProfile);
            if (garvatecProfileNode == null)
            {
                garvatecProfileNode = profilesNode.OwnerDocument.CreateElement("add");
                garvatecProfileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("name"));
                garvatecProfileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("minInstances"));
                garvatecProfileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("maxLimit"));
                garvatecProfileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("minInterval"));
                // The profile name here must match the profile attribute of the rule added below.
                garvatecProfileNode.Attributes["name"].Value = "GarvatecProfile";
                garvatecProfileNode.Attributes["minInstances"].Value = "1";
                // With minInstances 1, no upper limit and a zero interval, every event instance is
                // raised to the provider.
                garvatecProfileNode.Attributes["maxLimit"].Value = "Infinite";
                garvatecProfileNode.Attributes["minInterval"].Value = "00:00:00";

                profilesNode.AppendChild(garvatecProfileNode);
            }

            //A node that configures a list of custom eventing providers.  A provider monitors events of a given type to log to a custom destination.
            XmlNode providersNode = AddOrGetChildNode(healthMonitoringNode, XPathProviders);

            XmlNode garvatecProviderNode = providersNode.SelectSingleNode(XPathGarvatecProvider);
            if (garvatecProviderNode == null)
            {
                // The provider name "Garvatec" must match the rule's provider attribute below.
                AddNameType(providersNode, "Garvatec", "Garvatec.Agent.Web.GarvatecEventProvider, Garvatec.Agent.Web");
            }

            //A node that configures a list of rules that map event classifications to event providers.  A rule determines how an event is logged.
            XmlNode rulesNode = AddOrGetChildNode(healthMonitoringNode, XPathRules);

            // Any rule whose provider attribute contains "Garvatec" counts as present.
            XmlNode garvatecRuleNode = rulesNode.SelectSingleNode(XPathGarvatecRule);
            if (garvatecRuleNode == null)
            {
                garvatecRuleNode = rulesNode.OwnerDocument.CreateElement("add");

                garvatecRuleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("name"));
                garvatecRuleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("eventName"));
                garvatecRuleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("provider"));
                garvatecRuleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("profile"));
                garvatecRuleNode.Attributes["name"].Value = "Garvatec Event Provider";
                garvatecRuleNode.Attributes["eventName"].Value = "All Events";
                garvatecRuleNode.Attributes["provider"].Value = "Garvatec";
                garvatecRuleNode.Attributes["profile"].Value = "GarvatecProfile";

                rulesNode.AppendChild(garvatecRuleNode);
            }

            //add web.server - if we could actually read this node it would be a nicer way to handle this, but VS2010 doesn't
            //support it yet
            XmlNode webServerNode = configurationNode.SelectSingleNode(XPathWebServer);
            // The modules list under system.webServer is only touched when that element already
            // exists; it is never created here.
            if (webServerNode != null)
            {
                //shouldn't really be here, but if it was, do the right thing
                XmlNode modulesNode = AddOrGetChildNode(webServerNode, XPathModules);
                XmlNode moduleNode = modulesNode.SelectSingleNode(XPathHttpModule);
                if (moduleNode == null)
                {
                    AddNameType(modulesNode, "RequestTrackingModule", "Garvatec.Agent.Web.RequestTrackingModule, Garvatec.Agent.Web");
                }
            }
        }

        /// <summary>
        /// Adds the named node to the parent node if it doesn't already exist, otherwise returns the existing node by that name.
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="childNodeName"></param>
        /// <returns></returns>
        private static XmlNode AddOrGetChildNode(XmlNode parentNode, string childNodeName)
        {
            // The child name is used both as an XPath and as an element name, so it must be a
            // plain element name with no predicate.
            XmlNode childNode = parentNode.SelectSingleNode(childNodeName);
            if (childNode == null)
            {
                //http://msdn2.microsoft.com/en-us/library/system.xml.xmldocument.createelement.aspx
                childNode = parentNode.OwnerDocument.CreateElement(childNodeName);

                parentNode.AppendChild(childNode);
            }

            return childNode;
        }

        /// <summary>
        /// Add or Edit the Garvatec trace listener necessary to implement the AutoLog in the open document configuration file
        /// </summary>
        private void AddEditTraceListener()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            //get the configuration root node or create it if it doesn't exist
            XmlNode configurationNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
            if (configurationNode == null)
            {
                //it didn't exist at all
                configurationNode = m_ConfigDocument.CreateElement(XPathConfiguration);
                m_ConfigDocument.PrependChild(configurationNode);
            }

            //get the diagnostics node or create it if it doesn't exist
            XmlNode diagnosticsNode = configurationNode.SelectSingleNode(XPathDiagnostics);
            if (diagnosticsNode == null)
            {
                //it didn't exist at all
                diagnosticsNode = m_ConfigDocument.CreateElement(XPathDiagnostics);
                configurationNode.AppendChild(diagnosticsNode);
            }

            //get the trace node or create it if it doesn't exist
            XmlNode traceNode = diagnosticsNode.SelectSingleNode(XPathTrace);
            if (traceNode == null)
            {
                //it didn't exist at all
                traceNode = m_ConfigDocument.CreateElement(XPathTrace);
                diagnosticsNode.AppendChild(traceNode);
            }

            //get the listeners node or create it if it doesn't exist
            XmlNode listenersNode = traceNode.SelectSingleNode(XPathListeners);
            if (listenersNode == null)
            {
                //it didn't exist at all
                listenersNode = m_ConfigDocument.CreateElement(XPathListeners);
                traceNode.AppendChild(listenersNode);
            }

            // The listener is matched on the exact type attribute, so an entry with a different
            // spelling of the type would not be found and a second one would be added.
            XmlNode garvatecNode = listenersNode.SelectSingleNode(XPathListener);
            if (garvatecNode == null)
            {
                AddNameType(listenersNode, "Garvatec", "Garvatec.Agent.LogListener, Garvatec.Agent");
            }
        }

        /// <summary>
        /// Creates, as necessary, the Garvatec representative element and returns it's node.
        /// </summary>
        /// <returns></returns>
        private XmlNode AddOrGetGarvatecNode()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            //get the configuration root node or create it if it doesn't exist
            XmlNode programNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
            if (programNode == null)
            {
                //it didn't exist at all
                programNode = m_ConfigDocument.CreateElement(XPathConfiguration);
                m_ConfigDocument.PrependChild(programNode);
            }

            //get the Garvatec node or create it if it doesn't exist
            XmlNode garvatecNode = programNode.SelectSingleNode(XPathGarvatec);
            if (garvatecNode == null)
            {
                //it didn't exist at all
                garvatecNode = m_ConfigDocument.CreateElement(XPathGarvatec);
                programNode.AppendChild(garvatecNode);
            }

            return garvatecNode;
        }

        /// <summary>
        /// Add or Edit the Garvatec settings to the open document configuration file
        /// </summary>
        private void AddEditConfiguration()
        {
            XmlNode garvatecNode = AddOrGetGarvatecNode();

            //apply our current configuration information
            m_Configuration.Save(garvatecNode);
        }

        /// <summary>
        /// Remove the Garvatec configuration settings from the open document configuration file
        /// </summary>
        private void RemoveConfiguration()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            //get the configuration root node or create it if it doesn't exist
            XmlNode configurationNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
            if (configurationNode == null)
            {
                //we're done, it doesn't exist at all
                return;
            }

            //get the Garvatec node or create it if it doesn't exist
            XmlNode garvatecNode = configurationNode.SelectSingleNode(XPathGarvatec);
            if (garvatecNode != null)
            {
                // Only the garvatec element itself is removed; the configuration root and other
                // sections stay.
                configurationNode.RemoveChild(garvatecNode);
                garvatecNode = null;
            }
        }

        /// <summary>
        /// Adds the agent files to project, based on whether it is a web or other type of application.
        /// </summary>
        private void AddAgentFiles()
        {
            if (string.IsNullOrEmpty(m_AgentFileNamePath))
            {
                throw new FileNotFoundException("Unable to find the agent redistribution files");
            }
            if (string.IsNullOrEmpty(m_TargetFileNamePath))
            {
                throw new FileNotFoundException("No target file has been specified to configure.");
            }

            //determine our target directory
            string targetDirectory = Path.GetDirectoryName(m_TargetFileNamePath);

            //add Garvatec.Agent.dll to the project directory or web application Bin subdirectory
            if (IsWebApp)
            {
                // Web applications load assemblies from the Bin subdirectory, so the files go
                // there instead of beside the target.
                targetDirectory = Path.Combine(targetDirectory, "Bin");
            }

            SafeFileCopy(Path.Combine(targetDirectory, AgentAssembly), m_AgentFileNamePath);

            if (IsWebApp)
            {
                //for web apps, we have an additional requirement 
                SafeFileCopy(Path.Combine(targetDirectory, AgentWebAssembly), m_AgentWebFileNamePath);
            }
            else
            {
                //for non-web apps, we add the packager
                SafeFileCopy(Path.Combine(targetDirectory, PackagerAssembly), m_PackagerFileNamePath);
            }
        }

        /// <summary>
        /// Adds or Edits the agent files and references to the project as necessary, based on whether or not the 
        /// target file was associated with a visual studio project and whether or not that file is a web application
        /// </summary>
        private void AddEditProjectFiles()
        {
            if (!IsProject)
            {
                return;
            }

            //we'll use this to generate our XML for the references we add
            Assembly agentAssembly = Assembly.LoadFile(m_AgentFileNamePath);

            string message = string.Empty;

            try
            {
                foreach (FileInfo vsProject in m_ProjectFiles)
                {
                    XmlDocument vsProjectDocument = new XmlDocument { XmlResolver = null };
                    // Each project is handled on its own, so a failure in one is added to the
                    // message and the loop moves on.
                    try
                    {
                        vsProjectDocument.Load(vsProject.FullName);

                        XmlElement vsProjectRoot = vsProjectDocument.DocumentElement;
                        if (vsProjectRoot == null)
                        {
                            message += String.Format(CultureInfo.InvariantCulture,
                                "\n\nCould not find root XML Project node in {0}", vsProject.Name);
                            continue;
                        }

                        String vsProjectNamespaceValue = vsProjectRoot.Attributes.GetNamedItem("xmlns").Value;

                        XmlNamespaceManager vsProjectNameSpaceMangaer = new XmlNamespaceManager(vsProjectDocument.NameTable);
                        vsProjectNameSpaceMangaer.AddNamespace("vs", vsProjectNamespaceValue);

                        XmlNode agentNode = vsProjectDocument.SelectSingleNode(String.Format(CultureInfo.InvariantCulture,
                            "/vs:Project/vs:ItemGroup/vs:Content[contains(@Include,'{0}')]", AgentAssembly), vsProjectNameSpaceMangaer);

                        // An existing reference is recognised by either a strong-name Include
                        // starting "Garvatec.Agent," or a bare "Garvatec.Agent" Include.
                        XmlNode referenceNode = vsProjectDocument.SelectSingleNode(
                            "/vs:Project/vs:ItemGroup/vs:Reference[contains(@Include,'Garvatec.Agent,')]", vsProjectNameSpaceMangaer);
                        if (referenceNode == null)
                        {
                            referenceNode = vsProjectDocument.SelectSingleNode(
                                "/vs:Project/vs:ItemGroup/vs:Reference[@Include='Garvatec.Agent']", vsProjectNameSpaceMangaer);
                        }

                        // A reference is added only when the agent is neither a Content item nor a
                        // Reference already.
                        if ((agentNode == null) && (referenceNode == null))
                        {
                            //we need to add the agent to the project

                            //we use the first reference node we can find, or if none is found we add the itemgroup to the
                            //project. We could do this better, but it would be trickier, so we're good with this
                            referenceNode = vsProjectDocument.SelectSingleNode(
                                "/vs:Project/vs:ItemGroup/vs:Reference", vsProjectNameSpaceMangaer);
                            if (referenceNode != null)
                            {
                                // The new reference goes into the ItemGroup that already holds
                                // references.
                                referenceNode = referenceNode.ParentNode;
                            }

                            if (referenceNode == null)
                            {
                                //we're adding an item group so we're adding a reference if it doesn't already exist which
                                //is a pretty decent indication it isn't referenced either
                                XmlNode previousItemGroup = vsProjectDocument.SelectSingleNode(
                                    "/vs:Project/vs:ItemGroup", vsProjectNameSpaceMangaer);
                                referenceNode = vsProjectDocument.CreateElement("ItemGroup", vsProjectNamespaceValue);
                                if (previousItemGroup == null)
                                {
                                    vsProjectRoot.AppendChild(referenceNode);
                                }
    
                                else
                                {
                                    // A new ItemGroup is placed before the first existing one, or
                                    // at the end when the project has none.
                                    vsProjectRoot.InsertBefore(referenceNode, previousItemGroup);
                                }
                            }

                            //create an education reference XmlNode
                            XmlNode insertNode = vsProjectDocument.CreateElement("Reference", vsProjectNamespaceValue);
                            insertNode.Attributes.Append(vsProjectDocument.CreateAttribute("Include"));
                            // The Include holds the full assembly name, for example
                            // "Garvatec.Agent, Version=..., Culture=neutral, PublicKeyToken=...".
                            insertNode.Attributes["Include"].Value = agentAssembly.GetName().ToString();
                            XmlNode specificVersionNode = vsProjectDocument.CreateElement("SpecificVersion", vsProjectNamespaceValue);
                            // SpecificVersion False lets the reference resolve even if the agent
                            // assembly version later changes.
                            specificVersionNode.InnerText = "False";
                            insertNode.AppendChild(specificVersionNode);
                            XmlNode hintPath = vsProjectDocument.CreateElement("HintPath", vsProjectNamespaceValue);
                            // The HintPath points to the located agent file, so the build finds it
                            // without copying it into the project.
                            hintPath.InnerText = m_AgentFileNamePath;
                            insertNode.AppendChild(hintPath);

                            referenceNode.AppendChild(insertNode);
                        }

                        if (IsWebApp && (!string.IsNullOrEmpty(m_AgentWebFileNamePath)))
                        {
                            //We're building a web application, add Garvatec.Agent.Web as well

                            agentNode = vsProjectDocument.SelectSingleNode(String.Format(CultureInfo.InvariantCulture,
                                "/vs:Project/vs:ItemGroup/vs:Content[contains(@Include,'{0}')]", AgentWebAssembly), vsProjectNameSpaceMangaer);

                            // The contains test also matches any Include that has
                            // "Garvatec.Agent.Web" anywhere in it.
                            referenceNode = vsProjectDocument.SelectSingleNode(
                                "/vs:Project/vs:ItemGroup/vs:Reference[contains(@Include,'Garvatec.Agent.Web')]", vsProjectNameSpaceMangaer);

                            if ((agentNode == null) && (referenceNode == null))
                            {
                                //we need to add the agent web to the project

                                //we use the first reference node we can find, or if none is found we add the itemgroup to the
                                //project. We could do this better, but it would be trickier, so we're good with this
                                referenceNode = vsProjectDocument.SelectSingleNode(
                                    "/vs:Project/vs:ItemGroup/vs:Reference", vsProjectNameSpaceMangaer);
                                if (referenceNode != null)
                                {
                                    referenceNode = referenceNode.ParentNode;
                                }

                                if (referenceNode == null)
                                {
                                    //we're adding an item group so we're adding a reference if it doesn't already exist which
                                    //is a pretty decent indication it isn't referenced either
                                    XmlNode previousItemGroup = vsProjectDocument.SelectSingleNode(
                                        "/vs:Project/vs:ItemGroup", vsProjectNameSpaceMangaer);
                                    referenceNode = vsProjectDocument.CreateElement("ItemGroup", vsProjectNamespaceValue);
                                    if (previousItemGroup == null)
                                    {
                                        vsProjectRoot.AppendChild(referenceNode);
                                    }
    
                                    else
                                    {
                                        vsProjectRoot.InsertBefore(referenceNode, previousItemGroup);
                                    }
                                }

                                Assembly agentWebAssembly = Assembly.LoadFile(m_AgentWebFileNamePath);

                                //create an education reference XmlNode
                                XmlNode insertNode = vsProjectDocument.CreateElement("Reference", vsProjectNamespaceValue);
                                insertNode.Attributes.Append(vsProjectDocument.CreateAttribute("Include"));
                                insertNode.Attributes["Include"].Value = agentWebAssembly.GetName().ToString();
                                XmlNode specificVersionNode = vsProjectDocument.CreateElement("SpecificVersion", vsProjectNamespaceValue);
                                specificVersionNode.InnerText = "False";
                                insertNode.AppendChild(specificVersionNode);
                                XmlNode hintPath = vsProjectDocument.CreateElement("HintPath", vsProjectNamespaceValue);
                                hintPath.InnerText = m_AgentWebFileNamePath;
                                insertNode.AppendChild(hintPath);

                                referenceNode.AppendChild(insertNode);
                            }
                        }

                        // Only non-web projects get the packager, and only when some ItemGroup
                        // already holds a Reference; otherwise no packager item is added.
                        if ((!IsWebApp) && (!string.IsNullOrEmpty(m_PackagerFileNamePath)))
                        {
                            //we're adding a packager file to the project
                            XmlNode packagerNode = vsProjectDocument.SelectSingleNode(String.Format(CultureInfo.InvariantCulture,
                                "/vs:Project/vs:ItemGroup/vs:Content[contains(@Include,'{0}')]", PackagerAssembly), vsProjectNameSpaceMangaer);
                            if (packagerNode == null)
                            {
                                //we need to add the packager to the project

                                //we use the first reference node we can find, or if none is found we add the itemgroup to the
                                //project. We could do this better, but it would be trickier, so we're good with this
                                XmlNode referenceItemGroup = vsProjectDocument.SelectSingleNode(
                                    "/vs:Project/vs:ItemGroup/vs:Reference", vsProjectNameSpaceMangaer);
                                if (referenceItemGroup != null)
                                {
                                    XmlNode packagerItemGroup = referenceItemGroup.ParentNode;
                                    packagerNode = vsProjectDocument.CreateElement("Content", vsProjectNamespaceValue);
                                    packagerNode.Attributes.Append(vsProjectDocument.CreateAttribute("Include"));
                                    packagerNode.Attributes["Include"].Value = m_PackagerFileNamePath;
                                    XmlNode linkNode = vsProjectDocument.CreateElement("Link", vsProjectNamespaceValue);
                                    // The Link makes the packager appear under its own file name
                                    // in the project and CopyToOutputDirectory Always puts it next
                                    // to the built output.
                                    linkNode.InnerText = PackagerAssembly;
                                    packagerNode.AppendChild(linkNode);
                                    XmlNode copyNode = vsProjectDocument.CreateElement("CopyToOutputDirectory", vsProjectNamespaceValue);
                                    copyNode.InnerText = "Always";
                                    packagerNode.AppendChild(copyNode);

                                    packagerItemGroup.AppendChild(packagerNode);
                                }
                            }
                        }

                        //now we need to make sure the project file references the configuration file being edited as an EmbeddedResource

                        //we have to use the ProjectFile configuration file
                        string vsConfigExtension = (IsWebApp ? XPathProjectWebConfig : XPathProjectAppConfig);

                        XmlNode vsProjectConfigurationNode = vsProjectDocument.SelectSingleNode(vsConfigExtension,
                                                                                                vsProjectNameSpaceMangaer);

                        // The config file is added to the project only when no matching app.config
                        // or web.config item is present.
                        if (vsProjectConfigurationNode == null)
                        {
                            //the file isn't currently a reference of the project, so we need to add it

                            if (IsWebApp)
                            {
                                //For web applications, we make it a content file (if it isn't already)
                                XmlNode contentNode = vsProjectDocument.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Content",
                                                                                        vsProjectNameSpaceMangaer);
                                //if we locate an existing content file, we'll use the parent item group,
                                //otherwise we create one (below)
                                if (contentNode != null)
                                {
                                    contentNode = contentNode.ParentNode;
                                }
                                //if we don't find it, we need to create it 
                                if (contentNode == null)
                                {
                                    contentNode = vsProjectDocument.CreateElement("ItemGroup", vsProjectNamespaceValue);
                                    // A new ItemGroup for the config file goes at the end of the
                                    // project.
                                    vsProjectRoot.AppendChild(contentNode); //add this at the bottom of project
                                }

                                XmlNode newNode = vsProjectDocument.CreateElement("Content", vsProjectNamespaceValue);
                                newNode.Attributes.Append(vsProjectDocument.CreateAttribute("Include"));
                                // Only the file name is used, so the item is relative to the
                                // project directory.
                                newNode.Attributes["Include"].Value = m_ConfigFileInfo.Name;
                                contentNode.AppendChild(newNode);
                            }
                            else
                            {
                                //For non-web applications, we'll just include it as a generic item
                                //if we locate an existing compile file, we'll use the parent item group,
                                //otherwise we create one (below)
                                XmlNode compileNode = vsProjectDocument.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Compile",
                                                                                            vsProjectNameSpaceMangaer);

                                //if we don't find it, we need to create it
                                if (compileNode != null)
                                {
                                    compileNode = compileNode.ParentNode;
                                }
                                if (compileNode == null)
                                {
                                    compileNode = vsProjectDocument.CreateElement("ItemGroup", vsProjectNamespaceValue);
                                    vsProjectRoot.AppendChild(compileNode); //add this at the bottom of project
                                }

                                // For non-web projects the config file is added as a None item in
                                // the same ItemGroup as the compiled sources.
                                XmlNode newNode = vsProjectDocument.CreateElement("None", vsProjectNamespaceValue);
                                newNode.Attributes.Append(vsProjectDocument.CreateAttribute("Include"));
                                newNode.Attributes["Include"].Value = m_ConfigFileInfo.Name;
                                compileNode.AppendChild(newNode);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        message += String.Format(CultureInfo.InvariantCulture, "\n\nCould not update {0}\n{1}", vsProject.Name, ex);
                    }

                    // The project is saved even after an update error, so any changes made before
                    // the error are still written; a .bak copy is taken first.
                    try
                    {
                        //save backup
                        File.Copy(vsProject.FullName, vsProject.FullName + ".bak", true);
                        //save new project file
                        vsProjectDocument.Save(vsProject.FullName);
                    }
                    catch (Exception ex)
                    {
                        message += String.Format(CultureInfo.InvariantCulture, "\n\nCould not save {0}\n{1}", vsProject.Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                message += String.Format(CultureInfo.InvariantCulture, "\n\n{0}\n{0}", ex);
            }

            //see if we generated a message to report to the user
            if (!String.IsNullOrEmpty(message))
            {
                string failureMsg = "Unable to update related Visual Studio projects:" + message;
                // All per-project failures are reported together in one warning after every
                // project has been tried.
                MessageBox.Show(failureMsg, "Could Not Update Visual Studio Projects", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Removes the agent files from the target project
        /// </summary>
        private void RemoveAgentFiles()
        {
            if (string.IsNullOrEmpty(m_TargetFileNamePath))
            {
                throw new FileNotFoundException("No target file has been specified to configure.");
            }

            //determine our target directory
            string targetDirectory = Path.GetDirectoryName(m_TargetFileNamePath);

            if (IsWebApp)
            {
                targetDirectory = Path.Combine(targetDirectory, "Bin");
            }

            //If the application isn't a web application, remove Garvatec.Agent.dll from the project directory
            SafeFileRemove(Path.Combine(targetDirectory, AgentAssembly));

            //if the application is a web application, remove Garvatec.Agent.Web.dll from the Bin subdirectory
            SafeFileRemove(Path.Combine(targetDirectory, AgentWebAssembly));

            //if the application wasn't a web application, remove the monitor from the directory
            SafeFileRemove(Path.Combine(targetDirectory, PackagerAssembly));
        }

        /// <summary>
        /// Removes the garvatec configuration section groups from the project, returning the program to its 
        /// unconfigured state for configuration settings
        /// </summary>
        private void RemoveConfigSections()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            //get the configuration root node or create it if it doesn't exist
            XmlNode configurationNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
            if (configurationNode == null)
            {
                //there were no configuration values
                return;
            }

            //get the configuration sections node if it doesn't exist there are no values
            XmlNode configSectionsNode = configurationNode.SelectSingleNode(XPathConfigSections);
            if (configSectionsNode == null)
            {
                //it didn't exist at all
                return;
            }

            // get the garvatec section, if it doesn't exist there have is nothing to remove
            XmlNode garvatecNode = configSectionsNode.SelectSingleNode(XPathSectionGroup);
            // Only the garvatec sectionGroup is removed; the configSections element itself stays
            // even if it is now empty.
            if (garvatecNode != null)
            {
                configSectionsNode.RemoveChild(garvatecNode);
                garvatecNode = null;
            }
        }

        /// <summary>
        /// Removes the garvatec project file references from the target project file
        /// </summary>
        private void RemoveProjectFiles()
        {
            if (!IsProject)
            {
                return;
            }

            string message = string.Empty;

            try
            {
                foreach (FileInfo vsProject in m_ProjectFiles)
                {
                    XmlDocument vsProjectDocument = new XmlDocument { XmlResolver = null };
                    try
                    {
                        vsProjectDocument.Load(vsProject.FullName);

                        //need the namespace for the Visual Studio project document
                        XmlElement vsProjectRoot = vsProjectDocument.DocumentElement;
                        if (vsProjectRoot == null)
                        {
                            message += String.Format(CultureInfo.InvariantCulture,
                                                        "\n\nCould not find root XML Project node in {0}", vsProject.Name);
                            continue;
                        }

                        //need the namespace for the Visual Studio project document
                        string vsProjectNamespaceValue = vsProjectRoot.Attributes.GetNamedItem("xmlns").Value;

                        XmlNamespaceManager vsProjectNameSpaceMangaer =
                            new XmlNamespaceManager(vsProjectDocument.NameTable);
                        vsProjectNameSpaceMangaer.AddNamespace("vs", vsProjectNamespaceValue);

                        //first, look for the Garvatec.Agent files and remove it if located

                        XmlNode agentNode = vsProjectDocument.SelectSingleNode(
                            String.Format(CultureInfo.InvariantCulture,
                                            "/vs:Project/vs:ItemGroup/vs:Content[contains(@Include,'{0}')]", AgentAssembly),
                            vsProjectNameSpaceMangaer);
                        if (agentNode == null) //Add puts the agent in as a Reference item
                            agentNode = vsProjectDocument.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[contains(@Include,'Garvatec.Agent,')]", vsProjectNameSpaceMangaer);
                        if (agentNode != null) //The Garvatec.Agent file was located in the project
                        {
                            // find its containing ItemGroup and remove this one if it had no other children, which
                            // often indicates it is added by this tool exclusively.
                            XmlNode parentNode = agentNode.ParentNode;
                            // After the item is removed, its ItemGroup is also removed when it is
                            // left with no children.
                            parentNode.RemoveChild(agentNode);

                            if (!parentNode.HasChildNodes)
                            {
                                XmlNode grandParentNode = parentNode.ParentNode;
                                if (grandParentNode != null)
                                {
                                    grandParentNode.RemoveChild(parentNode);
                                }
                            }
                        }

                        //second, look for the Garvatec.Agent.Web file and remove it if located
                        agentNode = vsProjectDocument.SelectSingleNode(
                            String.Format(CultureInfo.InvariantCulture,
                                            "/vs:Project/vs:ItemGroup/vs:Content[contains(@Include,'{0}')]", AgentWebAssembly),
                            vsProjectNameSpaceMangaer);
                        if (agentNode == null) //Add puts the agent web in as a Reference item
                            agentNode = vsProjectDocument.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[contains(@Include,'Garvatec.Agent.Web')]", vsProjectNameSpaceMangaer);
                        if (agentNode != null) //The Garvatec.Agent.Web file was located in the project
                        {
                            // find its containing ItemGroup and remove this one if it had no other children, which
                            // often indicates it is added by this tool exclusively.
                            XmlNode parentNode = agentNode.ParentNode;
                            parentNode.RemoveChild(agentNode);

                            if (!parentNode.HasChildNodes)
                            {
                                XmlNode grandParentNode = parentNode.ParentNode;
                                if (grandParentNode != null)
                                {
                                    grandParentNode.RemoveChild(parentNode);
                                }
                            }
                        }

                        // third, look for the Garvatec.Packager file and remove it if located
                        agentNode = vsProjectDocument.SelectSingleNode(String.Format(CultureInfo.InvariantCulture,
                                                                                        "/vs:Project/vs:ItemGroup/vs:Content[contains(@Include,'{0}')]", PackagerAssembly),
                                                                                        vsProjectNameSpaceMangaer);
                        if (agentNode != null) //The packager file was located in the project
                        {
                            // find its containing ItemGroup and remove this one if it had no other children, which
                            // often indicates it is added by this tool exclusively.
                            XmlNode parentNode = agentNode.ParentNode;
                            parentNode.RemoveChild(agentNode);

                            if (!parentNode.HasChildNodes)
                            {
                                XmlNode grandParentNode = parentNode.ParentNode;
                                if (grandParentNode != null)
                                {
                                    grandParentNode.RemoveChild(parentNode);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        message += String.Format(CultureInfo.InvariantCulture, "\n\nCould not update {0}\n{1}", vsProject.Name, ex);
                    }

                    try
                    {
                        // Unlike the add path, no .bak copy is taken before the project is saved
                        // here.
                        vsProjectDocument.Save(vsProject.FullName);
                    }
                    catch (Exception ex)
                    {
                        message += String.Format(CultureInfo.InvariantCulture, "\n\nCould not save {0}\n{1}", vsProject.Name, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                message += String.Format(CultureInfo.InvariantCulture, "\n\n{0}\n{0}", ex);
            }

            //see if we generated a message to report to the user
            if (!String.IsNullOrEmpty(message))
            {
                string failureMsg = "Unable to remove Garvatec from all Visual Studio projects:" + message;
                // Failures from all projects are collected and shown together once the loop has
                // finished.
                MessageBox.Show(failureMsg, "Could Not Update Visual Studio Projects", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Removes the Garvatec configuration settings for Agents running in Web Apps to the open document configuration file
        /// </summary>
        private void RemoveAgentWeb()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            //get the configuration root node or create it if it doesn't exist
            XmlNode configurationNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
            if (configurationNode == null)
            {//it didn't exist at all
                return;
            }

            // The \\system.web section is where the ASP.NET information actually goes.
            // More Documentation on SystemWeb: http://msdn2.microsoft.com/en-us/library/c0cz278h.aspx
            XmlNode systemWebNode = configurationNode.SelectSingleNode(XPathWeb);
            // Each web entry is removed independently, so a partial earlier install is cleaned up
            // as far as it goes.
            if (systemWebNode != null)
            {
                //remove the garvatec http modules
                XmlNode httpModulesNode = systemWebNode.SelectSingleNode(XPathHttpModules);
                if (httpModulesNode != null)
                {
                    XmlNode garvatecAddNode = httpModulesNode.SelectSingleNode(XPathHttpModule);
                    if (garvatecAddNode != null)
                    {
                        httpModulesNode.RemoveChild(garvatecAddNode);
                    }
                }

                //remove the health monitoring elements (we don't use Event Email through the AspNetEmailEventProvider currently)
                //A node that enables you to configure health-monitoring settings. T his section determines how ASP.NET monitors health for your application.
                //Monitored types are "processes" and "webEvents".
                XmlNode healthMonitoringNode = systemWebNode.SelectSingleNode(XPathHealthMonitoring);
                // The healthMonitoring element and its lists are left in place even if they become
                // empty.
                if (healthMonitoringNode != null)
                {
                    //A node that configures a list of settings profiles that can be called by a rule.
                    XmlNode profilesNode = healthMonitoringNode.SelectSingleNode(XPathProfiles);
                    if (profilesNode != null)
                    {
                        XmlNode garvatecProfileNode = profilesNode.SelectSingleNode(XPathGarvatecProfile);
                        if (garvatecProfileNode != null)
                        {
                            profilesNode.RemoveChild(garvatecProfileNode);
                        }
                    }

                    //A node that configures a list of custom eventing providers.  A provider monitors events of a given type to log to a custom destination.
                    XmlNode providersNode = healthMonitoringNode.SelectSingleNode(XPathProviders);
                    if (providersNode != null)
                    {
                        XmlNode garvatecProviderNode = providersNode.SelectSingleNode(XPathGarvatecProvider);
                        if (garvatecProviderNode != null)
                        {
                            providersNode.RemoveChild(garvatecProviderNode);
                        }
                    }

                    //A node that configures a list of rules that map event classifications to event providers.  A rule determines how an event is logged.
                    XmlNode rulesNode = healthMonitoringNode.SelectSingleNode(XPathRules);
                    if (rulesNode != null)
                    {
                        XmlNode garvatecRuleNode = rulesNode.SelectSingleNode(XPathGarvatecRule);
                        if (garvatecRuleNode != null)
                        {
                            rulesNode.RemoveChild(garvatecRuleNode);
                        }
                    }
                }
            }

            //remove garvatec from the web.server node - if we could actually read this node it would be a nicer way 
            //to handle this, but VS2003-5 doesn't support it
            XmlNode webServerNode = configurationNode.SelectSingleNode(XPathWebServer);
            if (webServerNode != null)
            {
                XmlNode modulesNode = webServerNode.SelectSingleNode(XPathModules);
                if (modulesNode != null)
                {
                    XmlNode moduleNode = modulesNode.SelectSingleNode(XPathHttpModule);
                    if (moduleNode != null)
                    {
                        modulesNode.RemoveChild(moduleNode);
                    }
                }
            }
        }

        /// <summary>
        /// Remove the Garvatec trace listener necessary to implement the AutoLog from the open document configuration file
        /// </summary>
        private void RemoveTraceListener()
        {
            if (m_ConfigDocument == null)
            {
                throw new InvalidOperationException("There is no open configuration document to work with.");
            }

            //get the configuration root node or create it if it doesn't exist
            XmlNode configurationNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
            if (configurationNode == null)
            {
                //it didn't exist at all
                return;
            }

            //get the diagnostics node or create it if it doesn't exist
            XmlNode diagnosticsNode = configurationNode.SelectSingleNode(XPathDiagnostics);
            if (diagnosticsNode == null)
            {
                //it didn't exist
                return;
            }

            //get the trace node or create it if it doesn't exist
            XmlNode traceNode = diagnosticsNode.SelectSingleNode(XPathTrace);
            if (traceNode == null)
            {
                //it didn't exist
                return;
            }

            //get the listeners node or create it if it doesn't exist
            XmlNode listenersNode = traceNode.SelectSingleNode(XPathListeners);
            if (listenersNode == null)
            {
                //it didn't exist
                return;
            }

            //look for a garvatec node and remove it if present.
            XmlNode garvatecNode = listenersNode.SelectSingleNode(XPathListener);
            // Only the listener with the agent type is removed; other listeners and the trace
            // elements remain.
            if (garvatecNode != null)
            {
                listenersNode.RemoveChild(garvatecNode);
            }
        }

        /// <summary>
        /// Safely copies a file.  If the target file already exists, it will back up the existing file first
        /// and provide graceful error handling
        /// </summary>
        /// <param name="targetFileNamePath">The target (and destination) file to copy over</param>
        /// <param name="sourceFileNamePath">The source file to copy to the target</param>
        private static void SafeFileCopy(string targetFileNamePath, string sourceFileNamePath)
        {
            try
            {
                File.Copy(sourceFileNamePath, targetFileNamePath, true);
            }
            catch (Exception ex)
            {
                Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Unable to copy agent file to destination",
                            "While attempting to copy an agent file to is destination an exception was thrown, preventing the copy.  If the file does "
                            + "not already exist, this will fail the configuration attempt.\r\nSource File: '{0}'\r\nDestination File: '{1}'\r\nException: {2}",
                            sourceFileNamePath, targetFileNamePath, ex.Message);
                // A failed copy is tolerated when a file already exists at the path checked here,
                // and rethrown otherwise.
                if (!File.Exists(targetFileNamePath))
                {
                    //if the target file doesn't exist, this will be an issue, so rethrow it
                    throw;
                }
            }
        }

        /// <summary>
        /// Safely removes a file.  If the file doesn't exist, it will fully succeed.  If the file fails to delete
        /// it will not throw an exception.
        /// </summary>
        /// <param name="victimFileNamePath"></param>
        private static void SafeFileRemove(string victimFileNamePath)
        {
            try
            {
                // A missing file is not an error, and a file that cannot be deleted is only logged
                // as a warning, so removal never stops on a file.
                if (File.Exists(victimFileNamePath))
                {
                    File.Delete(victimFileNamePath);
                }
            }
            catch (Exception ex)
            {
                Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, null, "Unable to Remove Agent File",
                    "While attempting to delete the agent files from the target application an exception was thrown.\r\nAgent File: {0}",
                    victimFileNamePath);
            }
        }
    }
}
