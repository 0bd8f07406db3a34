#region

using System;
using System.Collections.Generic;
using ViperEngine.Resources;

#endregion

namespace ViperEngine
{
    public class OperatorContext : IOperatorContext
    {
        /// <summary>
        /// Keyed by operator identifier; one operator per identifier.
        /// </summary>
        private Dictionary<string, ViperOp> Ops = new Dictionary<string, ViperOp>();

        /// <summary>
        /// Checks if an Operator is registered with a given identifier.
        /// </summary>
        /// <param name="opIdentifier">Identifier of the operator to check for.</param>
        /// <returns></returns>
        public bool HasOp(string opIdentifier) => Ops.ContainsKey(opIdentifier);

        /// <summary>
        /// Returns a registered Operator type.
        /// </summary>
        /// <param name="opIdentifier">identifier of the operator to check for.</param>
        public ViperOp GetOp(string opIdentifier)
        {
            if (!Ops.ContainsKey(opIdentifier))
            {
                // Unknown identifiers throw rather than return null, so callers guard with HasOp
                // when absence is normal.
                throw new Exception(string.Format(Resource.OperatorNotFound, opIdentifier));
            }
            return Ops[opIdentifier];
        }

        /// <summary>
        /// Registers a new operator with this context by identifier name.
        /// </summary>
        /// <param name="op">Operator to be registered.</param>
        /// <exception cref="Exception">OperatorContext Error: registering a compound into the operator context.</exception>
        public void RegisterOp(ViperOp op)
        {
            // Compounds are kept by CmpndAndOpContext; this registry holds only operators.
            if (op is ViperCompound)
            {
                throw new Exception("OperatorContext Error: registering a compound into the operator context.");
            }
            // Registering an existing identifier replaces the earlier operator silently.
            if (Ops.ContainsKey(op.Identifier))
            {
                Ops[op.Identifier] = op;
            }
            else
            {
                Ops.Add(op.Identifier, op);
            }
        }

        /// <summary>
        /// Returns the live dictionary, so callers' changes alter this registry.
        /// </summary>
        public Dictionary<string, ViperOp> GetAllOps() => Ops;
    }
}
