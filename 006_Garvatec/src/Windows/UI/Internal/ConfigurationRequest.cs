/*
 * Applies or removes the Garvatec agent setup for one target: a config file, an executable, or a
 * C# or VB project. Setting TargetFileNamePath runs Load, which resets state, finds the related
 * config and project files, reads the project type and framework, and loads or builds the config
 * XML with an AgentConfiguration over its garvatec element. Execute then runs one of two chains.
 * The add/edit chain copies binaries or adds project references, declares config sections, adds
 * the trace listener, adds web entries for web apps and writes the settings; the remove chain
 * works in roughly the reverse order. Project files are written inside their own add and remove
 * steps, while the config document is written only by the final Save, so a target must be set
 * before Execute.
 */
namespace Garvatec.Windows.UI.Internal
{
  #region Using Directives

  using System;
  using System.Collections.Generic;
  using System.Configuration;
  using System.Globalization;
  using System.IO;
  using System.Reflection;
  using System.Text;
  using System.Windows.Forms;
  using System.Xml;

  using Garvatec.Agent;
  using Garvatec.Analyst.Data;
  using Garvatec.Monitor;

  using Microsoft.Win32;

  #endregion

  /// <summary>
  /// Provides details about a logging configuration request
  /// </summary>
  internal class ConfigurationRequest
  {
    #region Public Properties

    /// <summary>
    /// The category used when writing to Loupe with specific details about configuration requests.
    /// </summary>
    internal const string LogCategory = "Loupe.Configuration Wizard";

    /// <summary>
    /// The current configuration document.  Set the target file before accessing the configuration!
    /// </summary>
    public Garvatec.Monitor.AgentConfiguration Configuration
    { get { return m_Configuration; } }

    /// <summary>
    /// The target file we need to configure.  Could be a project file or configuration file.
    /// </summary>
    public string TargetFileNamePath
    {
      get { return m_TargetFileNamePath; }
      // Assigning runs a full Load, which clears earlier results and can throw
      // ApplicationException for an unsupported extension. The backing field is written inside
      // Load before any checks, so the getter returns the new path even when Load fails.
      set { Load(value); }
    }

    /// <summary>
    /// Retrieves the configuration file that was found (or should be) if identified.
    /// </summary>
    public FileInfo ConfigFile
    { get { return m_ConfigFileInfo; } }

    /// <summary>
    /// The collection of project files found correlated to the target file, if any.
    /// </summary>
    public List<FileInfo> ProjectFiles
    { get { return m_ProjectFiles; } }

    /// <summary>
    /// The operation (such as Add, Remove or Edit) being performed with this configuration request.
    /// </summary>
    public ConfigurationOperation Operation { get; set; }

    /// <summary>
    /// True if we should override the default application version, name and description.
    /// </summary>
    public bool OverrideProductValues { get; set; }

    /// <summary>
    /// True if the identified target has already been configured for the agent.
    /// </summary>
    public bool AgentConfigured { get; private set; }

    /// <summary>
    /// True if the target identified is a web application.
    /// </summary>
    public bool IsWebApp { get; private set; }

    /// <summary>
    /// True if the target identified is a project, specifically a web site.
    /// </summary>
    public bool IsProject { get; private set; }

    /// <summary>
    /// The framework version configured for this project or target application, if specified.
    /// </summary>
    public Version TargetFramework { get; set; }

    /// <summary>
    /// True if this client has an SDS connection found in the Loupe data store.
    /// </summary>
    public bool ClientHasSdsConnection { get; private set; }

    #endregion

    #region Private Fields

    /// <summary>
    /// Relative to the folder of the running executable; FindBestFileLocation tries it only after
    /// looking beside the executable itself.
    /// </summary>
    private const string RedistDirectory = @"..\SDK\Redist";

    private const string AgentAssembly = "Garvatec.Agent.dll";
    private const string PackagerAssembly = "Garvatec.Packager.exe";
    private const string Packager40Assembly = "Garvatec.Packager.NET40.exe";
    private const string AgentWebAssembly = "Garvatec.Agent.Web.dll";

    /// <summary>
    /// These names are relative paths: each is evaluated with SelectSingleNode on the node found
    /// one level up, so each names a direct child element.
    /// </summary>
    private const string XPathConfiguration = "configuration";
    private const string XPathConfigSections = "configSections";
    private const string XPathSectionGroup = "sectionGroup[@name='garvatec']";

    private const string XPathDiagnostics = "system.diagnostics";
    private const string XPathTrace = "trace";
    private const string XPathListeners = "listeners";
    /// <summary>
    /// XPath 1.0 has no lower-case function, so translate maps A-Z to a-z on the attribute before
    /// contains, making the match case-insensitive. It also catches assembly-qualified type strings
    /// that merely contain the type name. The other translate patterns below work the same way.
    /// </summary>
    private const string XPathListener = "add[contains(translate(@type,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'), 'garvatec.agent.loglistener')]";

    private const string XPathWeb = "system.web";
    private const string XPathHttpModules = "httpModules";
    private const string XPathHealthMonitoring = "healthMonitoring";
    private const string XPathProfiles = "profiles";
    private const string XPathProviders = "providers";
    private const string XPathRules = "rules";

    private const string XPathWebServer = "system.webServer";
    private const string XPathModules = "modules";

    private const string XPathGarvatecProvider = "add[contains(translate(@type,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'), 'garvatec.agent.web.garvateceventprovider')]";
    private const string XPathGarvatecProfile = "add[contains(translate(@name,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'garvatecprofile')]";
    private const string XPathGarvatecRule = "add[contains(translate(@provider,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'garvatec')]";
    private const string XPathHttpModule = "add[contains(translate(@type,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'garvatec.agent.web.requesttrackingmodule')]";

    /// <summary>
    /// The vs prefix is bound at run time to whatever xmlns the project's root element declares, so
    /// these paths only match elements in that default namespace.
    /// </summary>
    private const string XPathProjectAppConfig = "/vs:Project/vs:ItemGroup/vs:None[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'app.config')]";
    private const string XPathProjectWebConfig = "/vs:Project/vs:ItemGroup/vs:Content[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'web.config')]";

    /// <summary>
    /// Some projects use the singular element name, so Load tries ProjectTypeGuids first and falls
    /// back to ProjectTypeGuid.
    /// </summary>
    private const string XPathProjectTypeGuid = "/vs:Project/vs:PropertyGroup/vs:ProjectTypeGuid";
    private const string XPathProjectTypeGuids = "/vs:Project/vs:PropertyGroup/vs:ProjectTypeGuids";
    private const string XPathTargetFramework = "/vs:Project/vs:PropertyGroup/vs:TargetFrameworkVersion";

    private const string XPathGarvatec = "garvatec";

    /// <summary>
    /// Compared with the project's type GUID text after ToUpperInvariant, so these constants must
    /// stay upper case for Contains to match.
    /// </summary>
    private const string VSProjectTypeWebApplication = "{349C5851-65DF-11DA-9384-00065B846F21}";
    private const string VSProjectTypeWebSite = "{E24C65DC-7377-472B-9ABA-BC803B73C61A}";

    /// <summary>
    /// Set once by the constructor from FindBestFileLocation; all four are non-empty after
    /// construction because the constructor throws otherwise.
    /// </summary>
    private readonly string m_AgentFileNamePath;
    private readonly string m_AgentWebFileNamePath;
    private readonly string m_PackagerFileNamePath;
    private readonly string m_Packager40FileNamePath;
    /// <summary>
    /// Built in Load over the garvatec element of m_ConfigDocument and written back into that
    /// element by AddEditConfiguration; null until a target has loaded.
    /// </summary>
    private Garvatec.Monitor.AgentConfiguration m_Configuration;
    private string m_TargetFileNamePath;
    /// <summary>
    /// The reference is readonly, but Load clears and refills the list each time; a non-empty list
    /// is what makes Load set IsProject.
    /// </summary>
    private readonly List<FileInfo> m_ProjectFiles = new List<FileInfo>();
    private FileInfo m_ConfigFileInfo;
    /// <summary>
    /// In-memory config XML; every add and remove step edits this one document, and only Save
    /// writes it to m_ConfigFileInfo.
    /// </summary>
    private XmlDocument m_ConfigDocument;
    /// <summary>
    /// Optional server settings from the second constructor; Load copies them into a target's
    /// configuration only when the packager may use a server and the target defines no server of
    /// its own.
    /// </summary>
    private Garvatec.Messaging.ServerConfiguration m_ExistingServerConfig;

    #endregion

    #region Construction

    /// <summary>
    /// Creates a NEW logging configuration request instance, locating the agent and packager files to distribute.
    /// </summary>
    public ConfigurationRequest()
    {
      // Each file is looked up beside the running executable and then in the redist folder; a null
      // result means neither place had it.
      m_AgentFileNamePath = FindBestFileLocation(AgentAssembly);
      m_AgentWebFileNamePath = FindBestFileLocation(AgentWebAssembly);
      m_PackagerFileNamePath = FindBestFileLocation(PackagerAssembly);
      m_Packager40FileNamePath = FindBestFileLocation(Packager40Assembly);

      // All four binaries must be present up front, so a request that gets past construction can
      // copy or reference any of them later.
      if (String.IsNullOrEmpty(m_AgentFileNamePath) || String.IsNullOrEmpty(m_AgentWebFileNamePath) || String.IsNullOrEmpty(m_PackagerFileNamePath) || String.IsNullOrEmpty(m_Packager40FileNamePath))
      {
        throw new FileNotFoundException("Unable to find the Loupe Agent, Web Agent, or Packager in an expected directory, so it isn't possible to configure applications.");
      }
    }

    /// <summary>
    /// Creates a NEW logging configuration request instance, initializing the packager and server configuration information from an existing one.
    /// </summary>
    /// <param name="existingServerConfig"></param>
    public ConfigurationRequest(Garvatec.Messaging.ServerConfiguration existingServerConfig)
      : this()
    {
      // The chained parameterless constructor has already run, so the file lookup and its
      // exception happen before this assignment; the value only matters to Loads that follow.
      m_ExistingServerConfig = existingServerConfig;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Generate a best-effort at a configuration report listing the various settings.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
      // Reads state only, so it can be called before a target is set; the path then shows as empty
      // and no project files are listed.
      var output = new StringBuilder(1024);

      output.AppendFormat("Operation: {0}\r\n", Operation);
      output.AppendFormat("Override Product Values: {0}\r\n", OverrideProductValues);
      output.AppendFormat("Agent Configured: {0}\r\n", AgentConfigured);
      output.AppendFormat("Is Web App: {0}\r\n", IsWebApp);
      output.AppendFormat("Is Project: {0}\r\n", IsProject);
      output.AppendFormat("Configuration File: {0}\r\n", m_TargetFileNamePath);

      if (m_ProjectFiles == null || m_ProjectFiles.Count == 0)
      {
        output.AppendLine("Project Files Found: No project files found");
      }
      else
      {
        output.AppendLine("Project Files Found:");
        foreach (FileInfo projectFile in m_ProjectFiles)
        {
          output.AppendFormat("1: {0}\r\n", projectFile.FullName);
        }
      }

      output.AppendFormat("Agent File: {0}\r\n", m_AgentFileNamePath);
      output.AppendFormat("Web Agent File: {0}\r\n", m_AgentWebFileNamePath);
      output.AppendFormat("Packager File: {0}\r\n", m_PackagerFileNamePath);
      output.AppendFormat("Packager 4.0 File: {0}\r\n", m_Packager40FileNamePath);

      return output.ToString();
    }

    /// <summary>
    /// Applies this request to the targeted project or application
    /// </summary>
    public void Execute()
    {
      // The ToString report goes into the details, so the log records the request state before any
      // file is touched.
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Starting to execute configuration change request", "Executing Configuration Change Request.  Configuration:\r\n{0}", ToString());

      // Removal strips config entries first and then deletes files or project entries. Adding
      // works the other way round, placing files or references before writing config that points
      // at them. The web steps run only when Load marked the target as a web app.
      if (Operation == ConfigurationOperation.Remove)
      {
        RemoveConfiguration();
        if (IsWebApp)
        {
          RemoveAgentWeb();
        }
        RemoveTraceListener();
        RemoveConfigSections();
        // Projects lose their reference entries; a bare config or exe target has the binaries
        // deleted from its folder (or its Bin subfolder for web apps) instead.
        if (IsProject)
        {
          RemoveProjectFiles();
        }
        else
        {
          RemoveAgentFiles();
        }
      }
      else if (Operation == ConfigurationOperation.Add || Operation == ConfigurationOperation.Edit)
      {
        if (IsProject)
        {
          AddEditProjectFiles();
        }
        else
        {
          AddAgentFiles();
        }
        AddEditConfigSections();
        AddEditTraceListener();
        if (IsWebApp)
        {
          AddEditAgentWeb();
        }
        AddEditConfiguration();
      }

      // Runs for every operation value, so an operation other than Remove, Add or Edit still
      // writes back the loaded document, including any empty garvatec element that Load created.
      Save();
    }

    #endregion

    #region Private and Internal Methods

    /// <summary>
    /// Given a filename, locate the best copy in the expected location(s) and return a proper path to it.  Does not verify that all paths exist!
    /// </summary>
    /// <param name="fileName"></param>
    /// <returns></returns>
    private string FindBestFileLocation(string fileName)
    {
      string directoryName;
      string result = null;

      // Application.ExecutablePath is the wizard's own executable, so lookups are relative to
      // where it is installed, not to the current directory.
      directoryName = Path.GetDirectoryName(Application.ExecutablePath);

      //first look next to us (current directory)
      string candidate = Path.Combine(directoryName, fileName);
      if (File.Exists(candidate))
      {
        result = candidate;
      }
      else
      {
        //now try the expected redist folder.
        candidate = Path.Combine(directoryName, RedistDirectory);
        // Path.Combine keeps the .. segment as text and File.Exists resolves it, e.g. <exe
        // folder>\..\SDK\Redist\Garvatec.Agent.dll points into an SDK folder beside the
        // executable's folder.
        candidate = Path.Combine(candidate, fileName);
        if (File.Exists(candidate))
        {
          result = candidate;
        }
      }

      // Null when neither location has the file; the constructor treats that as fatal.
      return result;
    }

    /// <summary>
    /// Saves all pending changes to the open projects.
    /// </summary>
    private void Save()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Saving configuration file changes", null);

      // Both are set by any Load that completes, so nothing is written only when no target has
      // been loaded.
      if (m_ConfigDocument != null && m_ConfigFileInfo != null)
      {
        //make a backup
        if (m_ConfigFileInfo.Exists)
        {
          // The .bak copy is overwritten on every save, so it holds the file as it was just before
          // the latest save.
          m_ConfigFileInfo.CopyTo(m_ConfigFileInfo.FullName + ".bak", true);
        }
        

        // save the target file
            using (var fs = m_ConfigFileInfo.OpenWrite())
            {
                m_ConfigDocument.Save(fs);
                // OpenWrite does not truncate an existing file, so a shorter new document would
                // leave old bytes after it; SetLength(Position) cuts the file at the end of the
                // new content.
                fs.SetLength(fs.Position);
            }
      }
    }

    /// <summary>
    /// Populates this request with information based on the selected application's setup
    /// </summary>
    /// <param name="targetFileNamePath"> </param>
    private void Load(string targetFileNamePath)
    {
      // Reset state first so a failed or partial load never mixes data from a previous target with
      // the new one. TargetFramework is not reset here, so it can carry over from an earlier target.
      AgentConfigured = false;
      IsWebApp = false;
      IsProject = false;
      m_Configuration = null;
      m_ConfigDocument = null;
      m_ConfigFileInfo = null;
      m_ProjectFiles.Clear();
      // Stored before validation, so TargetFileNamePath reports the new value even when the
      // extension check below throws.
      m_TargetFileNamePath = targetFileNamePath;

      // GetDirectoryName returns null for a root path and an empty string for a bare file name, so
      // the current directory is substituted only in the null case.
      string directoryName = Path.GetDirectoryName(targetFileNamePath) ?? Directory.GetCurrentDirectory();
      string targetFileName = Path.GetFileName(targetFileNamePath);
      // Lower-cased so the switch also matches forms such as .CONFIG or .Exe.
      string extension = Path.GetExtension(targetFileNamePath).ToLowerInvariant();

      switch (extension)
      {
        // A config file brings in every .vbproj and .csproj in its folder, and those projects then
        // decide IsProject, IsWebApp and TargetFramework.
        case ".config":
          //we locate the associated project file(s)
          m_ConfigFileInfo = new FileInfo(Path.Combine(directoryName, targetFileName));
          AddProjectFiles(m_ProjectFiles, directoryName);
          break;
        case ".exe":
          //an executable to attempt to find an associated config file in
          m_ConfigFileInfo = new FileInfo(Path.Combine(directoryName, targetFileName + ".config"));
          break;
        case ".csproj":
          //this is a project file, let's look in the containing directory for a config file
          m_ProjectFiles.Add(new FileInfo(Path.Combine(directoryName, targetFileName)));
          break;
        case ".vbproj":
          m_ProjectFiles.Add(new FileInfo(Path.Combine(directoryName, targetFileName)));
          break;
        default:
          // Thrown after the reset, so the request is left with no target data from an earlier
          // load.
          throw new ApplicationException("The target file must be a project, Config file, or executable\r\nInvalid path: " + targetFileNamePath);
      }

      // With several projects, IsWebApp becomes true if any one of them is a web project, and each
      // overwrites TargetFramework, so the last project in the list decides it.
      if (m_ProjectFiles.Count > 0)
      {
        //we have at least one project file, at least one of which must be the web site or executable project file.
        IsProject = true;
        foreach (FileInfo projectFile in m_ProjectFiles)
        {
          try
          {
            // load the document
            XmlDocument project = new XmlDocument();
            project.Load(projectFile.FullName);

            XmlElement projectElement = project.DocumentElement;
            if (projectElement != null)
            {
              // A root element without an xmlns attribute makes GetNamedItem return null and this
              // line throw; the catch below logs that and moves on to the next project.
              string nsProject = projectElement.Attributes.GetNamedItem("xmlns").Value;
              // create document namespace manager
              XmlNamespaceManager ns = new XmlNamespaceManager(project.NameTable);
              ns.AddNamespace("vs", nsProject);
              XmlNode projectGuidNode = project.SelectSingleNode(XPathProjectTypeGuids, ns);
              if (projectGuidNode == null)
              {
                projectGuidNode = project.SelectSingleNode(XPathProjectTypeGuid, ns);
              }

              if (projectGuidNode != null && !String.IsNullOrEmpty(projectGuidNode.InnerText))
              {
                // Upper-cased so the comparison with the upper-case type GUID constants ignores
                // how the project file cases them.
                string projectGuids = projectGuidNode.InnerText.ToUpperInvariant();
                if (projectGuids.Contains(VSProjectTypeWebApplication) || projectGuids.Contains(VSProjectTypeWebSite))
                {
                  IsWebApp = true;
                }
              }
              // The first TargetFrameworkVersion in document order wins when several
              // PropertyGroups define one.
              XmlNode frameworkVersionNode = project.SelectSingleNode(XPathTargetFramework, ns);
              string fxVersion = null;
              if (frameworkVersionNode != null)
              {
                fxVersion = frameworkVersionNode.InnerText;
              }
              // A missing or blank TargetFrameworkVersion is treated as 2.0.
              if (String.IsNullOrWhiteSpace(fxVersion))
              {
                TargetFramework = new Version(2, 0);
              }
              else
              {
                // Strips a leading or trailing v, e.g. "v4.5" becomes "4.5" and parses to Version
                // 4.5. Text that still fails to parse, such as "4" with no minor part, also falls
                // back to 2.0.
                fxVersion = fxVersion.Trim(new[] { 'v', 'V' });
                Version version;
                if (Version.TryParse(fxVersion, out version))
                {
                  TargetFramework = version;
                }
                else
                {
                  TargetFramework = new Version(2, 0);
                }
              } 
            }
          }
          catch (Exception ex)
          {
            // Failures are logged and swallowed per project, so one unreadable project does not
            // stop the load; the flags simply keep the values they already had.
            Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Configuration Wizard", "Unable to determine project types of Visual Studio Project", "While attempting to determine the project types of the visual studio project an exception was thrown:\r\n{0}", ex.Message);
          }
        }
      }
      else if (m_ConfigFileInfo != null)
      {
        //no project file, we guess based on whether the config file is a web config or not.
        IsWebApp = m_ConfigFileInfo.Name.Equals("web.config", StringComparison.OrdinalIgnoreCase);
        // Only the file name decides IsWebApp here, so web.config is treated as a web app and any
        // other name, including MyApp.exe.config, as a plain application. The fixed 4.0 framework
        // makes AddAgentFiles copy the NET40 packager.
        TargetFramework = new Version(4,0); //can only edit exe config with 4 framework agent.
      }


      if (m_ConfigFileInfo == null)
      {
        // if there's no config file, it means we didn't find one by either an associated app/web.config next to 
        // a project, or an ancestor project next to an exe.  Let's fall back to the standard expected config file(s)
        if (IsProject)
        {
          // For a project target this always yields a file, e.g. <project folder>\web.config for a
          // web project or <project folder>\App.config otherwise; the file may not exist yet.
          m_ConfigFileInfo = new FileInfo(Path.Combine(directoryName, IsWebApp ? "web.config" : "App.config"));
        }
        else
        {
          throw new ApplicationException("Unable to determine the appropriate configuration file for the provided file.\r\nThe target file must be a project, Config file, or executable\r\nInvalid path: " + targetFileNamePath);
        }
      }

      // load the document
      m_ConfigDocument = new XmlDocument();

      {
        // Loading throws on malformed XML, and that exception escapes Load and the
        // TargetFileNamePath setter.
        if (m_ConfigFileInfo.Exists)
        {
          m_ConfigDocument.Load(m_ConfigFileInfo.FullName);
          // An existing garvatec element under the root configuration element marks the target as
          // already configured, and its settings are read from it.
          XmlNode garvatecNode = m_ConfigDocument.SelectSingleNode("/configuration/garvatec");
          if (garvatecNode != null)
          {
            m_Configuration = new Garvatec.Monitor.AgentConfiguration(garvatecNode);
            AgentConfigured = true;
          }
        }
        else
        {
          //Create a basic document
          XmlDeclaration declaration = m_ConfigDocument.CreateXmlDeclaration("1.0", "utf-8", null);
          // A missing file is replaced in memory by a declaration and an empty configuration root;
          // nothing is written until Save, which then creates the file.
          XmlElement config = m_ConfigDocument.CreateElement(XPathConfiguration);
          m_ConfigDocument.InsertBefore(declaration, m_ConfigDocument.DocumentElement);
          m_ConfigDocument.AppendChild(config);
        }

        // Reached when the file was new or had no garvatec element. AddOrGetGarvatecNode then
        // appends an empty one, and the defaults below apply only to such fresh configurations,
        // never to an existing one.
        if (m_Configuration == null)
        {
          XmlNode garvatecNode = AddOrGetGarvatecNode();
          m_Configuration = new Garvatec.Monitor.AgentConfiguration(garvatecNode);
          m_Configuration.Packager.AllowEmail = false;
          m_Configuration.Server.AutoSendSessions = true;
          m_Configuration.Server.SendAllApplications = true;
        }

        var publisher = m_Configuration.Publisher;

        // True as soon as any one of product name, application name, description or version is
        // already set in the publisher settings.
        if (String.IsNullOrEmpty(publisher.ProductName) && String.IsNullOrEmpty(publisher.ApplicationName) && String.IsNullOrEmpty(publisher.ApplicationDescription) && publisher.ApplicationVersion == (Version)(null))
        {
          OverrideProductValues = false;
        }
        else
        {
          OverrideProductValues = true;
        }

        //If we don't already have a server configuration AND we have an existing one AND we don't already have a server configuration AND we didn't get one from our
        //parent, overlay our exiting server configuration from the agent library.
        var server = m_Configuration.Server;
        var packager = m_Configuration.Packager;
        // The client's existing server settings are offered only when the packager may use a
        // server and the second constructor supplied them.
        if (packager.AllowServer && m_ExistingServerConfig != null)
        {
          var serverSettingDefined = false;

          // What counts as already configured depends on the mode: a customer name for the hosted
          // service, or a server name otherwise. An empty value in the active mode lets
          // server.Load apply the existing client settings.
          if (server.UseGarvatecService)
          {
            if (!String.IsNullOrEmpty(server.CustomerName)) 
            {
              serverSettingDefined = true;
            }
          }
          else
          {
            if (!String.IsNullOrEmpty(server.Server))
            {
              serverSettingDefined = true;
            }
          }


          if (!serverSettingDefined)
          {
            //There's no server setup in this Garvatec configuration, but we have one in the local client, so we should initialize it.
            server.Load(m_ExistingServerConfig);
          }
        }
      }
    }

    /// <summary>
    /// Adds the Visual Studio project files found in the specified directory to the list of project files.
    /// </summary>
    private static void AddProjectFiles(List<FileInfo> projectFiles, string directoryName)
    {
      // Visual Basic projects are listed before C# projects; GetFiles with a pattern searches only
      // this folder, not its subfolders.
      DirectoryInfo directoryInfo = new DirectoryInfo(directoryName);
      projectFiles.AddRange(directoryInfo.GetFiles("*.vbproj"));
      projectFiles.AddRange(directoryInfo.GetFiles("*.csproj"));
    }

    /// <summary>
    /// Adds the agent binaries to the target application
    /// </summary>
    private void AddAgentFiles()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding agent binaries to target application", null);

      if (String.IsNullOrEmpty(m_AgentFileNamePath))
      {
        throw new FileNotFoundException("Unable to find the agent redistribution files");
      }

      if (String.IsNullOrEmpty(m_TargetFileNamePath))
      {
        throw new FileNotFoundException("No target file has been specified to configure.");
      }

      // Binaries go beside the target file, or into a Bin subfolder for web apps, e.g. a target of
      // <site>\web.config sends the agent to <site>\Bin.
      string directoryName = Path.GetDirectoryName(m_TargetFileNamePath);
      if (IsWebApp)
      {
        directoryName = Path.Combine(directoryName, "Bin");
      }

      SafeFileCopy(m_AgentFileNamePath, Path.Combine(directoryName, AgentAssembly));
      if (IsWebApp)
      {
        // Web apps get the web agent and no packager; every other target gets exactly one
        // packager.
        SafeFileCopy(m_AgentWebFileNamePath, Path.Combine(directoryName, AgentWebAssembly));
      }
      else
      {
        if (TargetFramework.Major >= 4)
        {
          // The NET40 build is copied under the plain packager file name, so the target has a
          // single packager file and RemoveAgentFiles can delete either build by that one name.
          SafeFileCopy(m_Packager40FileNamePath, Path.Combine(directoryName, PackagerAssembly));
        }
        else
        {
          SafeFileCopy(m_PackagerFileNamePath, Path.Combine(directoryName, PackagerAssembly));
        }
      }
    }

    /// <summary>
    /// Adds the agent binaries to the visual studio project
    /// </summary>
    private void AddEditProjectFiles()
    {
      if (!IsProject)
      {
        return;
      }

      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding agent binaries to Visual Studio project files", null);

      // The agent is loaded only to read its full assembly name for the Reference Include. The
      // call sits outside the try blocks, so a failure here propagates to Execute instead of being
      // collected into the error dialog.
      Assembly agentAssembly = Assembly.LoadFile(m_AgentFileNamePath);
      // Messages from every project are gathered here and shown once at the end, so one bad
      // project does not stop the others from being updated.
      string errors = String.Empty;
      try
      {
        foreach (FileInfo projectFile in m_ProjectFiles)
        {
          // load the document
          XmlDocument project = new XmlDocument();

          try
          {
            project.Load(projectFile.FullName);

            XmlElement projectElement = project.DocumentElement;
            if (projectElement == null)
            {
              errors += String.Format(CultureInfo.InvariantCulture, "\n\nCould not find root XML Project node in {0}", projectFile.Name);
              continue;
            }

            string nsProject = projectElement.Attributes.GetNamedItem("xmlns").Value;

            // create document namespace manager
            XmlNamespaceManager ns = new XmlNamespaceManager(project.NameTable);
            ns.AddNamespace("vs", nsProject);

            XmlNode node;
            // An agent listed as a Content item also counts as present, so no Reference is added
            // beside it.
            node = project.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/vs:Project/vs:ItemGroup/vs:Content[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'{0}')]", AgentAssembly.ToLowerInvariant()), ns);
            // A reference counts as already present either as a strong name starting
            // "garvatec.agent," or as the bare name "garvatec.agent", both compared
            // case-insensitively. The comma keeps "garvatec.agent.web" from matching here.
            var existingRef = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'garvatec.agent,')]", ns);
            if (existingRef == null)
            {
              existingRef = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='garvatec.agent']", ns);
            }
            if (node == null && existingRef == null)
            {
              // A new Reference joins the ItemGroup that holds the first existing Reference. If
              // there is none, a new ItemGroup goes before the first existing ItemGroup, or is
              // appended when the project has no ItemGroup at all.
              XmlNode itemGroupNode = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference", ns);
              if (itemGroupNode != null)
              {
                itemGroupNode = itemGroupNode.ParentNode;
              }
              if (itemGroupNode == null)
              {
                XmlNode temp = project.SelectSingleNode("/vs:Project/vs:ItemGroup", ns);
                // This ItemGroup is created in the project namespace, like the Reference
                // element added to it.
                itemGroupNode = project.CreateElement("ItemGroup", nsProject);

                if (temp == null)
                {
                  projectElement.AppendChild(itemGroupNode);
                }
                else
                {
                  projectElement.InsertBefore(itemGroupNode, temp);
                }
              }

              XmlNode contentNode = project.CreateElement("Reference", nsProject);

              contentNode.Attributes.Append(project.CreateAttribute("Include"));
              // GetName().ToString() gives the full display name with version, culture and public
              // key token, which starts with "Garvatec.Agent," and so is found by the comma test
              // above on later runs.
              contentNode.Attributes["Include"].Value = agentAssembly.GetName().ToString();

              XmlNode linkNode = project.CreateElement("SpecificVersion", nsProject);
              // SpecificVersion False lets the build resolve a different agent version than the
              // one named; HintPath is the absolute path of the agent found at construction.
              linkNode.InnerText = "False";

              contentNode.AppendChild(linkNode);

              XmlNode copyNode = project.CreateElement("HintPath", nsProject);
              copyNode.InnerText = m_AgentFileNamePath;

              contentNode.AppendChild(copyNode);

              itemGroupNode.AppendChild(contentNode);
            }

            if (IsWebApp && !String.IsNullOrEmpty(m_AgentWebFileNamePath))
            {
              node = project.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/vs:Project/vs:ItemGroup/vs:Content[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'{0}')]", AgentWebAssembly.ToLowerInvariant()), ns);
              // Without a trailing comma this matches both the strong and the bare name of the web
              // agent.
              existingRef = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'garvatec.agent.web')]", ns);
              if (node == null && existingRef == null)
              {
                XmlNode itemGroupNode = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference", ns);
                if (itemGroupNode != null)
                {
                  itemGroupNode = itemGroupNode.ParentNode;
                }
                if (itemGroupNode == null)
                {
                  XmlNode temp = project.SelectSingleNode("/vs:Project/vs:ItemGroup", ns);
                  itemGroupNode = project.CreateElement("ItemGroup", nsProject);

                  if (temp == null)
                  {
                    projectElement.AppendChild(itemGroupNode);
                  }
                  else
                  {
                    projectElement.InsertBefore(itemGroupNode, temp);
                  }
                }

                Assembly assembly = Assembly.LoadFile(m_AgentWebFileNamePath);

                XmlNode contentNode = project.CreateElement("Reference", nsProject);

                contentNode.Attributes.Append(project.CreateAttribute("Include"));
                contentNode.Attributes["Include"].Value = assembly.GetName().ToString();

                XmlNode linkNode = project.CreateElement("SpecificVersion", nsProject);
                linkNode.InnerText = "False";

                contentNode.AppendChild(linkNode);

                XmlNode locateNode = project.CreateElement("HintPath", nsProject);
                locateNode.InnerText = m_AgentWebFileNamePath;

                contentNode.AppendChild(locateNode);

                itemGroupNode.AppendChild(contentNode);
              }
            }

            // Only non-web projects get the packager, added as a Content item that is copied to
            // the output folder when newer.
            if (!IsWebApp && !String.IsNullOrEmpty(m_PackagerFileNamePath))
            {
              node = project.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/vs:Project/vs:ItemGroup/vs:Content[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'{0}')]", Path.GetFileNameWithoutExtension(PackagerAssembly).ToLowerInvariant()), ns);
              if (node == null)
              {
                // add the packager exe
                var existingNode = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference", ns);
                // The packager item goes into the ItemGroup of the first Reference; a project with
                // no Reference gets no packager item at all.
                if (existingNode != null)
                {
                  XmlNode itemGroupNode = existingNode.ParentNode;

                  XmlNode contentNode = project.CreateElement("Content", nsProject);

                  contentNode.Attributes.Append(project.CreateAttribute("Include"));
                  // The framework major version picks the packager: 4 or later uses the NET40
                  // build under its own link name. Both are detected by the packager name without
                  // its extension, so either one is found again on a later run.
                  contentNode.Attributes["Include"].Value = (TargetFramework.Major >= 4 ? m_Packager40FileNamePath : m_PackagerFileNamePath);

                  XmlNode linkNode = project.CreateElement("Link", nsProject);
                  linkNode.InnerText = (TargetFramework.Major >= 4 ? Packager40Assembly : PackagerAssembly);

                  contentNode.AppendChild(linkNode);

                  XmlNode copyNode = project.CreateElement("CopyToOutputDirectory", nsProject);
                  copyNode.InnerText = "PreserveNewest";

                  contentNode.AppendChild(copyNode);

                  itemGroupNode.AppendChild(contentNode);
                }
              }
            }

            // add the target config file
            string xpath = IsWebApp ? XPathProjectWebConfig : XPathProjectAppConfig;
            // The config file is looked for as a None item (App.config) or a Content item
            // (web.config) whose Include contains that name in any case.
            node = project.SelectSingleNode(xpath, ns);
            if (node == null)
            {
              // it may have been convered to just "Compile" - so add a new node 
              if (IsWebApp)
              {
                // A web.config joins the ItemGroup of the first Content item; an App.config joins
                // the ItemGroup of the first Compile item. A new ItemGroup is appended when no
                // such group exists.
                XmlNode itemGroupNode = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Content", ns);
                if (itemGroupNode != null)
                {
                  itemGroupNode = itemGroupNode.ParentNode;
                }
                if (itemGroupNode == null)
                {
                  itemGroupNode = project.CreateElement("ItemGroup", nsProject);
                  projectElement.AppendChild(itemGroupNode);
                }
                XmlNode noneNode = project.CreateElement("Content", nsProject);
                noneNode.Attributes.Append(project.CreateAttribute("Include"));
                // Only the file name is written, so Include is relative to the project folder,
                // which is where Load places the config file for project targets.
                noneNode.Attributes["Include"].Value = m_ConfigFileInfo.Name;

                itemGroupNode.AppendChild(noneNode);
              }
              else
              {
                XmlNode itemGroupNode = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Compile", ns);
                if (itemGroupNode != null)
                {
                  itemGroupNode = itemGroupNode.ParentNode;
                }
                if (itemGroupNode == null)
                {
                  itemGroupNode = project.CreateElement("ItemGroup", nsProject);
                  projectElement.AppendChild(itemGroupNode);
                }

                XmlNode noneNode = project.CreateElement("None", nsProject);
                noneNode.Attributes.Append(project.CreateAttribute("Include"));
                noneNode.Attributes["Include"].Value = m_ConfigFileInfo.Name;

                itemGroupNode.AppendChild(noneNode);
              }
            }
          }
          catch (Exception ex)
          {
            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to add Loupe file references from Visual Studio project", "While attempting to add file references to the Visual Studio project, an exception was thrown:\r\n{0}", ex.Message);
            // The save below runs regardless of this catch and writes whatever edits were made
            // before the exception.
            errors += String.Format(CultureInfo.InvariantCulture, "\n\nCould not update {0}\n{1}", projectFile.Name, ex);
          }

          try
          {
            // save the project file
            File.Copy(projectFile.FullName, projectFile.FullName + ".bak", true);
            project.Save(projectFile.FullName);
          }
          catch (Exception ex)
          {
            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to save updated Visual Studio project", "While attempting to save an updated Visual Studio project, an exception was thrown:\r\n{0}", ex.Message);
            errors += String.Format(CultureInfo.InvariantCulture, "\n\nCould not save {0}\n{1}", projectFile.Name, ex);
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "General failure to update Visual Studio project file with changes", "While attempting to update a Visual Studio project, an exception was thrown:\r\n{0}", ex.Message);
        errors += String.Format(CultureInfo.InvariantCulture, "\n\n{0}\n{0}", ex);
      }

      if (!String.IsNullOrEmpty(errors))
      {
        // some projects failed to update
        string error = "Unable to update related Visual Studio projects:" + errors;

        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Displaying error messages to user to report previous problems updating visual studio projects.", "Text of message box being displayed:\r\n{0}", error);
        // Shown only when at least one project reported a problem; the dialog blocks, so Execute
        // waits here until the user closes it.
        MessageBox.Show(error, "Could Not Update Visual Studio Projects", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    /// <summary>
    /// Adds the configuration sections to the config file
    /// </summary>
    private void AddEditConfigSections()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding Garvatec configuration section definitions to configuration file header", null);

      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }

      // A relative name from the document node finds the root element only when it is named
      // configuration.
      XmlNode configNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
      if (configNode == null)
      {
        configNode = m_ConfigDocument.CreateElement(XPathConfiguration);
        m_ConfigDocument.PrependChild(configNode);
      }

      XmlNode configSectionNode = configNode.SelectSingleNode(XPathConfigSections);
      if (configSectionNode == null)
      {
        configSectionNode = m_ConfigDocument.CreateElement(XPathConfigSections);
        // The .NET configuration system requires configSections to be the first child of
        // configuration, so a new one is prepended; an existing one is left where it is.
        configNode.PrependChild(configSectionNode);
      }

      // Any existing garvatec section group is dropped and rebuilt, so the declarations always
      // match the types in the running agent and appear only once.
      XmlNode garvatecNode = configSectionNode.SelectSingleNode(XPathSectionGroup);
      if (garvatecNode != null)
      {
        configSectionNode.RemoveChild(garvatecNode);
        garvatecNode = null;
      }

      garvatecNode = m_ConfigDocument.CreateElement("sectionGroup");
      garvatecNode.Attributes.Append(m_ConfigDocument.CreateAttribute("name"));
      garvatecNode.Attributes["name"].Value = XPathGarvatec;
      configSectionNode.AppendChild(garvatecNode);

      // Nine agent section types are named from the types compiled into this wizard but declared
      // against the Garvatec.Agent assembly name; the properties section uses a framework handler
      // and is written with its full type name only.
      AddConfigSection(garvatecNode, "listener", typeof(ListenerElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "packager", typeof(PackagerElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "publisher", typeof(PublisherElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "sessionFile", typeof(SessionFileElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "viewer", typeof(ViewerElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "email", typeof(EmailElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "server", typeof(ServerElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "autoSendConsent", typeof(AutoSendConsentElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "networkViewer", typeof(NetworkViewerElement), "Garvatec.Agent");
      AddConfigSection(garvatecNode, "properties", typeof(NameValueSectionHandler), null);
    }

    /// <summary>
    /// Adds a config section declaration (configSection) on the specified parent node
    /// </summary>
    private static void AddConfigSection(XmlNode parentNode, string sectionName, Type type, string assemblyName)
    {
      // Elements are created through the parent's owner document so they belong to the same
      // document and can be appended to it.
      XmlNode xConfigSection = parentNode.OwnerDocument.CreateElement("section");
      xConfigSection.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("name"));
      xConfigSection.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("type"));
      xConfigSection.Attributes["name"].Value = sectionName;
      if (String.IsNullOrEmpty(assemblyName))
      {
        xConfigSection.Attributes["type"].Value = type.FullName;
      }
      else
      {
        // The type is written as "Full.Type.Name, Garvatec.Agent"; the assembly name is given
        // without version so any agent version resolves.
        xConfigSection.Attributes["type"].Value = String.Format(CultureInfo.InvariantCulture, "{0}, {1}", type.FullName, assemblyName);
      }

      parentNode.AppendChild(xConfigSection);
    }

    /// <summary>
    /// Adds a configuration set of name value pairs to the specified node
    /// </summary>
    /// <param name="parentNode"> </param>
    /// <param name="name"> </param>
    /// <param name="type"> </param>
    /// <param name="assemblyName"> </param>
    private static void AddNameType(XmlNode parentNode, string name, Type type, string assemblyName)
    {
      // Same type-string rule as AddConfigSection: the full type name alone, or the full type name
      // followed by a comma and the assembly name.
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
    /// Adds a configuration set of name value pairs to the specified node
    /// </summary>
    /// <param name="parentNode"> </param>
    /// <param name="name"> </param>
    /// <param name="fullTypeName"> </param>
    private static void AddNameType(XmlNode parentNode, string name, string fullTypeName)
    {
      // Produces an add element with name and type, the shape used by the provider, module and
      // trace listener collections. It does not check for an existing entry, so callers search
      // first.
      XmlNode xConfigEntry = parentNode.OwnerDocument.CreateElement("add");
      xConfigEntry.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("name"));
      xConfigEntry.Attributes.Append(parentNode.OwnerDocument.CreateAttribute("type"));
      xConfigEntry.Attributes["name"].Value = name;
      xConfigEntry.Attributes["type"].Value = fullTypeName;

      parentNode.AppendChild(xConfigEntry);
    }

    /// <summary>
    /// Updates the existing configuration file to use the Web Health Provider
    /// </summary>
    private void AddEditAgentWeb()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding Agent Web To Configuration", "This adds the ASP.NET Health Monitoring provider from the web.config");

      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }

      #region Add health monitoring configuration

      var configNode = AddOrGetChildNode(m_ConfigDocument, XPathConfiguration);
      var webNode = AddOrGetChildNode(configNode, XPathWeb);

      // A new healthMonitoring element is created enabled with heartbeatInterval 0, which in
      // ASP.NET turns off heartbeat events; an existing element keeps its own attributes.
      var httpMonitoringNode = webNode.SelectSingleNode(XPathHealthMonitoring);
      if (httpMonitoringNode == null)
      {
        httpMonitoringNode = webNode.OwnerDocument.CreateElement(XPathHealthMonitoring);
        httpMonitoringNode.Attributes.Append(webNode.OwnerDocument.CreateAttribute("enabled"));
        httpMonitoringNode.Attributes.Append(webNode.OwnerDocument.CreateAttribute("heartbeatInterval"));
        httpMonitoringNode.Attributes["enabled"].Value = "true";
        httpMonitoringNode.Attributes["heartbeatInterval"].Value = "0";
        webNode.AppendChild(httpMonitoringNode);
      }

      var profilesNode = AddOrGetChildNode(httpMonitoringNode, XPathProfiles);
      var profileNode = profilesNode.SelectSingleNode(XPathGarvatecProfile);
      if (profileNode == null)
      {
        // minInstances 1, maxLimit Infinite and minInterval 00:00:00 let every event through the
        // profile without throttling.
        profileNode = profilesNode.OwnerDocument.CreateElement("add");
        profileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("name"));
        profileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("minInstances"));
        profileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("maxLimit"));
        profileNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("minInterval"));
        profileNode.Attributes["name"].Value = "GarvatecProfile";
        profileNode.Attributes["minInstances"].Value = "1";
        profileNode.Attributes["maxLimit"].Value = "Infinite";
        profileNode.Attributes["minInterval"].Value = "00:00:00";
        profilesNode.AppendChild(profileNode);
      }

      var providersNode = AddOrGetChildNode(httpMonitoringNode, XPathProviders);
      var providerNode = providersNode.SelectSingleNode(XPathGarvatecProvider);
      if (providerNode == null)
      {
        // The provider is registered under the name Garvatec, which the rule below refers to.
        AddNameType(providersNode, "Garvatec", "Garvatec.Agent.Web.GarvatecEventProvider, Garvatec.Agent.Web");
      }

      var rulesNode = AddOrGetChildNode(httpMonitoringNode, XPathRules);
      var ruleNode = rulesNode.SelectSingleNode(XPathGarvatecRule);
      if (ruleNode == null)
      {
        ruleNode = rulesNode.OwnerDocument.CreateElement("add");
        ruleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("name"));
        ruleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("eventName"));
        ruleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("provider"));
        ruleNode.Attributes.Append(profilesNode.OwnerDocument.CreateAttribute("profile"));
        // The rule ties all events to the provider and profile added above by their names,
        // "Garvatec" and "GarvatecProfile", so those values must stay in step.
        ruleNode.Attributes["name"].Value = "Garvatec Event Provider";
        ruleNode.Attributes["eventName"].Value = "All Events";
        ruleNode.Attributes["provider"].Value = "Garvatec";
        ruleNode.Attributes["profile"].Value = "GarvatecProfile";
        rulesNode.AppendChild(ruleNode);
      }

      #endregion

      #region Add IIS 7 support

      // For the IIS 7 integrated pipeline the request tracking module goes into
      // system.webServer/modules. Nothing is added under system.web/httpModules, although
      // RemoveAgentWeb checks both places.
      var webServerNode = AddOrGetChildNode(configNode, XPathWebServer);
      var modulesNode = AddOrGetChildNode(webServerNode, XPathModules);
      var moduleNode = modulesNode.SelectSingleNode(XPathHttpModule);
      if (moduleNode == null)
      {
        AddNameType(modulesNode, "RequestTrackingModule", "Garvatec.Agent.Web.RequestTrackingModule, Garvatec.Agent.Web");
      }
      #endregion
    }

    /// <summary>
    /// Adds the xmlNode with the specified name to the parentNode as a child node if it doesn't already
    /// exist. If the xmlNode with the childNodeName already exists then returns existing childNode.
    /// </summary>
    /// <param name="parentNode"></param>
    /// <param name="childNodeName"></param>
    /// <returns></returns>
    private static XmlNode AddOrGetChildNode(XmlNode parentNode, string childNodeName)
    {
      // The name is evaluated as a relative XPath, so only a direct child element with that name
      // is found, and the first one is used when there are several.
      var childNode = parentNode.SelectSingleNode(childNodeName);
      if (childNode == null)
      {
        childNode = parentNode.OwnerDocument.CreateElement(childNodeName);
        parentNode.AppendChild(childNode);
      }
      return childNode;
    }

    /// <summary>
    /// Updates the existing configuration file to use the Garvatec Trace Listener
    /// </summary>
    private void AddEditTraceListener()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding the Garvatec Trace Listener to Configuration", null);

      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }

      XmlNode configNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
      if (configNode == null)
      {
        configNode = m_ConfigDocument.CreateElement(XPathConfiguration);
        m_ConfigDocument.PrependChild(configNode);
      }

      // Unlike configSections, system.diagnostics has no position rule, so it is appended at the
      // end of the root.
      XmlNode diagNode = configNode.SelectSingleNode(XPathDiagnostics);
      if (diagNode == null)
      {
        diagNode = m_ConfigDocument.CreateElement(XPathDiagnostics);
        configNode.AppendChild(diagNode);
      }

      XmlNode traceNode = diagNode.SelectSingleNode(XPathTrace);
      if (traceNode == null)
      {
        traceNode = m_ConfigDocument.CreateElement(XPathTrace);
        diagNode.AppendChild(traceNode);
      }

      XmlNode tracelistenersNode = traceNode.SelectSingleNode(XPathListeners);
      if (tracelistenersNode == null)
      {
        tracelistenersNode = m_ConfigDocument.CreateElement(XPathListeners);
        traceNode.AppendChild(tracelistenersNode);
      }

      XmlNode listenerNode = tracelistenersNode.SelectSingleNode(XPathListener);
      if (listenerNode == null)
      {
        // Added once; an existing entry whose type contains garvatec.agent.loglistener in any case
        // is kept as it is, including its name.
        AddNameType(tracelistenersNode, "Garvatec", "Garvatec.Agent.LogListener, Garvatec.Agent");
      }
    }

    /// <summary>
    /// Adds (if necessary) and retrieves the root Garvatec xmlNode within a config file
    /// </summary>
    /// <returns></returns>
    private XmlNode AddOrGetGarvatecNode()
    {
      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }
      XmlNode configNode;
      // A document built or loaded by Load always has a root element, so this branch uses that
      // root whatever its name; the search and creation path serves a document with no root.
      if (m_ConfigDocument.DocumentElement == null)
      {
        configNode = m_ConfigDocument.SelectSingleNode("//configuration");
        if (configNode == null)
        {
          configNode = m_ConfigDocument.CreateElement(XPathConfiguration);
          m_ConfigDocument.PrependChild(configNode);
        }
      }
      else
      {
        configNode = m_ConfigDocument.DocumentElement;
      }

      // At most one garvatec element is kept under the root: an existing one is reused, so
      // repeated Loads and saves do not add copies.
      XmlNode garvatecNode = configNode.SelectSingleNode(XPathGarvatec);
      if (garvatecNode == null)
      {
        garvatecNode = m_ConfigDocument.CreateElement(XPathGarvatec);
        configNode.AppendChild(garvatecNode);
      }

      return garvatecNode;
    }


    /// <summary>
    /// Adds the Garvatec configuration file element to the configuration document.
    /// </summary>
    private void AddEditConfiguration()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Adding the Garvatec configuration", null);

      XmlNode garvatecNode = AddOrGetGarvatecNode();
      // m_Configuration, built in Load and possibly changed through the Configuration property, is
      // saved into the garvatec element returned here.
      m_Configuration.Save(garvatecNode);
    }

    /// <summary>
    /// Removes the Garvatec configuration file element from the configuration document.
    /// </summary>
    private void RemoveConfiguration()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing the existing Garvatec configuration", null);

      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }

      // Only the XML element is removed; m_Configuration stays in memory, but the saved file loses
      // all agent settings.
      XmlNode configurationNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
      if (configurationNode == null)
      {
        // it's already missing
        return;
      }
      XmlNode garvatecNode = configurationNode.SelectSingleNode(XPathGarvatec);
      if (garvatecNode != null)
      {
        configurationNode.RemoveChild(garvatecNode);
        garvatecNode = null;
      }
    }

    /// <summary>
    /// Removes the agent binaries from the target application project
    /// </summary>
    private void RemoveAgentFiles()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing any existing Garvatec agent binaries", null);

      if (String.IsNullOrEmpty(m_TargetFileNamePath))
      {
        throw new FileNotFoundException("No target file has been specified to configure.");
      }

      // All three file names are deleted in either layout, and a missing file is only logged. The
      // NET40 packager was copied under PackagerAssembly, so that one name covers both packager
      // builds.
      string directoryName = Path.GetDirectoryName(m_TargetFileNamePath);
      if (IsWebApp)
      {
        directoryName = Path.Combine(directoryName, "Bin");
      }

      SafeFileRemove(Path.Combine(directoryName, AgentAssembly));
      SafeFileRemove(Path.Combine(directoryName, AgentWebAssembly));
      SafeFileRemove(Path.Combine(directoryName, PackagerAssembly));
    }

    /// <summary>
    /// Removes the configuration sections to the config file
    /// </summary>
    private void RemoveConfigSections()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing Garvatec configuration section definitions from configuration file header", null);

      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }

      XmlNode configNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
      if (configNode == null)
      {
        return;
      }
      XmlNode configSectionNode = configNode.SelectSingleNode(XPathConfigSections);
      if (configSectionNode == null)
      {
        return;
      }
      // Only the garvatec sectionGroup is removed; configSections stays even if this leaves it
      // empty.
      XmlNode sectionNode = configSectionNode.SelectSingleNode(XPathSectionGroup);
      if (sectionNode != null)
      {
        configSectionNode.RemoveChild(sectionNode);
        sectionNode = null;
      }
    }

    /// <summary>
    /// Removes the agent binaries in the visual studio project
    /// </summary>
    private void RemoveProjectFiles()
    {
      if (!IsProject)
      {
        //nothing we can do if there isn't a project file!
        return;
      }

      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing project files specific to Garvatec", null);

      string errors = String.Empty;
      try
      {
        foreach (FileInfo projectFile in m_ProjectFiles)
        {
          // load the document
          XmlDocument project = new XmlDocument();

          try
          {
            project.Load(projectFile.FullName);

            XmlElement projectElement = project.DocumentElement;
            if (projectElement == null)
            {
              errors += String.Format(CultureInfo.InvariantCulture, "\n\nCould not find root XML Project node in {0}", projectFile.Name);
              continue;
            }

            string nsProject = projectElement.Attributes.GetNamedItem("xmlns").Value;

            // create document namespace manager
            XmlNamespaceManager ns = new XmlNamespaceManager(project.NameTable);
            ns.AddNamespace("vs", nsProject);

            XmlNode node;

            // remove the agent redist
            node = project.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/vs:Project/vs:ItemGroup/vs:Content[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'{0}')]", AgentAssembly.ToLowerInvariant()), ns);
            if (node == null)
            {
              // Add makes the agent a Reference item
              node = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'garvatec.agent,')]", ns);
            }
            // Removing an item can empty its ItemGroup, which is then removed too. XmlDocument
            // drops insignificant whitespace on load by default, so an ItemGroup with no elements
            // left has no child nodes.
            if (node != null)
            {
              XmlNode parent = node.ParentNode;

              parent.RemoveChild(node);

              if (!parent.HasChildNodes)
              {
                XmlNode grandParent = parent.ParentNode;
                grandParent.RemoveChild(parent);
              }
            }

            // remove the web agent redist
            node = project.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/vs:Project/vs:ItemGroup/vs:Content[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'{0}')]", AgentWebAssembly.ToLowerInvariant()), ns);
            if (node == null)
            {
              // This pattern also matches strong names that start with garvatec.agent.web; the
              // agent lookup above uses a comma and cannot match the web agent.
              node = project.SelectSingleNode("/vs:Project/vs:ItemGroup/vs:Reference[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'garvatec.agent.web')]", ns);
            }
            if (node != null)
            {
              XmlNode parent = node.ParentNode;

              parent.RemoveChild(node);

              if (!parent.HasChildNodes)
              {
                XmlNode grandParent = parent.ParentNode;
                grandParent.RemoveChild(parent);
              }
            }

            // remove the packager exe
            node = project.SelectSingleNode(String.Format(CultureInfo.InvariantCulture, "/vs:Project/vs:ItemGroup/vs:Content[contains(translate(@Include,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz'),'{0}')]", Path.GetFileNameWithoutExtension(PackagerAssembly).ToLowerInvariant()), ns);
            if (node != null)
            {
              XmlNode parent = node.ParentNode;

              parent.RemoveChild(node);

              if (!parent.HasChildNodes)
              {
                XmlNode grandParent = parent.ParentNode;
                grandParent.RemoveChild(parent);
              }
            }
          }
          catch (Exception ex)
          {
            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to remove Garvatec file references from Visual Studio projects", "While attempting to remove file references from the Visual Studio project, an exception was thrown:\r\n{0}", ex.Message);
            errors += String.Format(CultureInfo.InvariantCulture, "\n\nCould not update {0}\n{1}", projectFile.Name, ex);
          }

          try
          {
            // The config file item added by AddEditProjectFiles stays in the project.
            project.Save(projectFile.FullName);
          }
          catch (Exception ex)
          {
            Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "Unable to save Visual Studio project file with changes", "While attempting to save an updated Visual Studio project, an exception was thrown:\r\n{0}", ex.Message);
            errors += String.Format(CultureInfo.InvariantCulture, "\n\nCould not save {0}\n{1}", projectFile.Name, ex);
          }
        }
      }
      catch (Exception ex)
      {
        Log.Write(LogMessageSeverity.Warning, LogWriteMode.Queued, ex, LogCategory, "General failure to update Visual Studio project file with changes", "While attempting to update a Visual Studio project, an exception was thrown:\r\n{0}", ex.Message);
        errors += String.Format(CultureInfo.InvariantCulture, "\n\n{0}\n{0}", ex);
      }

      if (!String.IsNullOrEmpty(errors))
      {
        // some projects failed to update
        string error = "Unable to remove Garvatec from all Visual Studio projects:" + errors;

        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Displaying error messages to user to report previous problems updating visual studio projects.", "Text of message box being displayed:\r\n{0}", error);
        MessageBox.Show(error, "Could Not Update Visual Studio Projects", MessageBoxButtons.OK, MessageBoxIcon.Warning);
      }
    }

    /// <summary>
    /// Removes the web agent (health monitoring provider and request tracking module) from the existing configuration file
    /// </summary>
    private void RemoveAgentWeb()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing Agent Web from Configuration", "This removes the ASP.NET Health Monitoring provider from the web.config");

      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }

      #region Remove health monitoring configuration
      var configNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
      if (configNode == null)
      {
        // it's already missing
        return;
      }
      var webNode = configNode.SelectSingleNode(XPathWeb);
      if (webNode != null)
      {
        // httpModules under system.web is cleared as well as modules under system.webServer, so an
        // entry in either place is removed.
        var httpModulesNode = webNode.SelectSingleNode(XPathHttpModules);
        if (httpModulesNode != null)
        {
          var httpModuleNode = httpModulesNode.SelectSingleNode(XPathHttpModule);
          if (httpModuleNode != null)
          {
            httpModulesNode.RemoveChild(httpModuleNode);
          }
        }

        var httpMonitoringNode = webNode.SelectSingleNode(XPathHealthMonitoring);
        if (httpMonitoringNode != null)
        {
          var profilesNode = httpMonitoringNode.SelectSingleNode(XPathProfiles);
          if (profilesNode != null)
          {
            var profileNode = profilesNode.SelectSingleNode(XPathGarvatecProfile);
            if (profileNode != null)
            {
              profilesNode.RemoveChild(profileNode);
            }
          }
          var providersNode = httpMonitoringNode.SelectSingleNode(XPathProviders);
          if (providersNode != null)
          {
            var providerNode = providersNode.SelectSingleNode(XPathGarvatecProvider);
            if (providerNode != null)
            {
              providersNode.RemoveChild(providerNode);
            }
          }
          var rulesNode = httpMonitoringNode.SelectSingleNode(XPathRules);
          if (rulesNode != null)
          {
            var ruleNode = rulesNode.SelectSingleNode(XPathGarvatecRule);
            if (ruleNode != null)
            {
              rulesNode.RemoveChild(ruleNode);
            }            
          }
        } 
      }
      #endregion

      #region Remove IIS 7 support

      var webServerNode = configNode.SelectSingleNode(XPathWebServer);
      if (webServerNode != null)
      {
        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing IIS 7-specific Agent Web from Configuration", "This removes changes that are specific to IIS 7 from the web.config");
        var modulesNode = webServerNode.SelectSingleNode(XPathModules);
        if (modulesNode != null)
        {
          var moduleNode = modulesNode.SelectSingleNode(XPathHttpModule);
          if (moduleNode != null)
          {
            modulesNode.RemoveChild(moduleNode);
          }
        }
      }
      #endregion
    }

    /// <summary>
    /// Removes the Garvatec Trace Listener from the existing configuration file
    /// </summary>
    private void RemoveTraceListener()
    {
      Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing the Garvatec Trace Listener from Configuration", null);

      if (m_ConfigDocument == null)
      {
        throw new InvalidOperationException("There is no open configuration document to work with.");
      }

      XmlNode configNode = m_ConfigDocument.SelectSingleNode(XPathConfiguration);
      if (configNode == null)
      {
        // it's already missing
        return;
      }

      XmlNode diagNode = configNode.SelectSingleNode(XPathDiagnostics);
      if (diagNode == null)
      {
        return;
      }

      XmlNode traceNode = diagNode.SelectSingleNode(XPathTrace);
      if (traceNode == null)
      {
        return;
      }

      XmlNode tracelistenersnode = traceNode.SelectSingleNode(XPathListeners);
      if (tracelistenersnode == null)
      {
        return;
      }

      // Only the first matching listener is removed; the listeners, trace and system.diagnostics
      // elements stay even when they are left empty.
      XmlNode listenerNode = tracelistenersnode.SelectSingleNode(XPathListener);
      if (listenerNode != null)
      {
        tracelistenersnode.RemoveChild(listenerNode);
      }
    }

    /// <summary>
    /// Copies a file into the desired location.  Provides logging and special exception handling to avoid security exceptions
    /// </summary>
    /// <param name="sourceFileNamePath"></param>
    /// <param name="targetFileNamePath"></param>
    private static void SafeFileCopy(string sourceFileNamePath, string targetFileNamePath)
    {
      try
      {
        Log.Write(LogMessageSeverity.Verbose, LogCategory, "Copying file to target application", "Copying source file to target application.\r\nSource: {0}\r\nTarget: {1}\r\n", sourceFileNamePath, targetFileNamePath);

        FileSystemTools.EnsurePathExists(targetFileNamePath);

        if (File.Exists(targetFileNamePath))
          FileSystemTools.MakeFileWriteable(targetFileNamePath);

        // The overwrite flag is true, so repeated Add or Edit runs refresh binaries that are
        // already in place.
        File.Copy(sourceFileNamePath, targetFileNamePath, true);
      }
      catch (Exception ex)
      {
        Log.Write(LogMessageSeverity.Error, LogWriteMode.Queued, ex, "Garvatec.Configuration Wizard",
          "Unable to copy agent file to destination", "While attempting to copy an agent file to is destination an exception was thrown, preventing the copy.  If the file does not already exist, this will fail the configuration attempt.\r\nSource File: '{0}'\r\nDestination File: '{1}'\r\nException: {2}",
           sourceFileNamePath, targetFileNamePath, ex.Message);
        // A failed copy is tolerated when a file already exists at the destination, so the older
        // binary stays and configuration continues; with no file there, the exception is rethrown
        // and Execute fails.
        if (!File.Exists(targetFileNamePath))
        {
          throw;
        }
      }
    }

    /// <summary>
    /// Deletes a file, if it exists
    /// </summary>
    /// <param name="victimFileNamePath"></param>
    private static void SafeFileRemove(string victimFileNamePath)
    {
      try
      {
        // A missing file is logged at Verbose and not treated as an error, so removal can be run
        // again.
        if (File.Exists(victimFileNamePath))
        {
          Log.Write(LogMessageSeverity.Verbose, LogCategory, "Removing file from target application", "A file was found to remove, deleting.\r\nVictim: {0}", victimFileNamePath);
          FileSystemTools.MakeFileWriteable(victimFileNamePath);
          File.Delete(victimFileNamePath);
        }
        else
        {
          Log.Write(LogMessageSeverity.Verbose, LogCategory, "File from target application already removed", " The requested victim file was not found to remove.\r\nVictim: {0}", victimFileNamePath);
        }
      }
      catch (Exception ex)
      {
        // Delete failures are logged as warnings and swallowed, so one file that cannot be deleted
        // does not stop RemoveAgentFiles from trying the others.
        Log.WriteMessage(LogMessageSeverity.Warning, LogWriteMode.Queued, 0, ex, LogCategory, "Unable to Remove File", "While attempting to delete the a files from the target application an exception was thrown.\r\nVictim File: {0}", victimFileNamePath);
      }
    }
    #endregion
  }
}
