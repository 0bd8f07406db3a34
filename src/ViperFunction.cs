/*
 * A ViperFunction pairs a root node with an ordered array of arguments, each being a node input
 * port plus its position in the signature. Arguments come from one of three places: a search for
 * unconnected inputs reached through value connections, an explicit list, or another function
 * remapped through a node dictionary when graphs are cloned or compounds are expanded. Free nodes
 * are the upstream nodes that depend on no argument. They are computed on first request and cached
 * in _freeNodes until ClearFreeNodes resets the cache. FuncType combines the root's output type
 * with the argument types in argument order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ViperEngine.Util;
using ViperEngine.Resources;

namespace ViperEngine 
{
    public class ViperFunction 
    {
        /// <summary>
        /// In the first two constructors, the position in the array equals FunctionArgumentIndex;
        /// the remapping constructors keep each argument's old index.
        /// </summary>
        public ViperArgument[] Arguments;
        public ViperNode Node;

        /// <summary>
        /// Null means the set has not been computed yet.
        /// </summary>
        private HashSet<ViperNode> _freeNodes;
        public HashSet<ViperNode> GetFreeNodes()
        {
            if (_freeNodes == null)
            {
                GatherFreeNodes();
            }
            return _freeNodes;
        }

        public void ClearFreeNodes() 
        {
            _freeNodes = null;
        }

        /// <summary>
        /// Recomputed on every access from the root's augmented output type and each argument's
        /// operator type, in array order.
        /// </summary>
        public Type FuncType => Util.Util.MakeFuncType(Node.ValueTypeAugmentedOperator, Arguments.Select(a => a.OperatorType));
        public ViperFunction(ViperNode node) 
        {
            Node = node;
            // Arguments are numbered in the order the search finds them.
            var functionArguments = ComputeUnconnectedInputs();
            Arguments = functionArguments.Select((cp, i) => new ViperArgument(cp, i, this)).ToArray();
        }
        public ViperFunction(ViperNode node, List<KeyValuePair<ViperNode, int>> functionArguments) 
        {
            Node = node;
            // Each pair gives a node and the index of its input port that becomes the argument.
            var connectionPoints = functionArguments.Select(a => new ViperConnectionPoint(a.Key, a.Value));
            Arguments = connectionPoints.Select((cp,i) => new ViperArgument(cp, i, this)).ToArray();

        }

        /// <summary>
        /// Used by ViperGraph.BackpatchFunctions after compounds are expanded. An argument that sat
        /// on a compound node moves to port 0 of the pass-through node created for that compound
        /// input. Any other argument is mapped through oldToNewNodes, and each argument keeps its
        /// index.
        /// </summary>
        public ViperFunction(
            Dictionary<ViperNode, ViperNode> oldToNewNodes, 
            Dictionary<ViperNode, List<ViperNode>> inputReplacementsFromIndices, 
            ViperFunction fOld, 
            ViperNode node)
        {
            Node = node;
            var newArguments = new List<ViperArgument>();
            foreach (var argument in fOld.Arguments)
            {
                var connectionPoint = argument.ConnectionPoint;
                if (connectionPoint.Node.Op is ViperCompound)
                {
                    var replacementNode = inputReplacementsFromIndices[connectionPoint.Node][connectionPoint.Port.Index];
                    var newArgument = new ViperArgument(new ViperConnectionPoint(replacementNode, 0), argument.FunctionArgumentIndex, this);
                    newArguments.Add(newArgument);
                }
                else
                {
                    var newArgument = new ViperArgument(new ViperConnectionPoint(connectionPoint, oldToNewNodes), argument.FunctionArgumentIndex, this);
                    newArguments.Add(newArgument);
                }
            }
            Arguments = newArguments.ToArray();
        }

        public ViperFunction(ViperFunction other, Dictionary<ViperNode, ViperNode> nodes)
        {
            // The root must be in the mapping; arguments are remapped through the same dictionary.
            if (!nodes.ContainsKey(other.Node))
            {
                throw new Exception(Resource.NodeNotInDictionary);
            }
            Node = nodes[other.Node];
            Arguments = other.Arguments.Select(a => new ViperArgument(this, a, nodes)).ToArray();
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            var functionArgumentString = string.Join(",", Arguments.Select(a => a.ConnectionPoint));
            sb.Append("(").Append(functionArgumentString).Append(") : ").Append(FuncType);
            return sb.ToString();
        }

        public List<ViperConnectionPoint> ComputeUnconnectedInputs()
        {
            var connectionPoints = new List<ViperConnectionPoint>();
            // The shared visited set keeps a node reached by two paths, as in a diamond-shaped
            // graph, from adding its inputs twice.
            GatherUnconnectedInputs(Node, connectionPoints, new HashSet<ViperNode>());
            return connectionPoints;
        }

        public static void GatherUnconnectedInputs(ViperNode node, List<ViperConnectionPoint> connectionPoints, HashSet<ViperNode> visited)
        {
            if (visited.Contains(node))
            {
                return;
            }

            visited.Add(node);

            // Depth-first, in port order. For example, a root with input 0 empty and input 1 fed
            // by value from node A, whose input 0 is empty, yields (root,0) then (A,0).
            for (var i = 0; i < node.Inputs.Length; i++)
            {
                var connection = node.Inputs[i];
                if (connection != null)
                {
                    // Non-value connections are not followed, so empty inputs behind them never
                    // become arguments of this function.
                    if (connection.AsValue)
                    {
                        GatherUnconnectedInputs(connection.Source.Node, connectionPoints, visited);
                    }
                }
                else
                {
                    var connectionPoint = new ViperConnectionPoint(node, i);
                    connectionPoints.Add(connectionPoint);
                }
            }
        }

        private bool IsArgument(ViperNode node, int index)
        {
            return Arguments.Any(arg => arg.AssociatedWith(node, index));
        }

        /// <summary>
        /// Computes the set of nodes removed due to being "shadowed" by an embedded function. These nodes wouldn't otherwise be a part of the parent function.
        /// </summary>
        public void GatherFreeNodes()
        {
            _freeNodes = new HashSet<ViperNode>();
            var functionNodes = new HashSet<ViperNode>();

            // The first pass marks the nodes that depend on an argument. The second climbs from
            // the root and collects the nodes outside that set.
            GatherNodesInFunction(Node, new HashSet<ViperNode>(), functionNodes);
            GatherFreeNodes(Node, _freeNodes, new HashSet<ViperNode>(), functionNodes);
        }

        /// <summary>
        /// Recursion into a source happens before that input is tested, so the source's membership
        /// is known by then. A node joins the set when one of its ports is an argument or when any
        /// connected source is already in the set.
        /// </summary>
        private void GatherNodesInFunction(ViperNode node, ISet<ViperNode> visited, ISet<ViperNode> isInFunction)
        {
            if (visited.Contains(node))
            {
                return;
            }
            visited.Add(node);

            for (var i = 0; i < node.Inputs.Length; i++)
            {
                var connection = node.Inputs[i];

                if (connection != null)
                {
                    GatherNodesInFunction(connection.Source.Node, visited, isInFunction);
                }

                if (IsArgument(node, i))
                {
                    isInFunction.Add(node);
                    continue;
                }

                if (connection != null)
                {
                    if (isInFunction.Contains(connection.Source.Node))
                    {
                        isInFunction.Add(node);
                    }

                    // We need to gather all actions referenced by previous node (even if they are referenced further upstream than just that source node!)
                    if (!connection.AsValue && isInFunction.Contains(node))
                    {
                        var inputRootNode = connection.Source.Node;
                        var upstreamFunction = inputRootNode.ComputeOrGetFunction();
                        var upstreamFunctionNodes = new HashSet<ViperNode>();
                        upstreamFunction.GatherNodesInFunction(inputRootNode, new HashSet<ViperNode>(), upstreamFunctionNodes);

                        foreach (var upstreamNode in upstreamFunctionNodes)
                        {
                            isInFunction.Add(upstreamNode);
                        }
                    }
                }
            }
        }

        private void GatherFreeNodes(ViperNode node, ISet<ViperNode> result, ISet<ViperNode> visited, ISet<ViperNode> hasArgumentUpstream, ViperConnection sourceToNode = null)
        {
            if (visited.Contains(node))
            {
                return;
            }
            visited.Add(node);

            // A node with no argument upstream stops the climb along this path.
            if (!hasArgumentUpstream.Contains(node))
            {
                // We should continue upwards if this is a free node that has upstream nodes with embedded functions.
                // We may want to leak nodes before passthroughs, because of the above scenario.
                if (sourceToNode != null && !sourceToNode.AsValue)
                {
                    var source = sourceToNode.Source;
                    var sourceFunction = source.Node.ComputeOrGetFunction();
                    var sourceFreeNodes = sourceFunction.GetFreeNodes();
                    foreach (var sourceFreeNode in sourceFreeNodes)
                    {
                        if (hasArgumentUpstream.Contains(sourceFreeNode))
                        {
                            // A source free node that depends on an argument here is not free here.
                            continue;
                        }
                        result.Add(sourceFreeNode);
                    }
                    
                }
                else
                {
                    result.Add(node);
                }

                return;
            }

            // A node that depends on an argument is never free, so the climb continues through all
            // of its connected inputs.
            foreach (var connection in node.Inputs)
            {
                if (connection == null)
                {
                    continue;
                }
                GatherFreeNodes(connection.Source.Node, result, visited, hasArgumentUpstream, connection);
            }
        }

        /// <summary>
        /// An argument is a named connection point used for invoking an embedded function.
        /// </summary>
        public class ViperArgument
        {
            public ViperConnectionPoint ConnectionPoint;
            public ViperFunction Function;
            public int FunctionArgumentIndex;
            /// <summary>
            /// The augmented parameter type of the port this argument occupies on its node.
            /// </summary>
            public Type OperatorType => ConnectionPoint.Node.ParameterTypesAugmentedOperator[ConnectionPoint.Port.Index]; 
            public ViperNode Node => ConnectionPoint.Node;

            public ViperArgument(ViperConnectionPoint cp, int functionArgumentIndex, ViperFunction func)
            {
                ConnectionPoint = cp;
                FunctionArgumentIndex = functionArgumentIndex;
                Function = func;
            }

            /// <summary>
            /// Copies another argument under a new owning function, mapping its node through the
            /// dictionary and keeping its index.
            /// </summary>
            public ViperArgument(ViperFunction func, ViperArgument other, Dictionary<ViperNode,ViperNode> nodes) 
              : this (
                  new ViperConnectionPoint(other.ConnectionPoint, nodes), 
                  other.FunctionArgumentIndex,
                  func
              ){}

            public ViperArgument(ViperFunction func, ViperArgument other) 
              : this (
                  new ViperConnectionPoint(other.ConnectionPoint), 
                  other.FunctionArgumentIndex,
                  func
              ){}

            /// <summary>
            /// Compares the node by reference and the port by index; IsArgument relies on this to
            /// test a node's ports.
            /// </summary>
            public bool AssociatedWith(ViperNode node, int index)
            {
                return ConnectionPoint.Node == node && ConnectionPoint.Port.Index == index;
            }
        }

    }
}
