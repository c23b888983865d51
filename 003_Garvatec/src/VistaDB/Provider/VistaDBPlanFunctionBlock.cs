/*
 * Describes a Function-type plan block with no child blocks, storing only the function name given
 * at construction and exposing it read-only.
 */
namespace VistaDB.Provider
{
    internal class VistaDBPlanFunctionBlock : VistaDBPlanBlock
    {
        string functionName;
        
        internal VistaDBPlanFunctionBlock(string functionName) :
            base(VistaDBPlanBlock.BlockType.Function, null)
        {
            this.functionName = functionName;
        }

        public string FunctionName
        {
            get
            {
                return functionName;
            }
        }
    }
}
