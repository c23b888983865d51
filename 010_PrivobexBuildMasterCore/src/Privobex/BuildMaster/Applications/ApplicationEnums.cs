using System;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>The language or toolchain an application is built with.</summary>
    public enum ApplicationDevelopmentPlatform
    {
        Other,
        DotNet,
        DotNetFramework,
        DotNetNpm,
        Java,
        JavaNpm,
        JavaPackage,
        Maven,
        Npm,
        Python,
        PythonConda,
        PythonNpm,
        PythonPackage,
        ProprietaryLanguage,
        // the names that platform detection gives to the platforms above
        DotNetCore = DotNet,
        React = DotNetNpm,
        Angular = PythonNpm,
        Vue = JavaNpm,
        NodeJS = Npm
    }

    /// <summary>Where an application's builds are deployed to.</summary>
    [Flags]
    public enum ApplicationTarget
    {
        General = 0,
        Server = 1 << 0,
        WindowsServer = 1 << 1,
        LinuxServer = 1 << 2,
        FileShare = 1 << 3,
        WebApplication = 1 << 4,
        DotNetApplication = 1 << 5,
        Azure = 1 << 6,
        AzureAppService = Azure, // the names of one target are one value
        AzureWebApp = Azure,
        NuGetPackage = 1 << 9,
        ClassicNuGetPackage = 1 << 10,
        ProGetNuGet = NuGetPackage,
        Imported = 1 << 12,
        Docker = 1 << 13,
        DockerContainer = Docker,
        ContainerImage = Docker,
        ContainerRegistry = Docker,
        AnyDocker = Docker | DockerContainer | ContainerImage | ContainerRegistry
    }

    /// <summary>Optional build features turned on for an application.</summary>
    [Flags]
    public enum ApplicationBuildFeatures
    {
        None = 0,
        Docker = 1,
        Dockerfile = 2
    }

    /// <summary>Whether builds must, may or may not belong to a release.</summary>
    public enum ReleaseUsageSettings
    {
        Optional,
        Required,
        Disabled,
        PackageDeployment
    }

    /// <summary>When a template variable is prompted for.</summary>
    [Flags]
    public enum TemplateVariableUsage
    {
        None = 0,
        Release = 1,
        Build = 2,
        Deploy = 4,
        Pipeline = 8,
        Output = 16,
        ExecutionParameter = 32
    }
}

namespace Privobex.BuildMaster.Applications
{
    /// <summary>Where an application's builds come from.</summary>
    [System.Flags]
    public enum ApplicationSources
    {
        None = 0,
        GitRepository = 1,
        ContinuousIntegration = 2,
        Import = ContinuousIntegration, // a CI project's builds are imported
        Docker = 8,
        WebHook = 16
    }
}
