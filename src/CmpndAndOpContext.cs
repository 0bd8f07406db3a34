#region

using Autodesk.Sequences;
using System;
using System.Collections.Generic;
using System.Linq;
using ViperEngine.Resources;

#endregion

namespace ViperEngine
{
    

    /// <summary>
    /// Layers compounds over a shared operator registry; compounds are checked first on lookup.
    /// </summary>
    public class CmpndAndOpContext : IOperatorContext
    {
        // ops managed by this context
        private OperatorContext OpContext { get; }
        private readonly Dictionary<string, ViperCompound> _compounds = new Dictionary<string, ViperCompound>();

        public CmpndAndOpContext(OperatorContext operatorContext)
        {
            OpContext = operatorContext;
        }

        /// <summary>
        /// Checks if an Operator is registered with a given identifier.
        /// </summary>
        /// <param name="opIdentifier">Identifier of the operator to check for.</param>
        /// <returns></returns>
        public bool HasOp(string opIdentifier)
        {
            // True when the identifier is either a compound or a registered operator.
            if (!_compounds.ContainsKey(opIdentifier) && !OpContext.HasOp(opIdentifier))
                return false;
            return true;
        }

        /// <summary>
        /// Returns a registered Operator type.
        /// </summary>
        /// <param name="opIdentifier">identifier of the operator to check for.</param>
        public ViperOp GetOp(string opIdentifier)
        {
            if (_compounds.ContainsKey(opIdentifier))
            {
                return _compounds[opIdentifier];
            }
            return OpContext.GetOp(opIdentifier);
        }

        /// <summary>
        /// Registers a new operator with this context by identifier name.
        /// </summary>
        /// <param name="op">Operator to be registered.</param>
        public void RegisterOp(ViperOp op)
        {
            if (op is ViperCompound compound)
            {
                // A compound may not take an identifier already used by an operator, though a
                // later operator registration is not checked against compounds.
                if (OpContext.HasOp(compound.Identifier))
                {
                    throw new Exception(string.Format(Resource.CannotLoadCompoundOpsExists, compound.Identifier));
                }
                // Re-registering a compound with the same identifier replaces it.
                _compounds[compound.Identifier] = compound;
            }
            //If it's a compound, don't register it with the parent Operator Context. Otherwise do.
            else
            {
                OpContext.RegisterOp(op);
            }
        }

        public Dictionary<string, ViperOp> GetAllOps()
        {
            var opsDict = _compounds.Values.Select(c => (ViperOp)c).ToDictionary(o => o.Identifier);
            // Builds a new merged dictionary; ToDictionary throws if a compound and an operator
            // share an identifier.
            return (new[] { opsDict, OpContext.GetAllOps() }).SelectMany(dict => dict)
                      .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        public IArray<ViperCompound> GetAllCompounds() =>
            _compounds.Values.ToIArray();

        public void ClearAllCompounds() => _compounds.Clear();
    }
}
