using System.Threading.Tasks;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine.Executer.Templates;

/// <summary>
/// A host that finds modules by a namespaced name ("ns::Module").
/// </summary>
public interface IHasNamespacedTemplates
{
    Task<NamedTemplate> TryGetGlobalTemplateAsync(QualifiedName templateName, IExecuterContext context);
}
