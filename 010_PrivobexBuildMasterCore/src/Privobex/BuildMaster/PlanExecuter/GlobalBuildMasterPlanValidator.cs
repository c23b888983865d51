using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;

namespace Privobex.BuildMaster.PlanExecuter
{
    /// <summary>
    /// Checks every compiled plan against the loaded extensions: an operation that no extension
    /// offers is reported as a warning of the compile, since it would fail when the plan runs.
    /// </summary>
    public static class GlobalBuildMasterPlanValidator
    {
        public static void Initialize() => Compiler.Validator = Validate;

        public static IEnumerable<ScriptErrorInfo> Validate(ScopedStatementBlock script)
        {
            return from a in Walk(script).OfType<ActionStatement>()
                   where ExtensionsManager.TryGetOperation(a.ActionName.Namespace, a.ActionName.Name) == null
                   select new ScriptErrorInfo(ScriptErrorLevel.Warning, $"Operation \"{a.ActionName}\" is not offered by any loaded extension.", null);
        }

        /// <summary>The statements of the block and of the blocks nested in them (found by their properties), and of its templates.</summary>
        private static IEnumerable<Statement> Walk(ScopedStatementBlock block)
        {
            if (block == null)
                yield break;

            foreach (var statement in block.Statements)
            {
                yield return statement;
                foreach (var property in statement.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                {
                    var value = property.GetValue(statement);
                    var nested = value as IEnumerable<ScopedStatementBlock> ?? (value is ScopedStatementBlock b ? [b] : []);
                    foreach (var inner in nested.SelectMany(Walk))
                        yield return inner;
                }
            }

            foreach (var template in block.Templates?.Values ?? [])
            {
                foreach (var inner in Walk(template.Body))
                    yield return inner;
            }
        }
    }
}
