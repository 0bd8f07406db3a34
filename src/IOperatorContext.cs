using System.Collections.Generic;

namespace ViperEngine
{
    // Can be implemented by users to customize their operators. All operators will attempt to register with this interface. Not necessarily just in the context of the engine, but of our editor as well for some of these methods.
    public interface IOperatorContext
    {
        // Returns wether we have this operator
        bool HasOp(string opIdentifier);

        // Gets a current operator
        ViperOp GetOp(string opIdentifier);

        // Can overwrite an operator as well
        void RegisterOp(ViperOp op);

        /// <summary>
        /// Lists every registered operator in one dictionary keyed by string, covering what HasOp
        /// and GetOp look up.
        /// </summary>
        Dictionary<string, ViperOp> GetAllOps();

    }
}
