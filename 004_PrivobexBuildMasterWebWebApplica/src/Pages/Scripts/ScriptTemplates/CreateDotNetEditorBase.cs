/*
 * Walks the file tree of one git commit and collects summaries of .NET solution files and
 * SDK-style C# project files. InspectRepository opens only blobs whose paths end in .sln, .slnx or
 * .csproj, passes each stream to the matching parser, and drops any file the parser rejects. The
 * project parser reads XML for target frameworks and test package references. The solution parser
 * handles both the XML .slnx format and the line-based .sln text format, extracting project
 * entries and build configuration names into immutable records.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Privobex.BuildMaster.Web.WebApplication.Git;
using Privobex.Extensibility.Git;
using Privobex.IO;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts.ScriptTemplates;

internal abstract partial class CreateDotNetEditorBase : ScriptTemplateEditor
{
    protected static (List<SolutionInfo> SolutionFiles, List<ProjectInfo> ProjectFiles) InspectRepository(GitLocalRepo repo, string commitId)
    {
        var solutions = new List<SolutionInfo>();
        var projects = new List<ProjectInfo>();

        repo.TraverseTree(
            new GitBrowseTarget(GitBrowseTargetType.Commit, commitId),
            new TraverseGitTreeFile(
                (path, objectId, openBlob) =>
                {
                    // The extension match is case-sensitive, so a path ending in ".SLN" is
                    // ignored.
                    if (path.EndsWith(".sln") || path.EndsWith(".slnx"))
                    {
                        using var stream = openBlob();
                        if (TryReadSolutionFile(path, stream, out var solution))
                        {
                            solutions.Add(solution);
                        }
                    }
                    else if (path.EndsWith(".csproj"))
                    {
                        using var stream = openBlob();
                        if (TryReadProjectFile(path, stream, out var projectInfo))
                        {
                            projects.Add(projectInfo);
                        }
                    }

                    // The callback returns true for every file, whether it was parsed, rejected or
                    // skipped.
                    return true;
                }
            )
        );

        return (solutions, projects);
    }

    protected static bool TryReadProjectFile(string path, Stream stream, [NotNullWhen(true)] out ProjectInfo? projectInfo)
    {
        projectInfo = null;

        var xdoc = XDocument.Load(stream);
        if (xdoc.Root?.Name.LocalName != "Project")
            return false;

        // Only projects whose Sdk attribute starts with "Microsoft.NET" (such as
        // Microsoft.NET.Sdk.Web) are accepted; a missing attribute gives null, which is not true,
        // so older projects are rejected.
        if (xdoc.Root.Attribute("Sdk")?.Value.StartsWith("Microsoft.NET") != true)
            return false;

        // A single TargetFramework takes precedence; otherwise "net8.0; net9.0" splits into
        // ["net8.0", "net9.0"] with whitespace trimmed, and if neither element exists the array is
        // empty.
        var targetFrameworks = xdoc.Descendants("TargetFramework").FirstOrDefault()?.Value switch
        {
            not null and var single => new[] { single },
            _ => xdoc.Descendants("TargetFrameworks").FirstOrDefault()?.Value?.Split(';', StringSplitOptions.TrimEntries) ?? []
        };

        // A missing Include attribute casts to null, which matches neither name.
        var testProject = xdoc.Descendants("PackageReference").Any(
            d => (string)d.Attribute("Include") is "Microsoft.NET.Test.Sdk" or "MSTest"
        );

        projectInfo = new(path, targetFrameworks, testProject);

        return true;
    }

    protected static bool TryReadSolutionFile(string path, Stream stream, [NotNullWhen(true)] out SolutionInfo? solutionInfo)
    {
        if (path.EndsWith(".slnx"))
        {
            solutionInfo = null;

            var xdoc = XDocument.Load(stream);
            if (xdoc.Root?.Name.LocalName != "Solution")
                return false;

            List<SolutionProjectInfo> projects = [];
            HashSet<string> configurations = [];

            // A Project element without a Path attribute yields null here and is skipped by the
            // whitespace check below; the project name is the file-name part of the path.
            foreach (var path2 in xdoc.Root.Descendants("Project")?.Select(p => (string)p.Attribute("Path")!) ?? [])
            {
                if (string.IsNullOrWhiteSpace(path2))
                    continue;

                projects.Add(new(PathEx.GetFileName(path2), path2));
            }

            foreach (var name in xdoc.Root.Element("Configurations")?.Elements("BuildType")?.Select(b => (string)b.Attribute("Name")!) ?? [])
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                configurations.Add(name);
            }

            // If the .slnx lists no named BuildType, Debug and Release are used.
            if (configurations.Count <= 0)
            {
                // default
                configurations.Add("Debug");
                configurations.Add("Release");
            }

            solutionInfo = new(path, projects, configurations);

            return true;
        }
        else
        {
            using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);

            string? line;
            List<SolutionProjectInfo> projects = [];
            HashSet<string> configurations = [];
            // Acts as a line-by-line state flag: lines between
            // GlobalSection(SolutionConfigurationPlatforms) and EndGlobalSection are read as
            // configurations, and every other line is tested as a Project entry.
            bool inSolutionConfigurationPlatforms = false;

            while ((line = reader.ReadLine()) is not null)
            {
                if (inSolutionConfigurationPlatforms)
                {
                    if (line.Contains("EndGlobalSection"))
                    {
                        inSolutionConfigurationPlatforms = false;
                    }
                    else
                    {
                        // For "Debug|Any CPU = Debug|Any CPU" the text before the first pipe gives
                        // "Debug"; lines without a pipe, or starting with one, are ignored.
                        var span = line.AsSpan().Trim();
                        var pipeIndex = span.IndexOf('|');
                        if (pipeIndex > 0)
                        {
                            configurations.Add(span[..pipeIndex].Trim().ToString());
                        }
                    }
                }
                else if (line.Contains("GlobalSection(SolutionConfigurationPlatforms)"))
                {
                    inSolutionConfigurationPlatforms = true;
                }
                else
                {
                    // For Project("{...}") = "App", "src\App\App.csproj", ... group 1 is "App" and
                    // group 2 is "src\App\App.csproj"; solution folder entries match too, so paths
                    // need not point to projects.
                    var m = SolutionProjectRegex().Match(line);
                    if (m.Success)
                    {
                        projects.Add(new(m.Groups[1].Value, m.Groups[2].Value));
                    }
                }
            }

            // Unlike the .slnx branch, no default configurations are added, so Configurations can
            // be empty.
            solutionInfo = new(path, projects, configurations);

            return true;
        }
    }

    [GeneratedRegex(@"^Project\s*\([^\)]*\)\s*=\s*""(?<1>[^""]*)""\s*,\s*""(?<2>[^""]*)""", RegexOptions.ExplicitCapture)]
    private static partial Regex SolutionProjectRegex();

    protected sealed record ProjectInfo(string Path, string[] TargetFrameworks, bool TestProject);
    protected sealed record SolutionInfo(string Path, IReadOnlyCollection<SolutionProjectInfo> Projects, IReadOnlyCollection<string> Configurations);
    protected sealed record SolutionProjectInfo(string Name, string Path);
}
