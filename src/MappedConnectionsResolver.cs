#region

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using ViperEngine.Util;
using ViperEngine.Resources;
using Autodesk.Sequences;

#endregion

namespace ViperEngine
{
    /// <summary>
    /// This class applies the resolving of the mapped connections feature into the nodes
    /// that need it after the nodes have been created. Mapped conections are a way of
    /// working with arrays of data without having to explicitly use functions.
    /// </summary>
    public static class MappedConnectionsResolver
    {
        /// <summary>
        /// Determines the which connections are mapped connections, and resolves them
        /// exposing the true input and output of the node.
        /// </summary>
        /// <param name="nodesToResolve">list of nodes to resolve.</param>
        public static void ResolveNodes(ViperNode[] nodesToResolve)
        {
            // Mapped info is cleared for all nodes first so that stale flags from an earlier pass
            // do not leak.
            foreach (var node in nodesToResolve)
            {
                node.ClearMappedArgumentsInfo();
            }
            var typeDict = new Dictionary<ViperNode, MethodInfo>();
            foreach (var node in nodesToResolve)
            {
                ResolveNodesMappedConnections(node, typeDict);
            }
        }

        /// <summary>
        /// Function that resolves the mappable connections.
        /// </summary>
        /// <param name="currentNode">node to resolve.</param>
        public static void ResolveNodesMappedConnections(ViperNode currentNode, Dictionary<ViperNode, MethodInfo> nodeToResolvedMethodInfo)
        {
            // Already visited nodes only need their method info ensured; this also stops repeated
            // recursion on shared sources.
            if (currentNode.GetMappedConnectionsResolved())
            {
                if (!nodeToResolvedMethodInfo.ContainsKey(currentNode))
                {
                    ViperNodeTypeResolver.Resolve(currentNode, nodeToResolvedMethodInfo);
                }
                return;
            }

            var inputs = currentNode.Inputs;
            var op = currentNode.Op;

            foreach (var input in inputs)
            {
                if (input != null)
                {
                    // Sources are resolved before this node, so their return types are known when
                    // judging this node's inputs.
                    ResolveNodesMappedConnections(input.Source.Node, nodeToResolvedMethodInfo);
                }
            }
            // Marked before the early returns below, so excluded ops are also treated as done.
            currentNode.SetMappedConnectionsResolved();
           

            // We don't apply the resolving of mapped connections to these ops:
            if (op.NotMappable)
            {
                return;
            }
            if (op.IsCachingOperator)
            {
                return;
            }
            //if it's a function let it handle mapping in explosions and evaluations
            if (op is ViperPassThroughOp)
            {
                return;
            }
            else if (op is ViperOutputBaseOp)
            {
                return;
            }
            else if (op is ViperInputBaseOp)
            {
                return;
            }
            // Nodes that already return an array are never mapped.
            if (currentNode.MethodInfoRawOperator.ReturnType.IsTypeIArray())
            {
                return;
            }


            // By now, all these these operators are functions or data. We can handle mapping. This is how:

            // For each input, see if we have an array being connected to a vanilla function.
            // This would be a mapped connection. Otherwise, it's just a regular connection.
            var mappedConnections = Enumerable.Repeat(false, inputs.Length).ToList();
            for (var cp = 0; cp < inputs.Length; ++cp)
            {
                // Ignore null inputs.
                var input = inputs[cp];
                // Function-style connections are never mapped here.
                if (input == null || !input.AsValue)
                {
                    continue;
                }
               
                
                // Make sure the source node's method info is resolved.
                ViperNodeTypeResolver.Resolve(input.Source.Node, nodeToResolvedMethodInfo);

                // How about the types?
                // If the output and input are arrays of the same type, it's not a mapped connection.
                // We aren't mapping anything, we are just connecting things as expected.
                // If the output is an array and the input is not, we have a mapped connection.
                // This is a catch for people connecting things into unconnected inputs thus
                // connecting the methods with the wrong types of things for their use.
                var srcType = GetNodesMethodInfoWithMapping(input.Source.Node, nodeToResolvedMethodInfo).ReturnType;
                // An array-typed destination is an ordinary connection, not a mapped one.
                var dstType = input.Destination.Port.Type;
                //We don't care if the input is an iarray, otherwise, that would be a regular connection.
                if (dstType.IsTypeIArray())
                {
                    continue;
                }
                // A null element type means the source is not an array, so the connection is
                // plain.
                var nodeIArrayType = srcType.GetIArrayType();
                if (nodeIArrayType == null)
                {
                    continue;
                }
                if (nodeIArrayType == dstType)
                {
                    mappedConnections[cp] = true;
                }
                else if (nodeIArrayType.TypeStringDisplay() == Util.Util.GenericTypeString || dstType.TypeStringDisplay() == Util.Util.GenericTypeString)
                {
                    mappedConnections[cp] = true;
                }
                else if (nodeIArrayType.AreTypesCompatible(dstType))
                {
                    mappedConnections[cp] = true;
                }
            }

            // We only need to do something if we need to handle mapped nodes in some capacity
            if (mappedConnections.Any(b => b))
            {
                // Only nodes with at least one mapped input get mapping info.
                currentNode.SetMappedArguments(mappedConnections.ToArray());
            }
        }

        private static MethodInfo GetNodesMethodInfoWithMapping(ViperNode node, Dictionary<ViperNode, MethodInfo> resolvedNodesToMethodInfo)
        {
            // The source must already be resolved, which the Resolve call before every use of this
            // ensures.
            if(!resolvedNodesToMethodInfo.ContainsKey(node))
            {
                throw new Exception("MappedConnectionsResolver::GetNodesMethodInfoWithMapping, dictionarty didn't have nodes methodInfo in it...");
            }
            return resolvedNodesToMethodInfo[node].GetNodesMethodInfoWithMapping(node);
        }
    }
}
