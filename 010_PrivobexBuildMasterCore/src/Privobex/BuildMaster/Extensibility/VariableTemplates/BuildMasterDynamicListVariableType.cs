using Privobex.Extensibility.VariableTemplates;

namespace Privobex.BuildMaster.Extensibility.VariableTemplates
{
    /// <summary>
    /// A list variable whose values BuildMaster itself supplies (its applications, environments, servers…);
    /// the variable editors group these by their category rather than by assembly.
    /// </summary>
    public abstract class BuildMasterDynamicListVariableType : DynamicListVariableType
    {
    }
}
