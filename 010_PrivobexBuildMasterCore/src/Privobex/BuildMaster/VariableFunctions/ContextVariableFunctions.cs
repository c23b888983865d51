using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.VariableFunctions
{
    /// <summary>
    /// A function that reads the BuildMaster context it is evaluated in; one that the context lacks fails with
    /// what is missing.
    /// </summary>
    public abstract class ContextVariableFunction : ScalarVariableFunction
    {
        /// <summary>
        /// A context that is not a BuildMaster one is wrapped with the ids it carries. A null
        /// context gives one with every id null, so the function fails through Require.
        /// </summary>
        protected sealed override object EvaluateScalar(IVariableFunctionContext context)
            => this.Evaluate(context as IBuildMasterContext ?? new SimpleBuildMasterContext(applicationId: context?.ProjectId, environmentId: context?.EnvironmentId, serverId: context?.ServerId, executionId: context?.ExecutionId, serverRoleId: context?.ServerRoleId));

        protected abstract object Evaluate(IBuildMasterContext context);

        /// <summary>
        /// Only reference types are accepted; a nullable id must be passed as object, where a
        /// missing value boxes to null.
        /// </summary>
        protected static T Require<T>(T value, string what) where T : class
            => value ?? throw new InvalidOperationException($"There is no {what} in this context.");

        /// <summary>The context's build; null without one.</summary>
        protected static Builds_Extended GetBuild(IBuildMasterContext context) => context.BuildId is int id ? DB.Builds_GetBuildById(id) : null;
    }

    [ScriptAlias("ApplicationName")]
    [Description("The name of the application in context.")]
    public sealed class ApplicationNameVariableFunction : ContextVariableFunction
    {
        protected override object Evaluate(IBuildMasterContext context) => Require(ApplicationCache.GetApplication(context.ApplicationId), "application").Application_Name;
    }

    [ScriptAlias("ApplicationId")]
    [Description("The id of the application in context.")]
    public sealed class ApplicationIdVariableFunction : ContextVariableFunction
    {
        /// <summary>
        /// A null int? boxes to null, so a context without an application throws rather than
        /// returning null.
        /// </summary>
        protected override object Evaluate(IBuildMasterContext context) => Require<object>(context.ApplicationId, "application");
    }

    [ScriptAlias("ReleaseNumber")]
    [Description("The number of the release in context (the build's release).")]
    public sealed class ReleaseNumberVariableFunction : ContextVariableFunction
    {
        /// <summary>
        /// The build's release number wins over ReleaseId; the release is looked up by ReleaseId
        /// only when there is no build number.
        /// </summary>
        protected override object Evaluate(IBuildMasterContext context)
            => Require(GetBuild(context)?.Release_Number ?? (context.ReleaseId is int id ? DB.Releases_GetReleaseSlimById(id)?.Release_Number : null), "release");
    }

    [ScriptAlias("ReleaseName")]
    [Description("The name of the release in context (the build's release).")]
    public sealed class ReleaseNameVariableFunction : ContextVariableFunction
    {
        /// <summary>
        /// Unlike ReleaseNumber, ReleaseId is tried before the build here.
        /// </summary>
        protected override object Evaluate(IBuildMasterContext context)
        {
            // a release without a name of its own goes by its number
            var release = context.ReleaseId is int id ? DB.Releases_GetReleaseSlimById(id) : null;
            if (release != null)
                return AH.CoalesceString(release.Release_Name, release.Release_Number);

            var build = GetBuild(context);
            // Require runs before CoalesceString, so a build with a release name but no release
            // number still fails.
            return AH.CoalesceString(build?.Release_Name, Require(build?.Release_Number, "release"));
        }
    }

    [ScriptAlias("BuildNumber")]
    [Description("The number of the build in context.")]
    public sealed class BuildNumberVariableFunction : ContextVariableFunction
    {
        protected override object Evaluate(IBuildMasterContext context) => Require(GetBuild(context), "build").Build_Number;
    }

    [ScriptAlias("DockerRepositoryResource")]
    [Description("The name of the container (Docker) repository resource of the build in context.")]
    public sealed class DockerRepositoryResourceVariableFunction : ContextVariableFunction
    {
        protected override object Evaluate(IBuildMasterContext context) => Require(GetBuild(context)?.DockerRepository_Name, "Docker repository");
    }

    [ScriptAlias("DockerTag")]
    [Description("The tag of the newest image attached to the build in context from its container (Docker) repository resource.")]
    public sealed class DockerTagVariableFunction : ContextVariableFunction
    {
        protected override object Evaluate(IBuildMasterContext context)
        {
            var build = Require(GetBuild(context), "build");
            // Takes the first active container of this build whose resource name matches the
            // build's repository, ignoring case.
            return Require(DB.Containers_GetContainers(build.Application_Id)
                .FirstOrDefault(c => c.Build_Id == build.Build_Id && c.Active_Indicator && string.Equals(c.SecureResource_Name, build.DockerRepository_Name, StringComparison.OrdinalIgnoreCase))?.Tag_Name, "Docker image tag");
        }
    }

    [ScriptAlias("PipelineStageName")]
    [Description("The name of the pipeline stage in context.")]
    public sealed class PipelineStageNameVariableFunction : ContextVariableFunction
    {
        protected override object Evaluate(IBuildMasterContext context) => Require(context.PipelineStageName, "pipeline stage");
    }

    [ScriptAlias("EnvironmentName")]
    [Description("The name of the environment in context.")]
    public sealed class EnvironmentNameVariableFunction : ContextVariableFunction
    {
        protected override object Evaluate(IBuildMasterContext context)
            => Require(context.EnvironmentId is int id ? DB.Environments_GetEnvironment(id).Environments_Extended.FirstOrDefault() : null, "environment").Environment_Name;
    }

    [ScriptAlias("WorkingDirectory")]
    [Description("The directory that statements run in on the server in context.")]
    public sealed class WorkingDirectoryVariableFunction : ContextVariableFunction
    {
        /// <summary>
        /// Only an operation execution context has a working directory; any other context fails as
        /// having none.
        /// </summary>
        protected override object Evaluate(IBuildMasterContext context) => Require((context as IOperationExecutionContext)?.WorkingDirectory, "working directory");
    }
}
